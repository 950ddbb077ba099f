/*
 * Holds the settings of a warped hybrid multifractal noise modifier and copies them into a
 * render-parameter record. On load it also derives NormalizationFactor from Octaves, Lacunarity,
 * Persistence and Offset, and GenerateColor drives the Color requirement through UpdateFlags.
 */
using System.Xml.Serialization;

namespace DORDEREN;
public class WarpedHybridMultifractalModifierReference : ModifierReference
{

  [XmlElement("Lacunarity")]
  public DoubleReference Lacunarity = new(2.0);

  [XmlElement("Persistence")]
  public DoubleReference Persistence = new(0.7);

  [XmlElement("Offset")]
  public DoubleReference Offset = new(0.3);

  [XmlElement("Distortion")]
  public DoubleReference Distortion = new(0.03);

  [XmlElement("Octaves")]
  public IntegerReference Octaves = new(4);

  [XmlElement("GenerateColor")]
  public BoolReference GenerateColor = new(false);

  [XmlElement("Color1")]
  public ColorAlphaReference Color1 = new(0f, 0f, 0f, 0f);

  [XmlElement("Color2")]
  public ColorAlphaReference Color2 = new(0f, 0f, 0f, 0f);

  /// <summary>
  /// Set only in OnDataLoad; later edits to the inputs leave it unchanged until
  /// ComputeNormalizationFactor runs again.
  /// </summary>
  [XmlIgnore]
  public double NormalizationFactor = 1;

  public WarpedHybridMultifractalModifierReference()
  {
    Type = ProceduralModifiersRenderData.ModifierType.WarpedHybridMultifractal;
    Requirements = ProceduralModifiersRenderData.ModifierRequirements.None;
  }

  public override ProceduralModifiersRenderData.ModifierRenderParams ToRenderData(int modifierIndex, int modifierTextureIndex = 0)
  {
    ProceduralModifiersRenderData.ModifierRenderParams renderParams = base.ToRenderData(modifierIndex, modifierTextureIndex);

    renderParams.FloatParam1 = (float)Lacunarity.Value;
    renderParams.FloatParam2 = (float)Persistence.Value;
    renderParams.FloatParam3 = (float)Offset.Value;
    renderParams.FloatParam4 = (float)Distortion.Value;
    renderParams.ColorParam1 = Color1.Value.AsByte4;
    renderParams.ColorParam2 = Color2.Value.AsByte4;
    renderParams.IntParam1 = Octaves.Value;

    renderParams.NoiseType = Type;

    return renderParams;
  }

  /// <summary>
  /// Returns 1 / ((1 + Offset) · (1 + r + … + r^(n-1))) with r = Lacunarity^-(1 - Persistence) and
  /// n = Octaves. For example, Lacunarity 2, Persistence 0.7, Offset 0.3 and 4 octaves give r ≈
  /// 0.812, a sum ≈ 3.007, a norm ≈ 3.91 and a factor ≈ 0.256.
  /// </summary>
  public double ComputeNormalizationFactor()
  {
    const double offset = 1.0f;

    double remainder = 1.0 - Persistence;
    double exp = Math.Pow(Lacunarity, -remainder);

    // When r is within 1e-8 of 1, as with Persistence 1 or Lacunarity 1, the closed form would
    // divide by zero, so the sum is just n terms of 1.
    if (Math.Abs(exp - 1.0) < 1e-8)
      return 1 / ((offset + Offset) * Octaves);

    // 1 + r(1 - r^(n-1)) / (1 - r) is the closed form of the n-term geometric series.
    double norm = (offset + Offset) * (1.0 + exp * (1.0 - Math.Pow(exp, Octaves - 1)) / (1.0 - exp));

    return 1 / norm;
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
    Distortion.OnDataLoad(mod);

    // Computed after loading the references it reads, so it uses the loaded values.
    NormalizationFactor = ComputeNormalizationFactor();
  }

  public override bool IsValid()
  {
    return base.IsValid() && Lacunarity.IsValid() && Persistence.IsValid() && Offset.IsValid() && Distortion.IsValid() && Octaves.IsValid();
  }
}
