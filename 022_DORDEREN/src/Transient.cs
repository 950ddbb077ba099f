/*
 * Describes a short transient animation as a duration and four spline curves, with fields read
 * from XML elements, and keeps derived lifetime data beside them. OnDataLoad passes the mod on to
 * the duration and to every curve. BuildAnimationData then hands this instance to its
 * TransientAnimationData, which samples the duration and the expansion and velocity curves. The
 * cache is not refreshed by itself, so changes to those fields need another BuildAnimationData
 * call.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public class Transient : IDataReference
{
    public bool IsValid() => true;
    /// <summary>
    /// Returns the same cached instance each time, and each BuildAnimationData call overwrites its
    /// contents.
    /// </summary>
    public TransientAnimationData AnimationData => animationData;
    public void OnDataLoad(Mod mod)
    {
        Duration.OnDataLoad(mod);
        ExpansionCurve.OnDataLoad(mod);
        DensityCurve.OnDataLoad(mod);
        VelocityCurve.OnDataLoad(mod);
        EmissiveSizeCurve.OnDataLoad(mod);
    }
    public void BuildAnimationData()
    {
        animationData.Build(this);
    }
    /// <summary>
    /// Both presets last 0.15 seconds and differ only in the density and emissive size curves;
    /// expansion and velocity use FlatOne in each.
    /// </summary>
    public static Transient EaseIn(Mod mod)
    {
        return new Transient
        {
            Duration = new TimeSpanReference(mod, 0.15),
            DensityCurve = CubicHermiteSpline.EaseIn(),
            EmissiveSizeCurve = CubicHermiteSpline.EaseIn(),
            ExpansionCurve = CubicHermiteSpline.FlatOne(),
            VelocityCurve = CubicHermiteSpline.FlatOne(),
        };
    }
    public static Transient EaseOut(Mod mod)
    {
        return new Transient
        {
            Duration = new TimeSpanReference(mod, 0.15),
            DensityCurve = CubicHermiteSpline.EaseOut(),
            EmissiveSizeCurve = CubicHermiteSpline.EaseOut(),
            ExpansionCurve = CubicHermiteSpline.FlatOne(),
            VelocityCurve = CubicHermiteSpline.FlatOne(),
        };
    }
    // Animation Parameters
    [XmlElement("Duration")]
    public TimeSpanReference Duration = new();
    [XmlElement("ExpansionCurve")]
    public CubicHermiteSpline ExpansionCurve = new();
    [XmlElement("DensityCurve")]
    public CubicHermiteSpline DensityCurve = new();
    [XmlElement("VelocityCurve")]
    public CubicHermiteSpline VelocityCurve = new();
    [XmlElement("EmissiveSizeCurve")]
    public CubicHermiteSpline EmissiveSizeCurve = new();
    // For convenience
    TransientAnimationData animationData = new TransientAnimationData();
}
