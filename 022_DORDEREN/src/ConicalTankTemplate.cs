/*
 * Describes a tank shaped as a truncated cone and read from XML. It checks its fields, resolves
 * its distance references when the mod's data loads, and converts them into a tank geometry with a
 * dome at each end.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public class ConicalTankTemplate : AsmbTankTemplate
{
    public override bool IsValid() => base.IsValid() &&
        Length.IsValid() &&
        double.IsFinite(DomeHeightFraction) &&
        RadiusBase.IsValid() &&
        RadiusTop.IsValid() &&
        WallThickness.IsValid();

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        Length.OnDataLoad(mod);
        RadiusBase.OnDataLoad(mod);
        RadiusTop.OnDataLoad(mod);
        WallThickness.OnDataLoad(mod);
    }

    public override TankGeometry GetTankGeometryPaf()
    {
        var radiusBaseMM = (float)RadiusBase;
        var radiusTopMM = (float)RadiusTop;
        // Each dome height uses the same fraction of its own end's radius. With the default of
        // 1/√2, a base radius of 2 gives a base dome of about 1.414.
        var domeHeightFraction = (float)DomeHeightFraction;
        return TankGeometry.ComputeConicalTank(
            (float)Length,
            radiusBaseMM,
            radiusTopMM,
            radiusBaseMM * domeHeightFraction,
            radiusTopMM * domeHeightFraction,
            (float)WallThickness
        );
    }

    [XmlElement]
    public DistanceReference Length = new();

    /// <summary>
    /// As a fraction of both radii.
    /// </summary>
    [XmlElement] public double DomeHeightFraction = 1d / double.Sqrt(2);

    [XmlElement]
    public DistanceReference RadiusBase = new();

    [XmlElement]
    public DistanceReference RadiusTop = new();

    [XmlElement]
    public DistanceReference WallThickness = new();
}
