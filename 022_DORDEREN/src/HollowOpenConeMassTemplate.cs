/*
 * Describes a hollow open cone for the revolved mass templates. It validates and loads the height,
 * radius and wall-thickness references after the base. It then passes them as floats, with the
 * sweep angle, to MassGeometry.ComputeHollowOpenCone.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public class HollowOpenConeMassTemplate : AsmbRevolvedMassTemplate
{
    [XmlElement] public DistanceReference Height = new();
    [XmlElement] public DistanceReference Radius = new();
    [XmlElement] public DistanceReference WallThickness = new();

    public override bool IsValid()
    {
        return base.IsValid()
               && Height.IsValid()
               && Radius.IsValid()
               && WallThickness.IsValid();
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        Height.OnDataLoad(mod);
        Radius.OnDataLoad(mod);
        WallThickness.OnDataLoad(mod);
    }

    /// <summary>
    /// sweepAngle comes from the revolved base class and is passed through unchanged.
    /// </summary>
    protected override MassGeometry GetRevolvedGeometryPaf(float sweepAngle)
    {
        var height = (float)(double)Height;
        var radius = (float)(double)Radius;
        var wallThickness = (float)(double)WallThickness;
        return MassGeometry.ComputeHollowOpenCone(height, radius, wallThickness, sweepAngle);
    }
}
