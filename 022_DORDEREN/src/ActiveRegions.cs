using System.Xml.Serialization;
using DORDEREN;

namespace DORDEREN;

// The star's active-region band in heliographic latitude.
public class ActiveRegions
{
    // The band's latitude edges, in radians, declared in degrees.
    [XmlElement("StartLatitude")]
    public RadianReference StartLatitude = RadianReference.FromDegrees(25.0);

    /// <summary>
    /// The default band runs from 25 down to 7 degrees; IsValid places no order on the two edges.
    /// </summary>
    [XmlElement("EndLatitude")]
    public RadianReference EndLatitude = RadianReference.FromDegrees(7.0);

    // The star's mean region lifetime in its own rotations.
    [XmlAttribute("LifetimeRotations")]
    public double LifetimeRotations = 4.0;

    public void OnDataLoad(Mod mod)
    {
        StartLatitude.OnDataLoad(mod);
        EndLatitude.OnDataLoad(mod);
    }

    public bool IsValid()
    {
        return StartLatitude.IsValid() && EndLatitude.IsValid() && LifetimeRotations > 0.0;
    }
}
