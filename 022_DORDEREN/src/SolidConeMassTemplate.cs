/*
 * Describes a solid cone in XML data. Its height and radius are checked and resolved when the mod
 * loads, then handed with a sweep angle to the revolved-geometry path.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public class SolidConeMassTemplate : AsmbRevolvedMassTemplate
{
    [XmlElement] public DistanceReference Height = new();
    [XmlElement] public DistanceReference Radius = new();

    public override bool IsValid()
    {
        return base.IsValid()
               && Height.IsValid()
               && Radius.IsValid();
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        Height.OnDataLoad(mod);
        Radius.OnDataLoad(mod);
    }

    protected override MassGeometry GetRevolvedGeometryPaf(float sweepAngle)
    {
        // Each distance is read as a double, then narrowed to float for MassGeometry.
        var height = (float)(double)Height;
        var radius = (float)(double)Radius;
        return MassGeometry.ComputeSolidCone(height, radius, sweepAngle);
    }
}
