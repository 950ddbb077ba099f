/*
 * Adds fractal Brownian motion built from simplex noise to a height, and optionally to a gradient,
 * and also packs its settings into render parameters. Evaluate checks the DerivativesWrite bit in
 * Requirements to choose between a height-only pass and a pass that adds value and derivatives
 * together. Both passes sample at the input position, clamp the octave count to 1..8, and scale
 * each octave's position by lacunarity and its amplitude by persistence. The constructor and
 * UpdateFlags never set DerivativesWrite; UpdateFlags only adds or removes the Color bit.
 */
using Ellatix.Numerics;
using System;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Reference type for Fractal Brownian Motion with simplex noise modifier.
/// </summary>
public class FbmSimplexModifierReference : ModifierReference
{
    [XmlElement("Lacunarity")]
    public DoubleReference Lacunarity = new(2.0);

    /// <summary>
    /// This multiplies the amplitude once per octave, so values below 1 make the finer octaves
    /// weaker.
    /// </summary>
    [XmlElement("Persistence")]
    public DoubleReference Persistence = new(0.3);

    [XmlElement("Octaves")]
    public IntegerReference Octaves = new(4);

    [XmlElement("GenerateColor")]
    public BoolReference GenerateColor = new(false);

    [XmlElement("Color1")]
    public ColorAlphaReference Color1 = new(0, 0, 0, 0);

    [XmlElement("Color2")]
    public ColorAlphaReference Color2 = new(0, 0, 0, 0);

    public FbmSimplexModifierReference() : base()
    {
        Type = ProceduralModifiersRenderData.ModifierType.Simplex;
        Requirements = ProceduralModifiersRenderData.ModifierRequirements.None;
    }

    public override ProceduralModifiersRenderData.ModifierRenderParams ToRenderData(int modifierIndex, int modifierTextureIndex = 0)
    {
        var renderParams = base.ToRenderData(modifierIndex, modifierTextureIndex);

        renderParams.FloatParam1 = (float)Lacunarity;
        renderParams.FloatParam2 = (float)Persistence;
        renderParams.ColorParam1 = Color1.Value.AsByte4;
        renderParams.ColorParam2 = Color2.Value.AsByte4;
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
        Persistence.OnDataLoad(mod);
        Color1.OnDataLoad(mod);
        Color2.OnDataLoad(mod);
        GenerateColor.OnDataLoad(mod);
    }

    public override bool IsValid()
    {
        return base.IsValid()
               && Lacunarity.IsValid()
               && Persistence.IsValid()
               && Octaves.IsValid();
    }

    public override void Evaluate(ProceduralModifiersRenderData renderData, ref ProceduralModifiersRenderData.ModifierInputData modData, ref float heightKm, ref float3 gradient)
    {
        // The two branches must use the same octave and amplitude rules, or the height would
        // change when the gradient output is turned on.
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
        float freq = (float)Frequency, amp = (float)Amplitude;
        float lac = (float)Lacunarity,
              pers = (float)Persistence;

        // Unlike the other modifiers here, this one samples at the position rather than the
        // texture normal.
        float3 p = modData.Position * freq;

        // Octaves of 0 or less run one octave, and values above 8 run eight.
        int octaves = int.Clamp((int)Octaves, 1, 8);
        float octaveAmplitude = amp;
        float noise = 0f;

        for (int i = 0; i < octaves; i++)
        {
            noise += NoiseFunctions.NoiseSimplex(p) * octaveAmplitude;
            p *= lac;
            // With Amplitude 500 and Persistence 0.3, the octave amplitudes are 500, 150, 45 and
            // 13.5. With lacunarity 2, the frequencies double each octave.
            octaveAmplitude *= pers;
        }

        heightKm += noise * modData.ModifierWeight;
    }

    public void EvaluateHeightAndGradient(ProceduralModifiersRenderData renderData, ref ProceduralModifiersRenderData.ModifierInputData modData, ref float heightKm, ref float3 gradient)
    {
        float freq = (float)Frequency,
          amp = (float)Amplitude;
        float lac = (float)Lacunarity,
              pers = (float)Persistence;

        float3 p = modData.Position * freq;

        int octaves = int.Clamp((int)Octaves, 1, 8);
        float octaveAmplitude = amp;
        float4 d = float4.Zero;

        for (int i = 0; i < octaves; i++)
        {
            // X holds the noise value and YZW its derivatives. The amplitude weights both, so
            // their sums stay consistent.
            d += NoiseFunctions.DerivateNoise(p) * octaveAmplitude;
            p *= lac;
            octaveAmplitude *= pers;
        }

        heightKm += d.X * modData.ModifierWeight;
        // GradientWeight scales only the gradient, never the height.
        gradient += d.YZW * modData.ModifierWeight * modData.GradientWeight;
    }
}
