/*
 * XML-bound ocean settings. Each reference class holds defaults that deserialized elements
 * replace, validates its required members, and forwards OnDataLoad to them. OceanReference skips
 * all loading while the mod is preloading. GerstnerWavesReference also caches a maximum wave
 * displacement after loading.
 */
using System;
using System.Xml.Serialization;
using Ellatix.Collections;
using Ellatix.Logging;
using Ellatix.Localization;
using Ellatix.Numerics;
using Ellatix.VulkanApi;

namespace DORDEREN.Rendering.Water.Data;

public class OceanReference : IDataReference
{
    [XmlElement("Level")] public DistanceReference Level = new(0.0, DistanceUnit.Kilometers);

    [XmlElement("Density")] public DensityReference Density = new(1028.13);

    [XmlElement("WindWaves")] public WindWavesReference WindWaves = new();

    [XmlElement("GerstnerWaves")] public GerstnerWavesReference GerstnerWaves = new();

    [XmlElement("Color")] public ColorRgbReference ColorRgb = new(float3.One);

    [XmlElement("ColorTexture")] public TextureReference? ColorTexture;

    [XmlElement("MeshCollection")] public PlanetMeshCollection? MeshCollection;

    [XmlElement("TransparencyDepth")] public DistanceReference TransparencyDepth = new(100.0, DistanceUnit.Meters);

    /// <summary>
    /// The check covers level, Gerstner waves, color and transparency depth; density, wind waves,
    /// the texture and the mesh collection are not consulted.
    /// </summary>
    public bool IsValid()
    {
        return Level.IsValid() &&
               GerstnerWaves.IsValid() &&
               ColorRgb.IsValid() &&
               TransparencyDepth.IsValid();
    }

    public void OnDataLoad(Mod mod)
    {
        // During preload nothing below is loaded, nested references included.
        if (mod.Preload)
            return;

        Level.OnDataLoad(mod);
        Density.OnDataLoad(mod);
        WindWaves.OnDataLoad(mod);
        GerstnerWaves.OnDataLoad(mod);
        ColorRgb.OnDataLoad(mod);
        // Optional members are loaded only when the XML supplied them.
        ColorTexture?.OnDataLoad(mod);
        MeshCollection?.OnDataLoad(mod);
        TransparencyDepth.OnDataLoad(mod);
    }
}

public class WindWavesReference : IDataReference
{
    [XmlElement("MinWindSpeed")] public DoubleReference MinWindSpeed = new(2.0);
    [XmlElement("MinWindFetch")] public DistanceReference MinWindFetch = new(30.0, DistanceUnit.Kilometers);
    [XmlElement("MaxWindSpeed")] public DoubleReference MaxWindSpeed = new(15.0);
    [XmlElement("MaxWindFetch")] public DistanceReference MaxWindFetch = new(800.0, DistanceUnit.Kilometers);
    [XmlElement("Directionality")] public DoubleReference Directionality = new(1.0);
    [XmlElement("Depth")] public DistanceReference Depth = new(200.0, DistanceUnit.Meters);
    [XmlElement("FoamAmount")] public DoubleReference FoamAmount = new(0.5);
    [XmlElement("WindTexture")] public TextureReference? WindTexture;

    public bool IsValid()
    {
        return MinWindSpeed.IsValid() &&
               MinWindFetch.IsValid() &&
               MaxWindSpeed.IsValid() &&
               MaxWindFetch.IsValid() &&
               Directionality.IsValid() &&
               FoamAmount.IsValid() &&
               Depth.IsValid();
    }

    public void OnDataLoad(Mod mod)
    {
        WindTexture?.OnDataLoad(mod);
        MinWindSpeed.OnDataLoad(mod);
        MinWindFetch.OnDataLoad(mod);
        MaxWindSpeed.OnDataLoad(mod);
        MaxWindFetch.OnDataLoad(mod);
        Directionality.OnDataLoad(mod);
        Depth.OnDataLoad(mod);
        FoamAmount.OnDataLoad(mod);
    }
}

public class GerstnerWavesReference : IDataReference
{
    /// <summary>
    /// Count is a double, and the loop runs while i &lt; Count, so 2.5 gives three waves and zero
    /// or less gives none.
    /// </summary>
    [XmlElement("Count")] public DoubleReference Count = new(40.0);
    [XmlElement("Length")] public DistanceReference Length = new(300.0, DistanceUnit.Meters);
    [XmlElement("Amplitude")] public DoubleReference Amplitude = new(0.02);
    [XmlElement("Speed")] public DoubleReference Speed = new(6.0);
    [XmlElement("LengthPersistence")] public DoubleReference LengthPersistence = new(0.9);
    [XmlElement("AmplitudePersistence")] public DoubleReference AmplitudePersistence = new(1.005);
    [XmlElement("SpeedPersistence")] public DoubleReference SpeedPersistence = new(0.915);

    /// <summary>
    /// Stays zero until OnDataLoad has run.
    /// </summary>
    public double MaxDisplacement => _maxDisplacement;

    public bool IsValid()
    {
        return Count.IsValid() &&
               Length.IsValid() &&
               Amplitude.IsValid() &&
               Speed.IsValid() &&
               LengthPersistence.IsValid() &&
               AmplitudePersistence.IsValid() &&
               SpeedPersistence.IsValid();
    }

    public void OnDataLoad(Mod mod)
    {
        Count.OnDataLoad(mod);
        Length.OnDataLoad(mod);
        Amplitude.OnDataLoad(mod);
        Speed.OnDataLoad(mod);
        LengthPersistence.OnDataLoad(mod);
        AmplitudePersistence.OnDataLoad(mod);
        SpeedPersistence.OnDataLoad(mod);

        // Computed after the members load because it reads their values; it is not updated if they
        // change later.
        _maxDisplacement = GetMaxWaveDisplacement();
    }

    /// <summary>
    /// Sums amplitude/k = amplitude·length/2π over the waves, scaling amplitude and length by their
    /// persistence after each one. With Amplitude 0.02 and a Length that converts to 300, the first
    /// term is about 0.955; the next uses 0.0201 and 270.
    /// </summary>
    private double GetMaxWaveDisplacement()
    {
        var maxDisplacement = 0.0;
        var amplitude = (double)Amplitude;
        var length = (double)Length;

        for (var i = 0; i < (double)Count; ++i)
        {
            var k = Math.Tau / length;
            var a = amplitude / k;
            maxDisplacement += a;

            amplitude *= (double)AmplitudePersistence;
            length *= (double)LengthPersistence;
        }

        return maxDisplacement;
    }

    private double _maxDisplacement;
}
