/*
 * Describes a solid box in XML data by three edge lengths. Validity needs the base and all three
 * lengths, loading resolves them after the base, and the geometry call passes them in X, Y, Z
 * order.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public class SolidCuboidMassTemplate : AsmbGeometricMassTemplate
{
    [XmlElement] public DistanceReference LengthX = new();
    [XmlElement] public DistanceReference LengthY = new();
    [XmlElement] public DistanceReference LengthZ = new();

    public override bool IsValid()
    {
        return base.IsValid()
               && LengthX.IsValid()
               && LengthY.IsValid()
               && LengthZ.IsValid();
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        LengthX.OnDataLoad(mod);
        LengthY.OnDataLoad(mod);
        LengthZ.OnDataLoad(mod);
    }

    public override MassGeometry GetMassGeometryPaf()
    {
        // Each distance is read as a double, then narrowed to float before the cuboid computation.
        var lengthX = (float)(double)LengthX;
        var lengthY = (float)(double)LengthY;
        var lengthZ = (float)(double)LengthZ;
        return MassGeometry.ComputeSolidCuboid(lengthX, lengthY, lengthZ);
    }
}
