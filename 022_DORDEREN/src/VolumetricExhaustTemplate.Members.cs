/*
 * XML-serialized setting groups that make up a volumetric exhaust template, each with built-in
 * defaults used when its element is absent. Every group implements IDataReference: IsValid and
 * OnDataLoad fan out to the child references, so the template's own calls reach the whole tree.
 * Values reach the shader through SetShaderDataFromTemplate and BuildTemplateData. The pressure
 * and throttle curve groups are optional and are evaluated in UpdateModifiers.
 */
using Ellatix.Numerics;
using DORDEREN.Rendering;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Valid only if all four weight references are valid.
/// </summary>
public class LengthWeights : IDataReference
{
    [XmlElement("RadiusWeight")]
    public DoubleReference RadiusWeight = new DoubleReference(0.2f);

    [XmlElement("NozzlePressureWeight")]
    public DoubleReference NozzlePressureWeight = new DoubleReference(25);

    [XmlElement("JetExpansionWeight")]
    public DoubleReference JetExpansionWeight = new DoubleReference(150);

    [XmlElement("ExitMachNumberWeight")]
    public DoubleReference ExitMachNumberWeight = new DoubleReference(1);

    public bool IsValid()
        => RadiusWeight.IsValid() &&
           NozzlePressureWeight.IsValid() &&
           JetExpansionWeight.IsValid() &&
           ExitMachNumberWeight.IsValid();

    public void OnDataLoad(Mod mod)
    {
        RadiusWeight.OnDataLoad(mod);
        NozzlePressureWeight.OnDataLoad(mod);
        JetExpansionWeight.OnDataLoad(mod);
        ExitMachNumberWeight.OnDataLoad(mod);
    }
}

public class Absorption : IDataReference
{
    /// <summary>
    /// Base absorption density; SetShaderDataFromTemplate copies it, and UpdateModifiers multiplies
    /// it by AbsorptionDensityCurve.
    /// </summary>
    [XmlElement("Density")]
    public DoubleReference Density = new (.075);

    /// <summary>
    /// Converted to 1 or 0 in BuildTemplateData.
    /// </summary>
    [XmlElement("FakeCleanBurnInAtmosphere")]
    public BoolReference FakeCleanBurnInAtmosphere = new (false);

    [XmlElement("ScatteringBrightness")]
    public DoubleReference ScatteringBrightness = new (10);

    [XmlElement("ScatteringPhaseEccentricity")]
    public DoubleReference ScatteringPhaseEccentricity = new (0.2);

    [XmlElement("RefractionIntensity")]
    public DoubleReference RefractionIntensity = new (1);
        
    public bool IsValid()
        => this.Density.IsValid() &&
           this.FakeCleanBurnInAtmosphere.IsValid() &&
           this.ScatteringBrightness.IsValid() &&
           this.ScatteringPhaseEccentricity.IsValid() &&
           this.RefractionIntensity.IsValid();

    public void OnDataLoad(Mod mod)
    {
        this.Density.OnDataLoad(mod);
        this.FakeCleanBurnInAtmosphere.OnDataLoad(mod);
        this.ScatteringBrightness.OnDataLoad(mod);
        this.ScatteringPhaseEccentricity.OnDataLoad(mod);
        this.RefractionIntensity.OnDataLoad(mod);
    }
}

/// <summary>
/// Brightness and colours feed BuildTemplateData, and Flow holds the Mach diamond settings.
/// </summary>
public class Emission : IDataReference
{
    [XmlElement("Brightness")]
    public DoubleReference Brightness = new (10);

    [XmlElement("ColorGradient")]
    public ColorGradient ColorGradient = new ();

    [XmlElement("Flow")]
    public Flow Flow = new ();

    public bool IsValid() => this.Brightness.IsValid() && this.ColorGradient.IsValid() && this.Flow.IsValid();

    public void OnDataLoad(Mod mod)
    {
        this.Brightness.OnDataLoad(mod);
        this.ColorGradient.OnDataLoad(mod);
        this.Flow.OnDataLoad(mod);
    }
}

public class ColorGradient : IDataReference
{
    /// <summary>
    /// BuildTemplateData converts the four gradient stops from sRGB to linear and packs each into
    /// one uint.
    /// </summary>
    [XmlElement("Color0")]
    public ColorRgbReference Color0 = new ColorRgbReference(float3.Zero);

    [XmlElement("Color1")]
    public ColorRgbReference Color1 = new ColorRgbReference(new float3(0.6f, 0.56f, 0.29f));

    [XmlElement("Color2")]
    public ColorRgbReference Color2 = new ColorRgbReference(new float3(1.0f, 0.5f, 0.0f));

    [XmlElement("Color3")]
    public ColorRgbReference Color3 = new ColorRgbReference(new float3(0.95f, 0.3f, 0.0f));

    /// <summary>
    /// Not read from XML; it is filled in OnDataLoad.
    /// </summary>
    [XmlIgnore]
    public float3 WeightedAverageColor = float3.Zero;

    public bool IsValid() => this.Color0.IsValid() && this.Color1.IsValid() && this.Color2.IsValid() && this.Color3.IsValid();

    public void OnDataLoad(Mod mod)
    {
        this.Color0.OnDataLoad(mod);
        this.Color1.OnDataLoad(mod);
        this.Color2.OnDataLoad(mod);
        this.Color3.OnDataLoad(mod);
        // The weights 4, 3, 2 and 1 sum to 10, so this is a weighted mean leaning on Color0. It is
        // computed only after the colours have loaded and skips the sRGB-to-linear step that
        // BuildTemplateData applies. With the defaults: 0 + (1.8, 1.68, 0.87) + (2, 1, 0) + (0.95,
        // 0.3, 0) = (4.75, 2.98, 0.87), which over 10 gives (0.475, 0.298, 0.087).
        WeightedAverageColor = (4f * (float3)this.Color0.Value + 3f * (float3)this.Color1 + 2f * (float3)this.Color2 + (float3)this.Color3) / 10f;
    }
}

public class Flow : IDataReference
{
    [XmlElement("MachDiamonds")]
    public MachDiamonds MachDiamonds = new ();

    public bool IsValid() => this.MachDiamonds.IsValid();
    public void OnDataLoad(Mod mod) => this.MachDiamonds.OnDataLoad(mod);
}

/// <summary>
/// Lead in, lead out and middle radius reach the shader through BuildTemplateData.
/// </summary>
public class MachDiamonds : IDataReference
{
    [XmlElement("Color")]
    public ColorRgbReference ColorRgb = new (float3.One);

    [XmlElement("LeadIn")]
    public DoubleReference LeadIn = new (0.23);

    [XmlElement("LeadOut")]
    public DoubleReference LeadOut = new (0.65);

    [XmlElement("MiddleRadius")]
    public DoubleReference MiddleRadius = new (1);

    [XmlElement("IncidentShockHeight")]
    public DoubleReference IncidentShockHeight = new (0.45);

    [XmlElement("IncidentShockCurve")]
    public DoubleReference IncidentShockCurve = new (1);

    public bool IsValid()
        => ColorRgb.IsValid() && LeadIn.IsValid() && LeadOut.IsValid() && MiddleRadius.IsValid() && IncidentShockHeight.IsValid() && IncidentShockCurve.IsValid();

    public void OnDataLoad(Mod mod)
    {
        ColorRgb.OnDataLoad(mod);
        LeadIn.OnDataLoad(mod);
        LeadOut.OnDataLoad(mod);
        MiddleRadius.OnDataLoad(mod);
    }
}

/// <summary>
/// BuildTemplateData copies the sizes and intensities of all three noise groups into the template
/// block.
/// </summary>
public class Noise : IDataReference
{
    [XmlElement("DensityNoise")]
    public DensityNoise DensityNoise = new ();

    [XmlElement("ShapeNoise")]
    public ShapeNoise ShapeNoise = new ();

    [XmlElement("RadialShapeNoise")]
    public RadialShapeNoise RadialShapeNoise = new ();

    public bool IsValid() => this.DensityNoise.IsValid() && this.ShapeNoise.IsValid() && this.RadialShapeNoise.IsValid();

    public void OnDataLoad(Mod mod)
    {
        this.DensityNoise.OnDataLoad(mod);
        this.ShapeNoise.OnDataLoad(mod);
        this.RadialShapeNoise.OnDataLoad(mod);
    }
}

public class DensityNoise : IDataReference
{
    [XmlElement("Size")]
    public DoubleReference Size = new (1);

    [XmlElement("Intensity")]
    public DoubleReference Intensity = new (.25);

    public bool IsValid() => this.Size.IsValid() && this.Intensity.IsValid();

    public void OnDataLoad(Mod mod)
    {
        this.Size.OnDataLoad(mod);
        this.Intensity.OnDataLoad(mod);
    }
}

public class ShapeNoise : IDataReference
{
    [XmlElement("Size")]
    public DoubleReference Size = new (2);

    [XmlElement("Intensity")]
    public DoubleReference Intensity = new (.25);

    public bool IsValid() => this.Size.IsValid() && this.Intensity.IsValid();

    public void OnDataLoad(Mod mod)
    {
        this.Size.OnDataLoad(mod);
        this.Intensity.OnDataLoad(mod);
    }
}

/// <summary>
/// Speed and BarrelShockIntensity extend the size and intensity pair for the radial noise only.
/// </summary>
public class RadialShapeNoise : IDataReference
{
    [XmlElement("Size")]
    public DoubleReference Size = new (0.1);
        
    [XmlElement("Speed")]
    public DoubleReference Speed = new (4);
        
    [XmlElement("Intensity")]
    public DoubleReference Intensity = new (0.25);
        
    [XmlElement("BarrelShockIntensity")]
    public DoubleReference BarrelShockIntensity = new (1.5);

    public bool IsValid() => this.Size.IsValid() && this.Intensity.IsValid() && this.Speed.IsValid() && this.BarrelShockIntensity.IsValid();

    public void OnDataLoad(Mod mod)
    {
        this.Size.OnDataLoad(mod);
        this.Intensity.OnDataLoad(mod);
        this.BarrelShockIntensity.OnDataLoad(mod);
        this.Speed.OnDataLoad(mod);
    }
}

/// <summary>
/// Sample counts are stored as doubles and truncated to int in BuildTemplateData, e.g. 13.7 becomes
/// 13.
/// </summary>
public class Quality : IDataReference
{
    [XmlElement("SampleCount")]
    public DoubleReference SampleCount = new ((double)13);

    [XmlElement("SelfShadowSampleCount")]
    public DoubleReference SelfShadowSampleCount = new ((double)0);

    /// <summary>
    /// A plain XML attribute rather than a reference; BuildTemplateData ANDs it with the global
    /// vessel-shadow setting.
    /// </summary>
    [XmlAttribute("VolumetricVesselShadows")]
    public bool VolumetricVesselShadows = true;

    public bool IsValid() => true;

    public void OnDataLoad(Mod mod)
    {
        this.SampleCount.OnDataLoad(mod);
        this.SelfShadowSampleCount.OnDataLoad(mod);
    }
}

/// <summary>
/// Optional curves keyed by atmospheric pressure. A curve left null because its element is absent
/// is skipped in OnDataLoad and in UpdateModifiers, so IsValid has nothing to check.
/// </summary>
public class PressureModifiers : IDataReference
{
    [XmlElement("AngleCurve")]
    public CubicHermiteSpline AngleCurve;

    [XmlElement("PlumeLengthCurve")]
    public CubicHermiteSpline PlumeLengthCurve;

    [XmlElement("MachDiamondBrightnessCurve")]
    public CubicHermiteSpline MachDiamondBrightnessCurve;

    [XmlElement("TroughAndRidgeVisibilityCurve")]
    public CubicHermiteSpline TroughAndRidgeVisibilityCurve;

    [XmlElement("PressureWaveDeformationCurve")]
    public CubicHermiteSpline PressureWaveDeformationCurve;

    [XmlElement("AbsorptionDensityCurve")]
    public CubicHermiteSpline AbsorptionDensityCurve;

    public bool IsValid() => true;

    public void OnDataLoad(Mod mod)
    {
        AngleCurve?.OnDataLoad(mod);
        PlumeLengthCurve?.OnDataLoad(mod);
        MachDiamondBrightnessCurve?.OnDataLoad(mod);
        TroughAndRidgeVisibilityCurve?.OnDataLoad(mod);
        PressureWaveDeformationCurve?.OnDataLoad(mod);
        AbsorptionDensityCurve?.OnDataLoad(mod);
    }
}

/// <summary>
/// Same as PressureModifiers, but keyed by throttle and without an absorption curve.
/// </summary>
public class ThrottleModifiers : IDataReference
{
    [XmlElement("AngleCurve")]
    public CubicHermiteSpline AngleCurve;

    [XmlElement("PlumeLengthCurve")]
    public CubicHermiteSpline PlumeLengthCurve;

    [XmlElement("MachDiamondBrightnessCurve")]
    public CubicHermiteSpline MachDiamondBrightnessCurve;

    [XmlElement("TroughAndRidgeVisibilityCurve")]
    public CubicHermiteSpline TroughAndRidgeVisibilityCurve;

    [XmlElement("PressureWaveDeformationCurve")]
    public CubicHermiteSpline PressureWaveDeformationCurve;

    public bool IsValid() => true;

    public void OnDataLoad(Mod mod)
    {
        AngleCurve?.OnDataLoad(mod);
        PlumeLengthCurve?.OnDataLoad(mod);
        MachDiamondBrightnessCurve?.OnDataLoad(mod);
        TroughAndRidgeVisibilityCurve?.OnDataLoad(mod);
        PressureWaveDeformationCurve?.OnDataLoad(mod);
    }
}
