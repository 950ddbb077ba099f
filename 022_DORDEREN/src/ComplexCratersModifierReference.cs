/*
 * Builds a crater terrain modifier from Voronoi cells, three editable response curves and several
 * noise layers, and adds its height to a running total. The public reference fields are serialized
 * to and from XML. OnDataLoad resolves them and converts the stored crater radius from a 0–1 scale
 * into world units. DrawParameters and DrawCurves edit the fields through ImGui. ToRenderData
 * packs the fields into render parameters. Evaluate reads the same fields together with curve
 * lookup tables at offsets 1 to 3 past the modifier's curve start. Those offsets follow the order
 * of the Curves list.
 */
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

public class ComplexCratersModifierReference : ModifierReference
{
    /// <summary>
    /// Upper bound that the editor's 0–1 radius slider maps onto, and the factor applied when
    /// loading; a slider value of 1.0 becomes a stored radius of 0.5.
    /// </summary>
    public const double MAX_CRATER_RADIUS = 0.5;
    
    /// <summary>
    /// After OnDataLoad or an edit, this holds the radius in position units rather than the 0–1
    /// scale that its XML element name suggests.
    /// </summary>
    [XmlElement("CraterRadiusScale")]
    public DoubleReference CraterRadius = new DoubleReference(MAX_CRATER_RADIUS);
    
    /// <summary>
    /// Frequency of the fractal noise that wobbles the crater rim; Evaluate multiplies the scaled
    /// position by it.
    /// </summary>
    [XmlElement("RadiusNoiseFrequency")]
    public DoubleReference RadiusNoiseFrequency = new DoubleReference(3.0);
    
    /// <summary>
    /// A value of 0 turns the rim noise factor in Evaluate into exactly 1, so the default leaves
    /// the rim undistorted.
    /// </summary>
    [XmlElement("RadiusNoiseAmplitude")]
    public DoubleReference RadiusNoiseAmplitude = new DoubleReference(0.0);
    
    [XmlElement("RadiusNoisePersistence")]
    public DoubleReference RadiusNoisePersistence = new DoubleReference(0.5);
    
    /// <summary>
    /// Octave count for the rim noise; it is sent as IntParam1 and cast to int for Fbm.
    /// </summary>
    [XmlElement("RadiusNoiseOctaves")]
    public IntegerReference RadiusNoiseOctaves = new IntegerReference(3);
    
    /// <summary>
    /// Frequency of the noise added across the crater surface, scaled over radius by
    /// CraterInnerNoiseCurve.
    /// </summary>
    [XmlElement("InnerNoiseFrequency")]
    public DoubleReference InnerNoiseFrequency = new DoubleReference(25.0);
    
    [XmlElement("InnerNoiseAmplitude")]
    public DoubleReference InnerNoiseAmplitude = new DoubleReference(0.1);
    
    [XmlElement("InnerNoisePersistence")]
    public DoubleReference InnerNoisePersistence = new DoubleReference(0.5);
    
    [XmlElement("InnerNoiseOctaves")]
    public IntegerReference InnerNoiseOctaves = new IntegerReference(3);
    
    /// <summary>
    /// Frequency of the ring noise along the surface plane around each crater centre.
    /// </summary>
    [XmlElement("RingNoiseLateralFrequency")]
    public DoubleReference RingNoiseLateralFrequency = new DoubleReference(0.0);
    
    /// <summary>
    /// Frequency of the ring noise along normalized distance from the centre, which is what
    /// produces banding in rings.
    /// </summary>
    [XmlElement("RingNoiseRadialFrequency")]
    public DoubleReference RingNoiseRadialFrequency = new DoubleReference(0.0);
    
    /// <summary>
    /// With the default of 0, the ring noise term in Evaluate is zero, so the whole noiseHeight
    /// term is zero.
    /// </summary>
    [XmlElement("RingNoiseAmplitude")]
    public DoubleReference RingNoiseAmplitude = new DoubleReference(0.0);
    
    [XmlElement("RadialNoiseFrequency")]
    public DoubleReference RadialNoiseFrequency = new DoubleReference(0.0);
    
    /// <summary>
    /// With the default of 0, pow(0, RadialNoisePower) is 0, which also zeroes noiseHeight.
    /// </summary>
    [XmlElement("RadialNoiseAmplitude")]
    public DoubleReference RadialNoiseAmplitude = new DoubleReference(0.0);
    
    [XmlElement("RadialNoisePower")]
    public DoubleReference RadialNoisePower = new DoubleReference(2.0);
    
    /// <summary>
    /// Passed to VoronoiNoise; the editor limits it to 0–0.99.
    /// </summary>
    [XmlElement("CraterSizeVariation")]
    public DoubleReference CraterSizeVariation = new DoubleReference(0.5);
    
    /// <summary>
    /// Key is normalized distance from the centre and value lies in 0–1. Evaluate remaps the value
    /// to -1..1, so the default line gives -1 at the centre and +1 at the rim.
    /// </summary>
    [XmlElement("CraterShapeCurve")]
    public CubicHermiteSpline CraterShapeCurve = new CubicHermiteSpline() {
        SplinePoints = new List<SplinePoint>()
        {
            new SplinePoint { Key = new DoubleReference(0.0), Value = new DoubleReference(0.0) },
            new SplinePoint { Key = new DoubleReference(1.0), Value = new DoubleReference(1.0) }
        }
    };
    
    /// <summary>
    /// Scales the inner noise amplitude by distance from the centre; it is read from lookup slot 2.
    /// </summary>
    [XmlElement("CraterInnerNoiseCurve")]
    public CubicHermiteSpline CraterInnerNoiseCurve = new CubicHermiteSpline() {
        SplinePoints = new List<SplinePoint>()
        {
            new SplinePoint { Key = new DoubleReference(0.0), Value = new DoubleReference(0.0) },
            new SplinePoint { Key = new DoubleReference(1.0), Value = new DoubleReference(1.0) }
        }
    };
    
    /// <summary>
    /// Scales the ring noise by distance from the centre; it is read from lookup slot 3.
    /// </summary>
    [XmlElement("CraterRingNoiseCurve")]
    public CubicHermiteSpline CraterRingNoiseCurve = new CubicHermiteSpline() {
        SplinePoints = new List<SplinePoint>()
        {
            new SplinePoint { Key = new DoubleReference(0.0), Value = new DoubleReference(0.0) },
            new SplinePoint { Key = new DoubleReference(1.0), Value = new DoubleReference(1.0) }
        }
    };

    /// <summary>
    /// Gets the curves used by this modifier reference.
    /// </summary>
    [XmlIgnore]
    public override List<CubicHermiteSpline> Curves => [
        this.AmplitudeHeightCurve,
        this.CraterShapeCurve,
        this.CraterInnerNoiseCurve,
        this.CraterRingNoiseCurve
    ];

    /// <summary>
    /// Tags the modifier as the complex crater type and declares that it needs no extra resources.
    /// </summary>
    public ComplexCratersModifierReference() : base()
    {
        Type = ProceduralModifiersRenderData.ModifierType.ComplexCraters;
        Requirements = ProceduralModifiersRenderData.ModifierRequirements.None;
    }

    /// <summary>
    /// Each modifier owns four consecutive curve slots because Curves has four entries. Offsets 1–3
    /// are the crater curves after AmplitudeHeightCurve at offset 0. For example, modifierIndex 2
    /// gives base 8 and curve slots 9, 10 and 11.
    /// </summary>
    public override ProceduralModifiersRenderData.ModifierRenderParams ToRenderData(int modifierIndex, int modifierTextureIndex = 0)
    {
        var curveIndexBase = modifierIndex * 4;
        var renderData = base.ToRenderData(modifierIndex, modifierTextureIndex);

        // Sent in stored world units, not the 0–1 slider scale.
        renderData.FloatParam1 = (float)this.CraterRadius.Value;
        renderData.FloatParam2 = (float)this.RadiusNoiseFrequency.Value;
        renderData.FloatParam3 = (float)this.RadiusNoiseAmplitude.Value;
        renderData.FloatParam4 = (float)this.RadiusNoisePersistence.Value;
        renderData.FloatParam5 = (float)this.InnerNoiseFrequency.Value;
        renderData.FloatParam6 = (float)this.InnerNoiseAmplitude.Value;
        renderData.FloatParam7 = (float)this.InnerNoisePersistence.Value;
        renderData.FloatParam8 = (float)this.RingNoiseLateralFrequency.Value;
        renderData.FloatParam9 = (float)this.RingNoiseRadialFrequency.Value;
        renderData.FloatParam10 = (float)this.RingNoiseAmplitude.Value;
        renderData.FloatParam11 = (float)this.RadialNoiseFrequency.Value;
        renderData.FloatParam12 = (float)this.RadialNoiseAmplitude.Value;
        renderData.FloatParam13 = (float)this.RadialNoisePower.Value;
        renderData.FloatParam14 = (float)this.CraterSizeVariation.Value;
        
        // Only the two octave counts are integers, so they use the int slots.
        renderData.IntParam1 = this.RadiusNoiseOctaves.Value;
        renderData.IntParam2 = this.InnerNoiseOctaves.Value;

        renderData.CurveIndex1 = curveIndexBase + 1;
        renderData.CurveIndex2 = curveIndexBase + 2;
        renderData.CurveIndex3 = curveIndexBase + 3;

        // The renderer dispatches on NoiseType, so it must match the Type set in the constructor.
        renderData.NoiseType = this.Type;

        return renderData;
    }

    /// <summary>
    /// Sliders work on floats while the references hold doubles, so each value is copied into a
    /// float local and written back afterwards. Write-back happens every call whether or not
    /// anything changed, so values pass through float precision. The octave counts are edited in
    /// place by ref.
    /// </summary>
    protected override void DrawParameters(Celestial celestial, ref bool needsUpdate)
    {
        base.DrawParameters(celestial, ref needsUpdate);

        // The slider shows the radius as a fraction of the maximum; a stored 0.25 appears as 0.5.
        float craterRadius = (float)this.CraterRadius.Value / (float)MAX_CRATER_RADIUS;
        float radiusNoiseFrequency = (float)this.RadiusNoiseFrequency.Value;
        float radiusNoiseAmplitude = (float)this.RadiusNoiseAmplitude.Value;
        float radiusNoisePersistence = (float)this.RadiusNoisePersistence.Value;
        float innerNoiseFrequency = (float)this.InnerNoiseFrequency.Value;
        float innerNoiseAmplitude = (float)this.InnerNoiseAmplitude.Value;
        float innerNoisePersistence = (float)this.InnerNoisePersistence.Value;
        float ringNoiseLateralFrequency = (float)this.RingNoiseLateralFrequency.Value;
        float ringNoiseRadialFrequency = (float)this.RingNoiseRadialFrequency.Value;
        float ringNoiseAmplitude = (float)this.RingNoiseAmplitude.Value;
        float radialNoiseFrequency = (float)this.RadialNoiseFrequency.Value;
        float radialNoiseAmplitude = (float)this.RadialNoiseAmplitude.Value;
        float radialNoisePower = (float)this.RadialNoisePower.Value;
        float craterSizeVariation = (float)this.CraterSizeVariation.Value;

        // The 0.001 lower bound keeps the radius above zero when edited here, which the division
        // by craterRadius in Evaluate relies on.
        needsUpdate |= ImGuiHelper.DrawFloat("Crater Radius Scale", ref craterRadius, min: 0.001f, max: 1.0f);
        needsUpdate |= ImGuiHelper.DrawFloat("Crater Size Variation", ref craterSizeVariation, min: 0.0f, max: 0.99f);
        needsUpdate |= ImGuiHelper.DrawFloat("Radius Noise Frequency", ref radiusNoiseFrequency, min: 0.0f, max: 25.0f);
        needsUpdate |= ImGuiHelper.DrawFloat("Radius Noise Amplitude", ref radiusNoiseAmplitude, min: 0.0f, max: 1.0f);
        needsUpdate |= ImGuiHelper.DrawFloat("Radius Noise Persistence", ref radiusNoisePersistence, min: 0.0f, max: 1.0f);
        // Limited to 1–8 octaves here.
        needsUpdate |= ImGuiHelper.DrawInt("Radius Noise Octaves", ref this.RadiusNoiseOctaves.Value, min: 1, max: 8);
        needsUpdate |= ImGuiHelper.DrawFloat("Inner Noise Frequency", ref innerNoiseFrequency, min: 0.0f, max: 100.0f);
        needsUpdate |= ImGuiHelper.DrawFloat("Inner Noise Amplitude", ref innerNoiseAmplitude, min: 0.0f, max: 4.0f);
        needsUpdate |= ImGuiHelper.DrawFloat("Inner Noise Persistence", ref innerNoisePersistence, min: 0.0f, max: 1.0f);
        needsUpdate |= ImGuiHelper.DrawInt("Inner Noise Octaves", ref this.InnerNoiseOctaves.Value, min: 1, max: 8);
        needsUpdate |= ImGuiHelper.DrawFloat("Ring Noise Lateral Frequency", ref ringNoiseLateralFrequency, min: 0.0f, max: 100.0f);
        needsUpdate |= ImGuiHelper.DrawFloat("Ring Noise Radial Frequency", ref ringNoiseRadialFrequency, min: 0.0f, max: 100.0f);
        needsUpdate |= ImGuiHelper.DrawFloat("Ring Noise Amplitude", ref ringNoiseAmplitude, min: 0.0f, max: 10.0f);
        needsUpdate |= ImGuiHelper.DrawFloat("Radial Noise Frequency", ref radialNoiseFrequency, min: 0.0f, max: 100.0f);
        needsUpdate |= ImGuiHelper.DrawFloat("Radial Noise Amplitude", ref radialNoiseAmplitude, min: 0.0f, max: 1.0f);
        // The minimum of 0.1 keeps the exponent applied in Evaluate positive.
        needsUpdate |= ImGuiHelper.DrawFloat("Radial Noise Power", ref radialNoisePower, min: 0.1f, max: 5.0f);

        // Converts the slider value back to world units; a slider value of 0.8 is stored as 0.4.
        this.CraterRadius.Value = craterRadius * (float)MAX_CRATER_RADIUS;
        this.RadiusNoiseFrequency.Value = radiusNoiseFrequency;
        this.RadiusNoiseAmplitude.Value = radiusNoiseAmplitude;
        this.RadiusNoisePersistence.Value = radiusNoisePersistence;
        this.InnerNoiseFrequency.Value = innerNoiseFrequency;
        this.InnerNoiseAmplitude.Value = innerNoiseAmplitude;
        this.InnerNoisePersistence.Value = innerNoisePersistence;
        this.RingNoiseLateralFrequency.Value = ringNoiseLateralFrequency;
        this.RingNoiseRadialFrequency.Value = ringNoiseRadialFrequency;
        this.RingNoiseAmplitude.Value = ringNoiseAmplitude;
        this.RadialNoiseFrequency.Value = radialNoiseFrequency;
        this.RadialNoiseAmplitude.Value = radialNoiseAmplitude;
        this.RadialNoisePower.Value = radialNoisePower;
        this.CraterSizeVariation.Value = craterSizeVariation;
    }

    /// <summary>
    /// Each curve sits under its own collapsible header and is clamped to 0–1. The "##Name" suffix
    /// keeps the ImGui IDs distinct when several modifiers share the same visible label.
    /// </summary>
    protected override void DrawCurves(ref bool needsUpdate)
    {
        base.DrawCurves(ref needsUpdate);

        if (ImGui.CollapsingHeader($"Crater Shape Curve##{this.Name}"))
        {
            ImGui.Indent();
            ImGui.TextWrapped("X = Radius from Center, Y = Crater Depth");
            ImGui.Separator();

            CubicHermiteSplineEditor.EditSpline("Crater Shape Curve", this.CraterShapeCurve, 150.0f, ref needsUpdate, clampValues: new float2(0.0f, 1.0f));

            ImGui.Unindent();
        }

        if (ImGui.CollapsingHeader($"Crater Inner Noise Curve##{this.Name}"))
        {
            ImGui.Indent();
            ImGui.TextWrapped("X = Radius from Center, Y = Inner Noise Amplitude Scale");
            ImGui.Separator();

            CubicHermiteSplineEditor.EditSpline("Crater Inner Noise Curve", this.CraterInnerNoiseCurve, 150.0f, ref needsUpdate, clampValues: new float2(0.0f, 1.0f));

            ImGui.Unindent();
        }

        if (ImGui.CollapsingHeader($"Crater Ring Noise Curve##{this.Name}"))
        {
            ImGui.Indent();
            ImGui.TextWrapped("X = Radius from Center, Y = Ring Noise Amplitude Scale");
            ImGui.Separator();

            CubicHermiteSplineEditor.EditSpline("Crater Ring Noise Curve", this.CraterRingNoiseCurve, 150.0f, ref needsUpdate, clampValues: new float2(0.0f, 1.0f));

            ImGui.Unindent();
        }
    }

    /// <summary>
    /// The base data loads first. Each reference is then resolved before any value derived from it
    /// is used.
    /// </summary>
    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        this.CraterRadius.OnDataLoad(mod);
        // The scaling runs only after the reference is resolved, so the loaded 0–1 scale becomes
        // world units; 0.6 in XML becomes 0.3.
        this.CraterRadius.Value *= MAX_CRATER_RADIUS;
        
        this.RadiusNoiseFrequency.OnDataLoad(mod);
        this.RadiusNoiseAmplitude.OnDataLoad(mod);
        this.RadiusNoisePersistence.OnDataLoad(mod);
        this.InnerNoiseFrequency.OnDataLoad(mod);
        this.InnerNoiseAmplitude.OnDataLoad(mod);
        this.InnerNoisePersistence.OnDataLoad(mod);
        this.RingNoiseLateralFrequency.OnDataLoad(mod);
        this.RingNoiseRadialFrequency.OnDataLoad(mod);
        this.RingNoiseAmplitude.OnDataLoad(mod);
        this.RadialNoiseFrequency.OnDataLoad(mod);
        this.RadialNoiseAmplitude.OnDataLoad(mod);
        this.RadialNoisePower.OnDataLoad(mod);
        this.CraterShapeCurve.OnDataLoad(mod);
        this.CraterInnerNoiseCurve.OnDataLoad(mod);
        this.CraterRingNoiseCurve.OnDataLoad(mod);
        this.CraterSizeVariation.OnDataLoad(mod);
    }

    /// <summary>
    /// Every listed check must pass, and evaluation stops at the first failure.
    /// </summary>
    public override bool IsValid() 
    {
        return base.IsValid() &&
               this.CraterRadius.IsValid() &&
               this.AmplitudeHeightCurve.IsValid() &&
               this.RadiusNoiseFrequency.IsValid() &&
               this.RadiusNoiseAmplitude.IsValid() &&
               this.RadiusNoisePersistence.IsValid() &&
               this.InnerNoiseFrequency.IsValid() &&
               this.InnerNoiseAmplitude.IsValid() &&
               this.InnerNoisePersistence.IsValid() &&
               this.CraterInnerNoiseCurve.IsValid() &&
               this.RingNoiseLateralFrequency.IsValid() &&
               this.RingNoiseRadialFrequency.IsValid() &&
               this.RingNoiseAmplitude.IsValid() &&
               this.CraterRingNoiseCurve.IsValid() &&
               this.RadialNoiseFrequency.IsValid() &&
               this.RadialNoiseAmplitude.IsValid() &&
               this.RadialNoisePower.IsValid() &&
               this.CraterSizeVariation.IsValid();
    }
    
    /// <summary>
    /// Adds this modifier's height to heightKm at one point. It reads the crater curves from the
    /// lookup table at LutCurveStartIndex + 1..3, matching the slots assigned in ToRenderData.
    /// </summary>
    public override void Evaluate(ProceduralModifiersRenderData renderData, ref ProceduralModifiersRenderData.ModifierInputData modData, ref float heightKm, ref float3 gradient)
    {
        float frequency = (float)this.Frequency;
        float amplitude = (float)this.Amplitude;
        float craterRadius = (float)this.CraterRadius;
        float radiusNoiseFrequency = (float)this.RadiusNoiseFrequency;
        float radiusNoisePersistence = (float)this.RadiusNoisePersistence;
        float radiusNoiseAmplitude = (float)this.RadiusNoiseAmplitude;
        float innerNoiseFrequency = (float)this.InnerNoiseFrequency;
        float innerNoisePersistence = (float)this.InnerNoisePersistence;
        float innerNoiseAmplitude = (float)this.InnerNoiseAmplitude;
        float ringNoiseLateralFrequency = (float)this.RingNoiseLateralFrequency;
        float ringNoiseRadialFrequency = (float)this.RingNoiseRadialFrequency;
        float ringNoiseAmplitude = (float)this.RingNoiseAmplitude;
        float radialNoiseFrequency = (float)this.RadialNoiseFrequency;
        float radialNoiseAmplitude = (float)this.RadialNoiseAmplitude;
        float radialNoisePower = (float)this.RadialNoisePower;

        // Frequency sets crater density by scaling the point before the cell lookup.
        float3 position = modData.Position * frequency;

        // The returned value is used as distance from the crater centre. cellPos is the crater
        // centre, seedNoise scales the noise height per cell, and r offsets the noise per cell.
        float height = NoiseFunctions.VoronoiNoise(position, (float)this.CraterSizeVariation, out var cellPos, out var seedNoise, out var r);

        // Distance is measured in crater radii. With a distance of 0.1 and a radius of 0.25 the
        // result is 0.4, and anything past the rim clamps to 1, the curve's end.
        float normalizedDist = float.Clamp(height / craterRadius, 0.0f, 1.0f);
        // Fbm times the amplitude, plus 1, gives a multiplier around 1 that makes the rim
        // irregular.
        float radiusNoise = NoiseFunctions.Fbm(position * radiusNoiseFrequency, (int)this.RadiusNoiseOctaves, 2.0f, radiusNoisePersistence) * radiusNoiseAmplitude + 1.0f;
        // Clamps negative results to 0 when the multiplier goes below zero; values above 1 remain
        // and are passed with the 0–1 range to the lookup.
        normalizedDist = float.Max(0.0f, normalizedDist * radiusNoise);
        // Maps the shape curve output from 0..1 to -1..1. The default line at normalizedDist 0.4
        // gives 0.4 × 2 − 1 = −0.2.
        float h_crater = ProceduralModifiersRenderData.EvaluateModifierLut(renderData.ModifierCurveData, renderData.LutTextureSize, modData.LutCurveStartIndex + 1, normalizedDist, 0.0f, 1.0f).X * 2.0f - 1.0f;

        // Remaps the Fbm output by ×0.5 + 0.5. This sample is also reused to modulate the ring
        // noise.
        float innerNoiseSample = NoiseFunctions.Fbm(position * innerNoiseFrequency, (int)this.InnerNoiseOctaves, 2.0f, innerNoisePersistence) * 0.5f + 0.5f;
        float innerNoiseScale = ProceduralModifiersRenderData.EvaluateModifierLut(renderData.ModifierCurveData, renderData.LutTextureSize, modData.LutCurveStartIndex + 2, normalizedDist, 0.0f, 1.0f).X;
        float innerNoise = innerNoiseSample * innerNoiseScale * innerNoiseAmplitude;

        // Ring scale is looked up by the same rim-distorted distance as the other curves.
        float ringScale = ProceduralModifiersRenderData.EvaluateModifierLut(renderData.ModifierCurveData, renderData.LutTextureSize, modData.LutCurveStartIndex + 3, normalizedDist, 0.0f, 1.0f).X;
        
        // Projects the offset from the crater centre onto the surface tangent frame, giving 2D
        // coordinates (u, v) around the crater.
        float3 diff = position - cellPos;
        float u = float3.Dot(diff, modData.TextureTangent);
        float v = float3.Dot(diff, modData.TextureBitangent);

        // Offsets the noise input by the per-cell value r so that neighbouring craters sample
        // different noise.
        float2 periodHash = float2.One * r;
        // Uses three-dimensional noise: two lateral axes from (u, v) and a third from scaled
        // distance, so its pattern changes with both direction and distance from the centre.
        float ringNoiseSample = NoiseFunctions.Fbm(new float3(new float2(u, v) * ringNoiseLateralFrequency + periodHash, normalizedDist * ringNoiseRadialFrequency + r), 2, 2.0f, 0.5f) * 0.5f + 0.5f;
        // Raising the sample to the power 2.5 sharpens the peaks; a sample of 0.5 drops to about
        // 0.177 before the amplitude is applied.
        ringNoiseSample = float.Pow(ringNoiseSample, 2.5f) * ringNoiseAmplitude;
        // Multiplying by the inner noise sample breaks up the ring pattern.
        ringNoiseSample *= innerNoiseSample;

        float2 startPoint = new float2(u, v);
        // Keeps only the direction from the centre, so this noise varies by angle alone; at the
        // exact centre it becomes zero.
        float2 normStart = float2.NormalizeOrZero(startPoint);
        float radialSample = NoiseFunctions.Fbm(normStart * radialNoiseFrequency + periodHash, 2, 2.0f, 0.5f) * 0.5f + 0.5f;
        // Amplitude is applied inside the power. With a sample of 0.8, an amplitude of 0.5 and a
        // power of 2, the result is (0.4)² = 0.16.
        radialSample = float.Pow(radialSample * radialNoiseAmplitude, radialNoisePower);
        
        // The mean height is the curve-shaped bowl plus the non-negative inner noise.
        float meanHeight = h_crater + innerNoise;
        // Ring, radial and per-cell factors multiply together, so any of them at zero removes the
        // whole noise term.
        float noiseHeight = ringNoiseSample * ringScale * radialSample * seedNoise;
        var moderHeight = meanHeight + noiseHeight;
        // The modifier's Amplitude and per-point ModifierWeight scale the combined height before
        // it is added to the running total.
        heightKm += moderHeight * amplitude * modData.ModifierWeight;
    }
}
