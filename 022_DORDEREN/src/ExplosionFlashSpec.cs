using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// The light flash of an explosion: a point light that peaks at spawn, decays exponentially with
/// DecaySeconds and ends after LifeSeconds, its color ramping Start, Mid (at ColorMidAt of the
/// life) and End.
/// </summary>
public sealed class ExplosionFlashSpec
{
    [XmlAttribute] public float PeakIntensity = 1f;
    /// <summary>
    /// Light range in meters at intensity 1; it grows with the cube-root intensity scale.
    /// </summary>
    [XmlAttribute] public float Range = 100f;
    [XmlAttribute] public float DecaySeconds = 0.1f;
    [XmlAttribute] public float LifeSeconds = 0.5f;
    [XmlAttribute] public bool CastShadows = true;
    [XmlAttribute] public float ColorMidAt = 0.5f;
    public ColorRgbReference ColorStart = new();
    public ColorRgbReference ColorMid = new();
    public ColorRgbReference ColorEnd = new();

    public void OnDataLoad(Mod mod)
    {
        ColorStart.OnDataLoad(mod);
        ColorMid.OnDataLoad(mod);
        ColorEnd.OnDataLoad(mod);
    }
}
