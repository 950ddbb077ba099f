/*
 * Describes a crater terrain modifier and computes its effect. Voronoi cells scaled by Frequency
 * give each point a distance, which is divided by the crater radius, bent by fractal radius noise
 * and looked up in a shape spline; on sloped walls, layered erosion noise is added. The same
 * settings are loaded from XML, validated, edited through ImGui sliders and copied into a
 * render-parameter record. CraterRadius is held internally as the file value times
 * MAX_CRATER_RADIUS: OnDataLoad applies that scale, and the editor divides and multiplies it back.
 * Evaluate adds its weighted height and gradient to the caller's running totals.
 */
using System.Collections.Generic;
using Ellatix.Numerics;
using Ellatix.ImGuiApi;
using System.Xml.Serialization;

namespace DORDEREN;

public class ErodedCratersModifierReference : ModifierReference
{
  /// <summary>
  /// Scale between the stored radius fraction and the internal radius. For example, a file value of
  /// 1.0 becomes 0.5 after OnDataLoad, and the slider shows 0.5 / 0.5 = 1.0.
  /// </summary>
  public const double MAX_CRATER_RADIUS = 0.5;

  /// <summary>
  /// The XML element name differs from the field: the file holds a fraction of MAX_CRATER_RADIUS,
  /// while after OnDataLoad the field holds the scaled radius.
  /// </summary>
  [XmlElement("CraterRadiusScale")]
  public DoubleReference CraterRadius;

  [XmlElement("RadiusNoiseFrequency")]
  public DoubleReference RadiusNoiseFrequency;

  [XmlElement("RadiusNoiseAmplitude")]
  public DoubleReference RadiusNoiseAmplitude;

  [XmlElement("RadiusNoisePersistence")]
  public DoubleReference RadiusNoisePersistence;

  [XmlElement("RadiusNoiseOctaves")]
  public IntegerReference RadiusNoiseOctaves;

  [XmlElement("ErosionFrequency")]
  public DoubleReference ErosionFrequency;

  [XmlElement("ErosionAmplitude")]
  public DoubleReference ErosionAmplitude;

  [XmlElement("ErosionLacunarity")]
  public DoubleReference ErosionLacunarity;

  [XmlElement("ErosionGradientFalloff")]
  public DoubleReference ErosionGradientFalloff;

  [XmlElement("ErosionCurvature")]
  public DoubleReference ErosionCurvature;

  [XmlElement("ErosionOctaves")]
  public IntegerReference ErosionOctaves;

  [XmlElement("CraterSizeVariation")]
  public DoubleReference CraterSizeVariation;

  /// <summary>
  /// Maps the normalized distance from the cell center (0 at the center, 1 at the crater edge) to a
  /// 0..1 value, which Evaluate remaps to -1..1.
  /// </summary>
  [XmlElement("CraterShapeCurve")]
  public CubicHermiteSpline CraterShapeCurve;

  // These are fixed, since other props are in local space, erosion must be referenced to a single consistent World Space (~ Earth Units). 
  private const float EROSION_TILING = 4.0f; // Maintains legacy erosion look
  private const float EROSION_GAIN = 0.5f;
  /// <summary>
  /// Multiplies the crater-wall direction that is handed to the erosion noise as its flow
  /// direction.
  /// </summary>
  private const float EROSION_SLOPE_STRENGTH = 3.0f; // How much the crater walls direct the water

  [XmlIgnore]
  public override List<CubicHermiteSpline> Curves
  {
    // CraterShapeCurve sits at position 1 here, matching the +1 offset that ToRenderData and
    // Evaluate add to this modifier's curve base.
    get => [AmplitudeHeightCurve, CraterShapeCurve];
  }

  public ErodedCratersModifierReference()
  {
    // Starts at the full MAX_CRATER_RADIUS, which the editor slider shows as 1.0.
    CraterRadius = new(MAX_CRATER_RADIUS); // Native resolution. 
    RadiusNoiseFrequency = new(3.0);
    // With amplitude 0, Evaluate's radius noise becomes 0 and the added 1 leaves a radius factor
    // of exactly 1, so the crater edge is not perturbed by default.
    RadiusNoiseAmplitude = new(0.0);
    RadiusNoisePersistence = new(0.5);
    RadiusNoiseOctaves = new(3);
    ErosionFrequency = new(25.0);
    ErosionAmplitude = new(0.1);
    ErosionLacunarity = new(2.0);
    ErosionGradientFalloff = new(2.0);
    ErosionCurvature = new(0.5);
    ErosionOctaves = new(3);
    CraterSizeVariation = new(0.5);
    // The default is a straight ramp from (0,0) to (1,1). After Evaluate's 2v-1 remap, the center
    // sits at -1 and the edge at +1, both times Amplitude.
    CraterShapeCurve = new CubicHermiteSpline
    {
      SplinePoints =
      [
        new SplinePoint
        {
          Key = new DoubleReference(0.0), Value = new DoubleReference(0.0)
        },
        new SplinePoint
        {
          Key = new DoubleReference(1.0), Value = new DoubleReference(1.0)
        }
      ],
    };
    // No earlier modifier needs to write derivatives for this one, and no texture is needed.
    Type = ProceduralModifiersRenderData.ModifierType.ErodedCraters;
    Requirements = ProceduralModifiersRenderData.ModifierRequirements.None;
  }

  public override ProceduralModifiersRenderData.ModifierRenderParams ToRenderData(int modifierIndex, int modifierTextureIndex = 0)
  {
    // Four curve slots per modifier index with the shape curve in slot 1; for example, modifier 2
    // gives index 9.
    int curveIndexCraterShape = modifierIndex * 4 + 1;
    // The base fills the shared fields first; the parameter slots below must stay in the order the
    // consumer of the record reads them. FloatParam1 carries the already-scaled radius.
    ProceduralModifiersRenderData.ModifierRenderParams renderParams = base.ToRenderData(modifierIndex, modifierTextureIndex);

    renderParams.FloatParam1 = (float)CraterRadius.Value;
    renderParams.FloatParam2 = (float)RadiusNoiseFrequency.Value;
    renderParams.FloatParam3 = (float)RadiusNoiseAmplitude.Value;
    renderParams.FloatParam4 = (float)RadiusNoisePersistence.Value;
    renderParams.FloatParam5 = (float)ErosionFrequency.Value;
    renderParams.FloatParam6 = (float)ErosionAmplitude.Value;
    renderParams.FloatParam7 = (float)ErosionLacunarity.Value;
    renderParams.FloatParam8 = (float)ErosionGradientFalloff.Value;
    renderParams.FloatParam9 = (float)ErosionCurvature.Value;
    renderParams.FloatParam10 = (float)CraterSizeVariation.Value;
    renderParams.IntParam1 = RadiusNoiseOctaves.Value;
    renderParams.IntParam2 = ErosionOctaves.Value;

    renderParams.CurveIndex1 = curveIndexCraterShape;
    renderParams.NoiseType = Type;

    return renderParams;
  }

  protected override void DrawParameters(Celestial celestial, ref bool needsUpdate)
  {
    base.DrawParameters(celestial, ref needsUpdate);

    // The slider works in fractions of MAX_CRATER_RADIUS, so a stored radius of 0.25 shows as 0.5.
    // Float values are copied out, edited by ref and written back below, while the octave counts
    // are edited in place through their Value fields.
    float craterRadius = (float)CraterRadius.Value / (float)MAX_CRATER_RADIUS;
    float radiusNoiseFreq = (float)RadiusNoiseFrequency.Value;
    float radiusNoiseAmplitude = (float)RadiusNoiseAmplitude.Value;
    float radiusNoisePersistence = (float)RadiusNoisePersistence.Value;
    float erosionFreq = (float)ErosionFrequency.Value;
    float erosionAmplitude = (float)ErosionAmplitude.Value;
    float erosionLacunarity = (float)ErosionLacunarity.Value;
    float erosionFalloff = (float)ErosionGradientFalloff.Value;
    float erosionCurvature = (float)ErosionCurvature.Value;
    float craterSizeVariation = (float)CraterSizeVariation.Value;
    // The slider range starts at 0.001; Evaluate divides by this radius.
    needsUpdate |= ImGuiHelper.DrawFloat("Crater Radius Scale", ref craterRadius, min: 0.001f, max: 1.0f);
    needsUpdate |= ImGuiHelper.DrawFloat("Crater Size Variation", ref craterSizeVariation, min: 0.0f, max: 0.99f);
    needsUpdate |= ImGuiHelper.DrawFloat("Radius Noise Frequency", ref radiusNoiseFreq, min: 0.0f, max: 25f);
    needsUpdate |= ImGuiHelper.DrawFloat("Radius Noise Amplitude", ref radiusNoiseAmplitude, min: 0.0f, max: 1.0f);
    needsUpdate |= ImGuiHelper.DrawFloat("Radius Noise Persistence", ref radiusNoisePersistence, min: 0.0f, max: 1f);
    needsUpdate |= ImGuiHelper.DrawInt("Radius Noise Octaves", ref RadiusNoiseOctaves.Value, min: 1, max: 8);
    needsUpdate |= ImGuiHelper.DrawFloat("Erosion Frequency", ref erosionFreq, min: 0.0f, max: 100.0f);
    needsUpdate |= ImGuiHelper.DrawFloat("Erosion Amplitude", ref erosionAmplitude, min: 0.0f, max: 1.0f);
    needsUpdate |= ImGuiHelper.DrawFloat("Erosion Lacunarity", ref erosionLacunarity, min: 0.0f, max: 10f);
    needsUpdate |= ImGuiHelper.DrawFloat("Erosion Gradient Falloff", ref erosionFalloff, min: 0.0f, max: 10f);
    needsUpdate |= ImGuiHelper.DrawFloat("Erosion Curvature", ref erosionCurvature, min: 0.0f, max: 1.0f);
    needsUpdate |= ImGuiHelper.DrawInt("Erosion Octaves", ref ErosionOctaves.Value, min: 1, max: 8);

    // Converts the slider fraction back to the internal radius. The write-back runs on every draw,
    // whether or not anything changed.
    CraterRadius.Value = craterRadius * MAX_CRATER_RADIUS;
    RadiusNoiseFrequency.Value = radiusNoiseFreq;
    RadiusNoiseAmplitude.Value = radiusNoiseAmplitude;
    RadiusNoisePersistence.Value = radiusNoisePersistence;
    CraterSizeVariation.Value = craterSizeVariation;

    ErosionFrequency.Value = erosionFreq;
    ErosionAmplitude.Value = erosionAmplitude;
    ErosionLacunarity.Value = erosionLacunarity;
    ErosionGradientFalloff.Value = erosionFalloff;
    ErosionCurvature.Value = erosionCurvature;
  }

  protected override void DrawCurves(ref bool needsUpdate)
  {
    base.DrawCurves(ref needsUpdate);

    // Text after ## is hidden by ImGui and only forms the ID, so each modifier's header keeps its
    // own open/closed state.
    var header = new ImString($"Crater Shape Curve##{Name}");
    if (ImGui.CollapsingHeader(header))
    {
      ImGui.Indent();

      ImGui.TextWrapped("X = Radius from Center, Y = Crater Depth");
      ImGui.Separator();

      CubicHermiteSplineEditor.EditSpline("Crater Shape Curve", CraterShapeCurve, 150.0f, ref needsUpdate,
      new float2(0, 1));

      ImGui.Unindent();
    }
  }

  public override void OnDataLoad(Mod mod)
  {
    base.OnDataLoad(mod);
    CraterRadius.OnDataLoad(mod);
    // Applies the file-to-internal radius scale right after loading. Each call multiplies again,
    // so a second load of the same object would shrink the radius twice.
    CraterRadius.Value *= MAX_CRATER_RADIUS;
    RadiusNoiseFrequency.OnDataLoad(mod);
    RadiusNoiseAmplitude.OnDataLoad(mod);
    RadiusNoisePersistence.OnDataLoad(mod);
    CraterSizeVariation.OnDataLoad(mod);

    ErosionFrequency.OnDataLoad(mod);
    ErosionAmplitude.OnDataLoad(mod);
    ErosionLacunarity.OnDataLoad(mod);
    ErosionGradientFalloff.OnDataLoad(mod);
    ErosionCurvature.OnDataLoad(mod);

    CraterShapeCurve.OnDataLoad(mod);
  }

  public override bool IsValid()
  {
    // Also checks AmplitudeHeightCurve; the && chain stops at the first invalid reference.
    return base.IsValid() && CraterRadius.IsValid() && AmplitudeHeightCurve.IsValid() && RadiusNoiseFrequency.IsValid() && RadiusNoiseAmplitude.IsValid() && RadiusNoisePersistence.IsValid() && ErosionFrequency.IsValid() && ErosionAmplitude.IsValid() && ErosionLacunarity.IsValid() && ErosionGradientFalloff.IsValid() && ErosionCurvature.IsValid() && CraterSizeVariation.IsValid();
  }

  /// <summary>
  /// CPU evaluation of the crater height. Flat spots take only the spline shape, while sloped spots
  /// also get erosion; both height and gradient are weighted by ModifierWeight and added to the
  /// passed-in totals.
  /// </summary>
  public override void Evaluate(ProceduralModifiersRenderData renderData, ref ProceduralModifiersRenderData.ModifierInputData modData, ref float heightKm, ref float3 gradient)
  {
    // Halves the erosion amplitude after each octave.
    const float TEXTURE_GAIN = 0.5f;

    float baseFreq = (float)Frequency;
    float ampScale = (float)Amplitude;
    float craterRadius = (float)CraterRadius;
    float noiseRadiusFreq = (float)RadiusNoiseFrequency;
    float noiseRadiusPersistence = (float)RadiusNoisePersistence;
    float noiseRadiusAmplitude = (float)RadiusNoiseAmplitude;
    float erosionFreq = (float)ErosionFrequency;
    float erosionAmplitude = (float)ErosionAmplitude;
    float erosionLacunarity = (float)ErosionLacunarity;
    float erosionFalloff = (float)ErosionGradientFalloff;
    float erosionCurvature = (float)ErosionCurvature;

    float3 rawPos = modData.Position * baseFreq;
    // X is used as the cell distance and YZW as its gradient with respect to rawPos.
    float4 craterResult = NoiseFunctions.VoronoiNoiseGrad(rawPos,
                (float)CraterSizeVariation,
                out _,
                out float4 softDerivs,
                out _);

    // Crater Radius in World Space (rawPos / craterRadius).
    float x = craterResult.X / craterRadius;
    // Chain rule: dividing by the radius and multiplying by baseFreq turns the gradient from
    // rawPos space into Position space. For example, baseFreq 10 and radius 0.5 scale it by 20.
    float3 gradX_World = craterResult.YZW / craterRadius * baseFreq;

    float craterNorm = x;
    // Points at or beyond the radius clamp to the curve's edge value with zero gradient. For
    // example, distance 0.3 and radius 0.25 give x = 1.2, so craterNorm becomes 1.
    bool discard = craterNorm >= 1.0f;
    craterNorm = discard ? 1.0f : craterNorm;
    gradX_World = discard ? float3.Zero : gradX_World;

    // --- 2. SPATIAL RADIUS NOISE ---
    float4 noiseRadiusResult = NoiseFunctions.DerivativeFbm(rawPos * noiseRadiusFreq,
        RadiusNoiseOctaves,
        2.0f,
        noiseRadiusPersistence) * noiseRadiusAmplitude;

    // Centers the radius factor at 1, so noise of ±0.2 scales the normalized distance by 0.8..1.2.
    noiseRadiusResult.X += 1f;
    // Chain rule for both frequency scalings applied to Position.
    float3 gradNoiseRadius_World = noiseRadiusResult.YZW * noiseRadiusFreq * baseFreq;

    // Keeps the curve lookup at 0 or above when the noise factor drops below zero.
    craterNorm = float.Max(0f, craterNorm * noiseRadiusResult.X);

    // Normalized crater coordinate (0..1)
    float3 combinedGradX = noiseRadiusResult.X * gradX_World + x * gradNoiseRadius_World;

    // --- 3. DEPTH & SHAPE SPLINE EVALUATION ---
    float2 value = ProceduralModifiersRenderData.EvaluateModifierLut(renderData.ModifierCurveData, renderData.LutTextureSize, modData.LutCurveStartIndex + 1, craterNorm, 0f, 1f);
    // Remaps the curve from 0..1 to -1..1. value.Y is the curve slope, so the derivative of 2v-1
    // is 2·slope times the distance gradient; GradientWeight scales only the gradient.
    float shape = value.X * 2f - 1f;
    float3 gradShapeSpline = value.Y * 2.0f * combinedGradX * modData.GradientWeight;

    // Amplitude scales height and gradient together so they stay consistent.
    shape *= ampScale;
    gradShapeSpline *= ampScale;

    // ======================================================================
    // EROSION MODEL - TANGENT SPACE DOWNHILL FLOW
    // ======================================================================

    // Preparation
    float3 gradShape_World = gradShapeSpline.XYZ;
    // Components of the shape gradient along the texture tangent and bitangent.
    float dotT = float3.Dot(gradShape_World, modData.TextureTangent);
    float dotB = float3.Dot(gradShape_World, modData.TextureBitangent);

    // Reconstruct the local surface normal using the SDF gradient
    float3 approxNormal = modData.ApproxSurfaceNormal;
    // Tilts the approximate normal against the tangential slope, the usual n - ∇h form for a
    // height-displaced surface, then normalizes it.
    float3 gradOnSurfaceNormal = approxNormal - dotT * modData.TextureTangent - dotB * modData.TextureBitangent;
    float3 surfaceNormal = float3.Normalize(gradOnSurfaceNormal);

    // Calculate True Slope Shape Gradient (Direction of steepest descent on crater wall)
    float3 shapeWorldGrad = float3.Cross(gradShapeSpline.XYZ, modData.TextureNormal);
    // Its length is the gradient's magnitude times the sine of its angle to TextureNormal, so it
    // is zero when the gradient is zero or parallel to the normal.
    float shapeSinAngle = shapeWorldGrad.Length();

    // Below 1e-6 no erosion is computed; only the spline shape is added.
    if (shapeSinAngle < 0.000001f) // If flat, use straightforward addition
    {
      heightKm += shape * modData.ModifierWeight;
      gradient += gradShapeSpline.XYZ * modData.ModifierWeight;
    }
    else
    {
      // ======================================================================
      // CALCULATE EROSION DIRECTIONALITY AND SLOPE
      // ======================================================================
      shapeWorldGrad *= EROSION_SLOPE_STRENGTH;
      // Erosion ripples: must sample the uniform Texture Space, not the distorted World Space.
      float3 erosionSamplePos = modData.Position * erosionFreq;

      // Running erosion sum: X holds height and YZW holds the per-octave-scaled gradient that
      // feeds the curvature term.
      float4 erosionTotalDeriv = float4.Zero;
      float3 erosionTotalGradWorld = float3.Zero;
      float currentErosionAmplitude = 0.5f;
      float currentErosionFrequency = 1f;
      // Octave i samples at lacunarity^i with amplitude 0.5·0.5^i. For example, 3 octaves with
      // lacunarity 2 give frequencies 1, 2, 4 and amplitudes 0.5, 0.25, 0.125.
      for (int i = 0; i < ErosionOctaves.Value; i++)
      {
        // The flow direction is the scaled wall direction plus the accumulated erosion gradient
        // turned about the normal, times curvature. With curvature 0, every octave follows the
        // crater wall alone.
        float4 erosionDeriv = NoiseFunctions.Erosion(erosionSamplePos * EROSION_TILING * currentErosionFrequency, shapeWorldGrad + float3.Cross(erosionTotalDeriv.YZW, modData.TextureNormal) * erosionCurvature);
        // Multiplying YZW by the octave frequency applies the chain rule for the frequency-scaled
        // sample position.
        erosionTotalDeriv += erosionDeriv * currentErosionAmplitude * new float4(1, currentErosionFrequency, currentErosionFrequency, currentErosionFrequency);

        // Expand the Erosion gradient from local space to world space for Octave accumulation
        erosionTotalGradWorld += currentErosionAmplitude * erosionDeriv.YZW * (currentErosionFrequency * EROSION_TILING * erosionFreq);
        // The world-space gradient above also includes EROSION_TILING and erosionFreq, which the
        // loop's YZW sum leaves out.
        currentErosionAmplitude *= TEXTURE_GAIN;
        currentErosionFrequency *= erosionLacunarity;
      }

      // Mask erosion so it doesn't inject flow into perfectly flat ledges
      float erosionSlopeMask = 1.0f;
      // With falloff at or near 0 the mask stays 1 and no slope masking happens. Otherwise it is
      // (1 - n·surfaceNormal)^falloff; for example, a dot of 0.9 with falloff 2 gives 0.01.
      if (erosionFalloff > 0.000001f)
      {
        erosionSlopeMask = MathF.Pow(1.0f - float.Clamp(float3.Dot(modData.TextureNormal, surfaceNormal), 0f, 1f), erosionFalloff);
      }

      // ======================================================================
      // COMPOSITION & FINAL MASKS
      // ======================================================================

      // Calculate how perfectly aligned the analytic crater wall is with the topological surface normal
      float cosAngle = float.Abs(float3.Dot(float3.Normalize(surfaceNormal), float3.Normalize(modData.TextureNormal)));
      // Zero where the reconstructed normal matches TextureNormal and rising with tilt; for
      // example, a 60° tilt gives 0.5.
      float erosionMask = 1.0f - cosAngle;

      // Calculate final erosion details and metrics
      float erosionHeight = erosionTotalDeriv.X * ampScale * erosionAmplitude * erosionMask * erosionSlopeMask;
      // The gradient gets the same factors as erosionHeight, plus GradientWeight, matching how the
      // shape gradient was weighted.
      erosionTotalGradWorld *= ampScale * erosionAmplitude * erosionMask * erosionSlopeMask * modData.GradientWeight;

      float totalCraterShape = shape + erosionHeight;
      float3 totalCraterGrad = gradShapeSpline.XYZ + erosionTotalGradWorld;

      // Height and gradient are both weighted by ModifierWeight before being added to the running
      // totals.
      heightKm += totalCraterShape * modData.ModifierWeight;
      gradient += totalCraterGrad * modData.ModifierWeight;
    }
  }
}
