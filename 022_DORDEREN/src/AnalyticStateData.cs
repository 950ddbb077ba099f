/*
 * Groups a vehicle's analytically tracked state for XML save data: last update time, PositionCci,
 * VelocityCci, Body2Cce and body rates, each held in a reference wrapper that is validated and
 * load-initialised together with the others.
 */
using System.Xml.Serialization;
namespace DORDEREN;

public class AnalyticStateData : IDataReference
{
    [XmlElement("LastUpdateTime")]
    public UniverseTimeReference LastUpdateTime = new UniverseTimeReference();
    [XmlElement("PositionCci")]
    public Vector3Reference PositionCci = new Vector3Reference();
    [XmlElement("VelocityCci")]
    public Vector3Reference VelocityCci = new Vector3Reference();
    [XmlElement("Body2Cce")]
    public Vector3Reference Body2Cce = new Vector3Reference();
    [XmlElement("BodyRates")]
    public Vector3Reference BodyRates = new Vector3Reference();

    /// <summary>
    /// Short-circuits on the first invalid member, so all five wrappers must pass for the state to
    /// count as valid.
    /// </summary>
    public virtual bool IsValid() => LastUpdateTime.IsValid() && PositionCci.IsValid() && VelocityCci.IsValid() && Body2Cce.IsValid() && BodyRates.IsValid();

    public virtual void OnDataLoad(Mod mod)
    {
        // Each member receives the same mod, in the same order that IsValid checks them.
        LastUpdateTime.OnDataLoad(mod);
        PositionCci.OnDataLoad(mod);
        VelocityCci.OnDataLoad(mod);
        Body2Cce.OnDataLoad(mod);
        BodyRates.OnDataLoad(mod);
    }
}
