/*
 * Holds one step's kinematic measurements for save data: the elapsed DeltaTime, the body-frame
 * linear and angular accelerations, and DeltaVelocityCci, each in an XML-serialized reference
 * wrapper.
 */
using System.Xml.Serialization;
namespace DORDEREN;

public class KinematicMeasurementData : IDataReference
{
    [XmlElement("DeltaTime")]
    public TimeSpanReference DeltaTime = new TimeSpanReference();
    [XmlElement("AccelerationBody")]
    public Vector3Reference AccelerationBody = new Vector3Reference();
    [XmlElement("AngularAccelerationBody")]
    public Vector3Reference AngularAccelerationBody = new Vector3Reference();
    [XmlElement("DeltaVelocityCci")]
    public Vector3Reference DeltaVelocityCci = new Vector3Reference();

    /// <summary>
    /// True only when all four wrappers are valid; evaluation stops at the first failure.
    /// </summary>
    public virtual bool IsValid() => DeltaTime.IsValid() && AccelerationBody.IsValid() && AngularAccelerationBody.IsValid() && DeltaVelocityCci.IsValid();

    public virtual void OnDataLoad(Mod mod)
    {
        DeltaTime.OnDataLoad(mod);
        AccelerationBody.OnDataLoad(mod);
        AngularAccelerationBody.OnDataLoad(mod);
        DeltaVelocityCci.OnDataLoad(mod);
    }
}
