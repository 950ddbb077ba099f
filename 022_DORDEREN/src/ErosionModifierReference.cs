/*
 * Turns a modifier definition into erosion-style ridged terrain, both as flat render parameters
 * and as a CPU height-and-gradient evaluation. Evaluate runs several octaves of erosion noise.
 * Each octave's ridge direction is bent by the gradient summed over the earlier octaves, so the
 * octaves must run in order. The result fades out where the texture normal lines up with the
 * approximate surface normal. UpdateFlags adds or removes the Color requirement from
 * GenerateColor, while the constructor's DerivativesRead requirement stays set.
 */
using Ellatix.Numerics;
using System;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Reference type for erosion noise modifiers. Requires use of derivative writes (gradients).
/// </summary>
public class ErosionModifierReference : ModifierReference
{
    /// <summary>
    /// Scales the sample position for every octave and also scales the gradient each octave adds to
    /// gSum, so the gradient stays in step with the frequency that was actually sampled.
    /// </summary>
    private const float EROSION_TILING = 4.0f;
    /// <summary>
    /// Used both as the first octave's weight and as the decay factor per octave: four octaves are
    /// weighted 0.5, 0.25, 0.125 and 0.0625.
    /// </summary>
    private const float EROSION_GAIN = 0.5f;

    [XmlElement("Lacunarity")]
    public DoubleReference Lacunarity = new(2.0);

    [XmlElement("GradientFalloff")]
    public DoubleReference GradientFalloff = new(2.0);

    [XmlElement("Curvature")]
    public DoubleReference Curvature = new(2.0);

    [XmlElement("Octaves")]
    public IntegerReference Octaves = new(4);

    [XmlElement("GenerateColor")]
    public BoolReference GenerateColor = new(false);

    [XmlElement("ValleyColor")]
    public ColorAlphaReference ValleyColor = new(0, 0, 0, 0);

    [XmlElement("RidgeColor")]
    public ColorAlphaReference RidgeColor = new(0, 0, 0, 0);

    [XmlElement("MultiplyColor")]
    public BoolReference MultiplyColor = new(false);

    public ErosionModifierReference() : base()
    {
        Type = ProceduralModifiersRenderData.ModifierType.Erosion;
        // Overrides the base defaults set by base(). ToggleFlag in UpdateFlags only touches the
        // Color bit, so DerivativesRead stays set.
        Requirements = ProceduralModifiersRenderData.ModifierRequirements.DerivativesRead;
    }

    public override ProceduralModifiersRenderData.ModifierRenderParams ToRenderData(int modifierIndex, int modifierTextureIndex = 0)
    {
        // The generic slots have no names, so which value goes into which slot is the only thing
        // that ties it to its meaning.
        var renderParams = base.ToRenderData(modifierIndex, modifierTextureIndex);

        renderParams.FloatParam1 = (float)Lacunarity.Value;
        renderParams.FloatParam2 = (float)GradientFalloff.Value;
        renderParams.FloatParam3 = (float)Curvature.Value;
        renderParams.ColorParam1 = ValleyColor.Value.AsByte4;
        renderParams.ColorParam2 = RidgeColor.Value.AsByte4;
        renderParams.IntParam1 = Octaves.Value;
        renderParams.NoiseType = Type;

        return renderParams;
    }

    public override void UpdateFlags()
    {
        ToggleFlag(ref Requirements, ProceduralModifiersRenderData.ModifierRequirements.Color, GenerateColor);
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        Lacunarity.OnDataLoad(mod);
        GradientFalloff.OnDataLoad(mod);
        Curvature.OnDataLoad(mod);
        ValleyColor.OnDataLoad(mod);
        RidgeColor.OnDataLoad(mod);
        GenerateColor.OnDataLoad(mod);
        MultiplyColor.OnDataLoad(mod);
    }

    public override bool IsValid()
    {
        return base.IsValid()
               && Curvature.IsValid()
               && GradientFalloff.IsValid()
               && Lacunarity.IsValid()
               && Octaves.IsValid();
    }

    public override void Evaluate(ProceduralModifiersRenderData renderData, ref ProceduralModifiersRenderData.ModifierInputData modData, ref float heightKm, ref float3 gradient)
    {
        float freq = (float)Frequency,
          amp = (float)Amplitude;

        float lac     = (float)Lacunarity,
              factor  = (float)GradientFalloff,
              ridgedP = (float)Curvature;

        float3 p = modData.TextureNormal * freq;
        float3 up = -modData.ApproxSurfaceNormal;

        // For example, a dot product of 0.8 with GradientFalloff 2 gives (1-0.8)^2 = 0.04. Where
        // the two normals align exactly the factor is 0, so no height or gradient is added.
        float gradFalloff = float.Pow(1 - float.Clamp(float3.Dot(modData.TextureNormal, modData.ApproxSurfaceNormal), 0, 1), factor);

        float3 dir = float3.Cross(up, modData.TextureNormal);
        float4 noise = float4.Zero;

        float3 gSum = float3.Zero;
        float gain = EROSION_GAIN;
        float freqMul = 1.0f;

        for (int i = 0; i < Octaves.Value; i++)
        {
            // The octave direction for octave i uses only the gSum from octaves before it, so the
            // first octave ridges along dir alone.
            float3 pScaled = p * EROSION_TILING * freqMul;

            // Gradient-aligned ridging
            float3 octaveDir = dir + float3.Cross(gSum.XYZ, modData.TextureNormal) * (ridgedP);

            float4 nVal = NoiseFunctions.Erosion(in pScaled, in octaveDir);

            noise += nVal * gain * new float4(1.0f, freqMul, freqMul, freqMul);
            // The chain rule makes each octave's derivative grow with its total frequency: with
            // freq 100 and lacunarity 2, octave 2 scales by 2*4*100 = 800.
            gSum += gain * nVal.YZW * (freqMul * EROSION_TILING * freq);
            gain *= EROSION_GAIN;
            freqMul *= lac;
        }

        float mag = float.Abs(float3.Dot(float3.Normalize(up), float3.Normalize(modData.TextureNormal)));
        // This is 0 where up and the texture normal are parallel or antiparallel, and 1 where they
        // are perpendicular.
        float gMag = 1f - mag;

        // Only noise.X feeds the height; the gradient comes from gSum instead.
        float heightAddKm = (noise.X * gMag * amp) * gradFalloff * modData.ModifierWeight;
        float3 gradAdd = (gSum.XYZ * gMag * amp) * gradFalloff * modData.ModifierWeight * modData.GradientWeight;

        heightKm += heightAddKm;
        gradient += gradAdd;
    }
}
