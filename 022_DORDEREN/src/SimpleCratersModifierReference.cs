/*
 * Builds a crater height modifier on Voronoi cells. The distance to a cell's crater is divided by
 * the crater radius and stretched by fBm noise. That value is used as a coordinate into a shape
 * curve, and the result is added to the height. The class packs its serialized parameters into
 * render parameters for the shader, draws ImGui editors for them, and evaluates the same formula
 * on the CPU through Evaluate. The crater radius is stored multiplied by MAX_CRATER_RADIUS:
 * OnDataLoad applies the factor, and DrawParameters divides it out for display and applies it
 * again on write.
 */
using System.Xml.Serialization;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN;

public class SimpleCratersModifierReference : ModifierReference
{
    /// <summary>
    /// Multiplies the edited or loaded 0..1 scale into the stored radius, so a scale of 1 gives a
    /// radius of 0.5.
    /// </summary>
    public const double MAX_CRATER_RADIUS = 0.5;

    [XmlElement("CraterRadiusScale")]
    public DoubleReference CraterRadius;

    // --- Meso-Detail Shape Noise (Radius Distortion) ---
    [XmlElement("RadiusNoiseFrequency")]
    public DoubleReference RadiusNoiseFrequency;

    [XmlElement("RadiusNoiseAmplitude")]
    public DoubleReference RadiusNoiseAmplitude;

    [XmlElement("RadiusNoisePersistence")]
    public DoubleReference RadiusNoisePersistence;

    [XmlElement("RadiusNoiseOctaves")]
    public IntegerReference RadiusNoiseOctaves;

    /// <summary>
    /// The range of variation for individual crater size ratios from the grid cell "Ideal Radius".
    /// </summary>
    [XmlElement("CraterSizeVariation")]
    public DoubleReference CraterSizeVariation;

    /// <summary>
    /// The cross-section curve of a single crater in normalized space.
    /// X: 0.0 = Center, 1.0 = Rim.
    /// </summary>
    [XmlElement("CraterShapeCurve")]
    public CubicHermiteSpline CraterShapeCurve;

    [XmlIgnore]
    public override List<CubicHermiteSpline> Curves
    {
        get
        {
            // Position 1 matches the lutOffset + 1 written to CurveIndex1 and the
            // LutCurveStartIndex + 1 read in both evaluation methods.
            return [AmplitudeHeightCurve, CraterShapeCurve];
        }
    }

    public SimpleCratersModifierReference()
    {
        CraterRadius = new DoubleReference(0.5);

        RadiusNoiseFrequency = new DoubleReference(3.0);
        RadiusNoiseAmplitude = new DoubleReference(0.0);
        RadiusNoisePersistence = new DoubleReference(0.5);
        RadiusNoiseOctaves = new IntegerReference(3);

        CraterSizeVariation = new DoubleReference(0.5);

        // Initialize default crater shape
        CraterShapeCurve = new()
        {
            SplinePoints = [new() { Key = new(0.0), Value = new(0.0) }, new() { Key = new(1.0), Value = new(1.0) }]
        };

        Type = ProceduralModifiersRenderData.ModifierType.SimpleCraters;
        Requirements = ProceduralModifiersRenderData.ModifierRequirements.None;
    }

    public override ProceduralModifiersRenderData.ModifierRenderParams ToRenderData(int modifierIndex, int modifierTextureIndex = 0)
    {
        // Four LUT entries per modifier index, so modifierIndex 2 puts the crater shape curve at
        // 9.
        var lutOffset = modifierIndex * 4;
        var data = base.ToRenderData(modifierIndex, modifierTextureIndex);

        // Float params
        data.FloatParam1 = (float)CraterRadius.Value;
        data.FloatParam2 = (float)RadiusNoiseFrequency.Value;
        data.FloatParam3 = (float)RadiusNoiseAmplitude.Value;
        data.FloatParam4 = (float)RadiusNoisePersistence.Value;
        data.FloatParam5 = (float)CraterSizeVariation.Value;

        // Int params
        data.IntParam1 = RadiusNoiseOctaves.Value;

        // Curve references
        data.CurveIndex1 = lutOffset + 1;

        data.NoiseType = Type;
        return data;
    }

    protected override void DrawParameters(Celestial celestial, ref bool needsUpdate)
    {
        base.DrawParameters(celestial, ref needsUpdate);

        // A stored radius of 0.3 shows as 0.6 on the slider, and the write-back below multiplies
        // it again.
        var craterRadius = (float)CraterRadius.Value / (float)MAX_CRATER_RADIUS;
        var noiseFreq = (float)RadiusNoiseFrequency.Value;
        var noiseAmp = (float)RadiusNoiseAmplitude.Value;
        var noisePers = (float)RadiusNoisePersistence.Value;
        var sizeVar = (float)CraterSizeVariation.Value;

        needsUpdate |= ImGuiHelper.DrawFloat("Crater Radius Scale"u8, ref craterRadius, min: 0.001f, max: 1.0f);
        needsUpdate |= ImGuiHelper.DrawFloat("Crater Size Variation"u8, ref sizeVar, min: 0.0f, max: 0.99f);

        needsUpdate |= ImGuiHelper.DrawFloat("Radius Noise Frequency"u8, ref noiseFreq, min: 0.0f, max: 25.0f);
        needsUpdate |= ImGuiHelper.DrawFloat("Radius Noise Amplitude"u8, ref noiseAmp, min: 0.0f, max: 1.0f);
        needsUpdate |= ImGuiHelper.DrawFloat("Radius Noise Persistence"u8, ref noisePers, min: 0.0f, max: 1.0f);
        // Octaves are edited in place through the reference's Value field, so no write-back
        // follows.
        needsUpdate |= ImGuiHelper.DrawInt("Radius Noise Octaves"u8, ref RadiusNoiseOctaves.Value, min: 1, max: 8);

        CraterRadius.Value = craterRadius * (float)MAX_CRATER_RADIUS;
        RadiusNoiseFrequency.Value = noiseFreq;
        RadiusNoiseAmplitude.Value = noiseAmp;
        RadiusNoisePersistence.Value = noisePers;
        CraterSizeVariation.Value = sizeVar;
    }

    protected override void DrawCurves(ref bool needsUpdate)
    {
        base.DrawCurves(ref needsUpdate);

        if (ImGui.CollapsingHeader($"Crater Shape Curve##{Name}", default))
        {
            ImGui.Indent(0);
            ImGui.TextWrapped("X = Radius from Center, Y = Crater Depth"u8);
            ImGui.Separator();
            CubicHermiteSplineEditor.EditSpline("Crater Shape Curve"u8, CraterShapeCurve, 150.0f, ref needsUpdate, new float2(0.0f, 1.0f));
            ImGui.Unindent(0);
        }
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        CraterRadius.OnDataLoad(mod);
        // Turns the loaded scale into the stored radius, so 0.6 becomes 0.3. Running this again on
        // the same data would scale it a second time.
        CraterRadius.Value *= MAX_CRATER_RADIUS;
        RadiusNoiseFrequency.OnDataLoad(mod);
        RadiusNoiseAmplitude.OnDataLoad(mod);
        RadiusNoisePersistence.OnDataLoad(mod);
        CraterSizeVariation.OnDataLoad(mod);
        CraterShapeCurve.OnDataLoad(mod);
    }

    public override bool IsValid()
    {
        return base.IsValid() &&
            CraterRadius.IsValid() &&
            AmplitudeHeightCurve.IsValid() &&
            RadiusNoiseFrequency.IsValid() &&
            RadiusNoiseAmplitude.IsValid() &&
            RadiusNoisePersistence.IsValid() &&
            CraterSizeVariation.IsValid() &&
            CraterShapeCurve.IsValid();
    }

    public override void Evaluate(ProceduralModifiersRenderData renderData, ref ProceduralModifiersRenderData.ModifierInputData modData, ref float heightKm, ref float3 gradient)
    {
        // Only when the DerivativesWrite bit is set does the gradient path run. Otherwise gradient
        // is left untouched.
        var needsGradient = (Requirements & ProceduralModifiersRenderData.ModifierRequirements.DerivativesWrite) != 0;
        if (needsGradient)
        {
            EvaluateHeightAndGradient(renderData, ref modData, ref heightKm, ref gradient);
        }
        else
        {
            EvaluateHeight(renderData, ref modData, ref heightKm, ref gradient);
        }
    }

    ///<inheritdoc cref="Evaluate(ProceduralModifiersRenderData, ref ProceduralModifiersRenderData.ModifierInputData, ref float, ref float3)"/>
    public void EvaluateHeight(ProceduralModifiersRenderData renderData, ref ProceduralModifiersRenderData.ModifierInputData modData, ref float heightKm, ref float3 gradient)
    {
        float frequency = (float)Frequency;
        float amplitude = (float)Amplitude;

        float craterRadius = (float)CraterRadius;
        float noiseFreq = (float)RadiusNoiseFrequency;
        float noisePers = (float)RadiusNoisePersistence;
        float noiseAmp = (float)RadiusNoiseAmplitude;

        float3 sampleDir = modData.Position * frequency;

        // 1. Determine local cell crater size and core radius.
        var craterNoise = NoiseFunctions.VoronoiNoise(
            sampleDir,
            (float)CraterSizeVariation,
            out _,
            out _,
            out var cellRadiusRatio);

        // 2. Compute noise weighted crater radius.
        var sdf = float.Clamp(craterNoise / craterRadius, 0.0f, 1.0f);

        // The distance over the radius has been clamped to 0..1, so 0.15 / 0.25 = 0.6 and all
        // points beyond one radius read 1. With the default noise amplitude of 0 this factor is
        // exactly 1 and craters stay round. An fBm of 0.2 with amplitude 0.5 gives 1.1, stretching
        // 0.6 to 0.66.
        var radiusFbm = NoiseFunctions.Fbm(sampleDir * noiseFreq, (int)RadiusNoiseOctaves, persistence: noisePers) * noiseAmp + 1.0f;
        // Stops a negative noise factor from producing a negative curve coordinate.
        sdf = float.Max(0.0f, sdf * radiusFbm);

        // 3. Sample Shape Curve
        var shapeVal = ProceduralModifiersRenderData.EvaluateModifierLut(renderData.ModifierCurveData, renderData.LutTextureSize, modData.LutCurveStartIndex + 1, sdf, 0.0f, 1.0f).X * 2.0f - 1.0f;

        // The LUT at LutCurveStartIndex + 1 is the crater shape curve. Its X output in 0..1 is
        // remapped to -1..1 on the line above, then scaled by amplitude and ModifierWeight.
        heightKm += shapeVal * amplitude * modData.ModifierWeight;
    }

    ///<inheritdoc cref="Evaluate(ProceduralModifiersRenderData, ref ProceduralModifiersRenderData.ModifierInputData, ref float, ref float3)"/>
    public void EvaluateHeightAndGradient(ProceduralModifiersRenderData renderData, ref ProceduralModifiersRenderData.ModifierInputData modData, ref float heightKm, ref float3 gradient)
    {
        float frequency = (float)Frequency;
        float amplitude = (float)Amplitude;

        float craterRadius = (float)CraterRadius;
        float noiseFreq = (float)RadiusNoiseFrequency;
        float noisePers = (float)RadiusNoisePersistence;
        float noiseAmp = (float)RadiusNoiseAmplitude;

        // Same sample point as EvaluateHeight. The gradient terms below multiply by frequency to
        // apply the chain rule through this scaling.
        float3 sampleDir = modData.Position * frequency;

        // 1. Determine local cell crater size (normalized [0, 1]) and core radius.
        var craterNoise = NoiseFunctions.VoronoiNoiseGrad(
            sampleDir,
            (float)CraterSizeVariation,
            out _,
            out _,
            out var cellRadiusRatio);

        // 2. Compute noise weighted crater radius.
        var craterDist = craterNoise.X / craterRadius;
        var sdf = craterDist;
        // VoronoiNoiseGrad gives the distance in X and its gradient in YZW. Dividing by the radius
        // and multiplying by frequency gives the gradient with respect to the unscaled position.
        var craterGrad = craterNoise.YZW / craterRadius * frequency;
        // Outside one radius the coordinate is pinned at 1 and its gradient is zeroed, as the
        // clamp in EvaluateHeight does. craterDist keeps the unclamped value for the product rule
        // below.
        if (sdf >= 1.0f)
        {
            sdf = 1.0f;
            craterGrad = float3.Zero;
        }

        var sdfRadiusNoise = NoiseFunctions.DerivativeFbm(sampleDir * noiseFreq, (int)RadiusNoiseOctaves, persistence: noisePers) * noiseAmp;
        // Adding 1 to X alone gives the factor 1 + amplitude × fBm. The constant does not change
        // the derivative in YZW.
        sdfRadiusNoise.X += 1.0f;

        var sdfRadiusNoiseGrad = sdfRadiusNoise.YZW * noiseFreq * frequency;
        sdf = float.Max(0.0f, sdf * sdfRadiusNoise.X);
        // Product rule for sdf = min(d, 1) × n: n times the crater gradient, plus the clamped
        // distance times the noise gradient. The noise gradient carries both noiseFreq and
        // frequency.
        var sdfGrad = sdfRadiusNoise.X * craterGrad + float.Min(craterDist, 1.0f) * sdfRadiusNoiseGrad;

        // 3. Sample Shape Curve
        var shapeVal = ProceduralModifiersRenderData.EvaluateModifierLut(renderData.ModifierCurveData, renderData.LutTextureSize, modData.LutCurveStartIndex + 1, sdf, 0.0f, 1.0f);

        var height = shapeVal.X * 2.0f - 1.0f;
        // Y is used as the curve slope. The factor 2 comes from the ×2 − 1 remap, and sdfGrad
        // carries the slope into position space.
        var deriv = shapeVal.Y * 2.0f * sdfGrad;

        height *= amplitude;
        deriv *= amplitude;

        heightKm += height * modData.ModifierWeight;
        // Height is weighted by ModifierWeight only, while the gradient also takes GradientWeight.
        gradient += deriv * modData.ModifierWeight * modData.GradientWeight;
    }
}
