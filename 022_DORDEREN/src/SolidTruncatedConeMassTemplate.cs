/*
 * Describes a solid cone with its tip cut off, by its height and two radii. The base checks and
 * loads first, then each distance, and the revolved geometry receives them with the sweep angle.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public class SolidTruncatedConeMassTemplate : AsmbRevolvedMassTemplate
{
    [XmlElement] public DistanceReference Height = new();
    [XmlElement] public DistanceReference BaseRadius = new();
    [XmlElement] public DistanceReference TopRadius = new();

    public override bool IsValid()
    {
        return base.IsValid()
               && Height.IsValid()
               && BaseRadius.IsValid()
               && TopRadius.IsValid();
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        Height.OnDataLoad(mod);
        BaseRadius.OnDataLoad(mod);
        TopRadius.OnDataLoad(mod);
    }

    protected override MassGeometry GetRevolvedGeometryPaf(float sweepAngle)
    {
        // Height, base radius and top radius are passed in that order, each narrowed from double
        // to float.
        var height = (float)(double)Height;
        var baseRadius = (float)(double)BaseRadius;
        var topRadius = (float)(double)TopRadius;
        return MassGeometry.ComputeSolidTruncatedCone(height, baseRadius, topRadius, sweepAngle);
    }
}
