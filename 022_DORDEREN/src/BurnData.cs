using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// One planned burn as saved: its time, Δv in the velocity-local frame and, for a departure from
/// the parent, the velocity wanted at the parent's sphere of influence.
/// </summary>
public class BurnData : IDataReference
{
    [XmlElement]
    public UniverseTimeReference Time = new();

    [XmlElement]
    public Vector3Reference DeltaVVlf = new();

    [XmlAttribute]
    public bool ParentDepartureBurn;

    [XmlElement]
    public Vector3Reference ParentDepartureVelocityVlf = new();

    public bool IsValid() => Time.IsValid() && DeltaVVlf.IsValid() && (!ParentDepartureBurn || ParentDepartureVelocityVlf.IsValid());

    public void OnDataLoad(Mod mod)
    {
        Time.OnDataLoad(mod);
        DeltaVVlf.OnDataLoad(mod);
        ParentDepartureVelocityVlf.OnDataLoad(mod);
    }
}
