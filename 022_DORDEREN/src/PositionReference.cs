/*
 * Reads a position from XML as three distance components, each of which may be unset. It counts as
 * valid when any component is set.
 */
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

public class PositionReference : IDataReference
{
    [XmlElement("X")]
    public DistanceReference X = new();
    [XmlElement("Y")]
    public DistanceReference Y = new();
    [XmlElement("Z")]
    public DistanceReference Z = new();

    public bool IsValid() => X.IsValid() || Y.IsValid() || Z.IsValid();

    public void OnDataLoad(Mod mod)
    {
        X.OnDataLoad(mod);
        Y.OnDataLoad(mod);
        Z.OnDataLoad(mod);
    }

    /// <summary>
    /// Unset components, which are NaN, become zero. Example: X = 5 with Y and Z unset gives (5, 0,
    /// 0).
    /// </summary>
    public double3 Value => new(ZeroIfUnset((double)X), ZeroIfUnset((double)Y), ZeroIfUnset((double)Z));

    private static double ZeroIfUnset(double component) => double.IsNaN(component) ? 0.0 : component;
}
