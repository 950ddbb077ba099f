/*
 * Builds hybrid multifractal height from simplex noise. Each octave's signal is noise plus Offset,
 * weighted by a spectral factor and by a running weight taken from the previous signals.
 * OnDataLoad loads the lacunarity, persistence and offset references and then computes
 * NormalizationFactor from them, so that value reflects the settings at load time. Both evaluation
 * paths and ToRenderData multiply by that factor. Evaluate picks the gradient-producing path only
 * when the DerivativesWrite bit is set.
 */
using Ellatix.Numerics;
using System;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Reference type for Hybrid Multifractal modifier.
/// </summary>
public class HybridMultifractalModifierReference : ModifierReference
{
    [XmlElement("Lacunarity")]
    public DoubleReference Lacunarity = new(2.0);

    [XmlElement("Persistence")]
    public DoubleReference Persistence = new(0.7);

    [XmlElement("Offset")]
    public DoubleReference Offset = new(0.3);

    [XmlElement("Octaves")]
    public IntegerReference Octaves = new(4);

    [XmlElement("GenerateColor")]
    public BoolReference GenerateColor = new(false);

    [XmlElement("Color1")]
    public ColorAlphaReference Color1 = new(0, 0, 0, 0);

    [XmlElement("Color2")]
    public ColorAlphaReference Color2 = new(0, 0, 0, 0);

    /// <summary>
    /// This value is derived, not read from XML. It is recomputed only in OnDataLoad and scales the
    /// summed signal in every evaluation path.
    /// </summary>
    [XmlIgnore]
    public double NormalizationFactor = 1.0;

    public HybridMultifractalModifierReference() : base()
    {
        Type = ProceduralModifiersRenderData.ModifierType.HybridMultifractal;
        Requirements = ProceduralModifiersRenderData.ModifierRequirements.None;
    }

    public override ProceduralModifiersRenderData.ModifierRenderParams ToRenderData(int modifierIndex, int modifierTextureIndex = 0)
    {
        var renderParams = base.ToRenderData(modifierIndex, modifierTextureIndex);

        renderParams.FloatParam1 = (float)Lacunarity;
        renderParams.FloatParam2 = (float)Persistence;
        renderParams.FloatParam3 = (float)Offset;
        renderParams.FloatParam4 = (float)NormalizationFactor;
        renderParams.ColorParam1 = Color1.Value.AsByte4;
        renderParams.ColorParam2 = Color2.Value.AsByte4;
        renderParams.IntParam1 = Octaves.Value;
        renderParams.NoiseType = Type;

        return renderParams;
    }

    /// <summary>
    /// The result is 1/sum of the spectral weights, with each octave given an upper signal bound of
    /// 1 + Offset. With lacunarity 2, persistence 0.7, offset 0.3 and 4 octaves: w = 2^-0.3 ≈
    /// 0.812, w+w²+w³ ≈ 2.01, the sum is 1.3*3.01 ≈ 3.91, and the factor is about 0.256.
    /// </summary>
    public double ComputeNormalizationFactor()
    {
        double exponent = 1.0 - Persistence;
        double weightingPerOctave = double.Pow(Lacunarity, -exponent);

        // If lacunarity^(-h) is too close to 1.0, use simpler approximation to avoid division by near-zero
        if (double.Abs(weightingPerOctave - 1.0) < 1e-8)
        {
            // With w equal to 1, every octave weighs 1, so the sum becomes (1+Offset)*Octaves.
            return 1.0 / ((1.0 + Offset) * Octaves);
        }

        // Formula: sum = (1 + offset) * (1 + geometricSum)
        // where geometricSum = w * (1 - w^(N-1)) / (1 - w) with w = lacunarity^(-h)
        double geometricSum = weightingPerOctave * (1.0 - double.Pow(weightingPerOctave, Octaves - 1)) / (1.0 - weightingPerOctave);
        double termSum = (1.0 + Offset) * (1.0 + geometricSum);

        return 1.0 / termSum;
    }

    public override void UpdateFlags()
    {
        ToggleFlag(ref Requirements, ProceduralModifiersRenderData.ModifierRequirements.Color, GenerateColor);
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        Lacunarity.OnDataLoad(mod);
        Persistence.OnDataLoad(mod);
        Offset.OnDataLoad(mod);

        // This must run after the three references above load, because it reads their values.
        NormalizationFactor = ComputeNormalizationFactor();
    }

    public override bool IsValid()
    {
        return base.IsValid()
               && Lacunarity.IsValid()
               && Persistence.IsValid()
               && Offset.IsValid()
               && Octaves.IsValid();
    }

    public override void Evaluate(ProceduralModifiersRenderData renderData, ref ProceduralModifiersRenderData.ModifierInputData modData, ref float heightKm, ref float3 gradient)
    {
        bool evaluateGradient = (Requirements & ProceduralModifiersRenderData.ModifierRequirements.DerivativesWrite) != 0;

        if (evaluateGradient)
        {
            EvaluateHeightAndGradient(renderData, ref modData, ref heightKm, ref gradient);
        }
        else
        {
            EvaluateHeight(renderData, ref modData, ref heightKm, ref gradient);
        }
    }

    public void EvaluateHeight(ProceduralModifiersRenderData renderData, ref ProceduralModifiersRenderData.ModifierInputData modData, ref float heightKm, ref float3 gradient)
    {
        float freq = (float)Frequency,
          amp = (float)Amplitude;
        float lac = (float)Lacunarity,
              pers = (float)Persistence,
              ofs = (float)Offset,
              norm = (float)NormalizationFactor;

        float3 p = modData.TextureNormal * freq;
        // Despite the name, this is the spectral exponent 1 - Persistence, so a persistence of 1
        // gives every octave the same weight.
        float weightingPerOctave = 1.0f - pers;

        int octaves = int.Clamp((int)Octaves, 1, 8);
        float octaveAmplitude = 1.0f;

        // pow(0, x) = 0  -> we need epsilon to prevent div by zero
        float w = float.Pow(float.Max(octaveAmplitude, 1e-08f), -weightingPerOctave);

        float noise = NoiseFunctions.NoiseSimplex(p);
        float signal = noise + ofs;
        float sum = signal * w;
        // The running weight starts as the first signal. Low signals then damp the octaves after
        // it, which is what makes the terrain smooth in valleys and rough on peaks.
        float weight = signal;

        for (int i = 1; i < octaves; i++)
        {
            octaveAmplitude *= lac;
            p *= lac;

            // The amplitude here is lacunarity^i, so w equals (lac^-(1-pers))^i. This matches the
            // terms that ComputeNormalizationFactor sums.
            w = float.Pow(float.Max(octaveAmplitude, 1e-08f), -weightingPerOctave);

            // Clamping before use keeps a strong signal from weighting the next octave by more
            // than 1.
            weight = float.Min(weight, 1f);

            noise = NoiseFunctions.NoiseSimplex(p);
            signal = noise + ofs;
            sum += weight * signal * w;
            // The weight is updated after it has been used, so each octave is scaled by the
            // signals before it and not by its own.
            weight *= signal;
        }

        // NormalizationFactor only rescales; Amplitude is applied afterwards, at the add.
        sum *= norm;

        heightKm += sum * modData.ModifierWeight * amp;
    }

    public void EvaluateHeightAndGradient(ProceduralModifiersRenderData renderData, ref ProceduralModifiersRenderData.ModifierInputData modData, ref float heightKm, ref float3 gradient)
    {
        float freq = (float)Frequency,
          amp = (float)Amplitude;
        float lac = (float)Lacunarity,
              pers = (float)Persistence,
              ofs = (float)Offset,
              norm = (float)NormalizationFactor;

        float3 p = modData.TextureNormal * freq;
        float weightingPerOctave = 1.0f - pers;

        int octaves = int.Clamp((int)Octaves, 1, 8);
        float octaveAmplitude = 1.0f;
        float3 gAccum = float3.Zero;

        // pow(0, x) = 0  -> we need epsilon to prevent div by zero
        float w = float.Pow(float.Max(octaveAmplitude, 1e-08f), -weightingPerOctave);

        float4 d = NoiseFunctions.DerivateNoise(p);
        float signal = d.X + ofs;
        float sum = signal * w;
        // The gradient of each octave takes the same w and running weight as its value term, and
        // later the same normalization.
        gAccum = d.YZW * w;
        float weight = signal;

        for (int i = 1; i < octaves; i++)
        {
            octaveAmplitude *= lac;
            p *= lac;

            w = float.Pow(float.Max(octaveAmplitude, 1e-08f), -weightingPerOctave);

            weight = float.Min(weight, 1f);

            d = NoiseFunctions.DerivateNoise(p);
            signal = d.X + ofs;
            sum += weight * signal * w;
            // The weight is treated as a constant here; only the current octave's derivatives are
            // accumulated.
            gAccum += weight * d.YZW * w;
            weight *= signal;
        }

        sum *= norm;
        gAccum *= norm;

        heightKm += sum * modData.ModifierWeight * amp;
        // Unlike the height, the gradient is also scaled by GradientWeight.
        gradient += gAccum * modData.ModifierWeight * amp * modData.GradientWeight;
    }
}
