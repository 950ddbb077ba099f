/*
 * Describes a hollow box mass for assembly geometry. Its four distance references are checked and
 * loaded right after the base template's own, then read as floats and passed to
 * MassGeometry.ComputeHollowCuboid. The template is valid only when the base and all four
 * references are.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public class HollowCuboidMassTemplate : AsmbGeometricMassTemplate
{
    [XmlElement] public DistanceReference LengthX = new();
    [XmlElement] public DistanceReference LengthY = new();
    [XmlElement] public DistanceReference LengthZ = new();
    [XmlElement] public DistanceReference WallThickness = new();

    public override bool IsValid()
    {
        return base.IsValid()
               && LengthX.IsValid()
               && LengthY.IsValid()
               && LengthZ.IsValid()
               && WallThickness.IsValid();
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        LengthX.OnDataLoad(mod);
        LengthY.OnDataLoad(mod);
        LengthZ.OnDataLoad(mod);
        WallThickness.OnDataLoad(mod);
    }

    public override MassGeometry GetMassGeometryPaf()
    {
        // Each reference goes through its double conversion and is then narrowed to float.
        var lengthX = (float)(double)LengthX;
        var lengthY = (float)(double)LengthY;
        var lengthZ = (float)(double)LengthZ;
        var wallThickness = (float)(double)WallThickness;
        return MassGeometry.ComputeHollowCuboid(lengthX, lengthY, lengthZ, wallThickness);
    }
}
