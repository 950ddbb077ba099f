/*
 * Stores a vehicle's kinematic state in XML form: update time, Situation, the physics frame
 * choice, and position, velocity, attitude, rates, motionless time and draft as reference
 * wrappers. IsValid and OnDataLoad cover only the seven wrappers. The Situation and BubFrame enum
 * fields are plain values that neither method touches.
 */
using System.Xml.Serialization;
namespace DORDEREN;

public class KinematicStateData : IDataReference
{
    [XmlElement("LastUpdateTime")]
    public UniverseTimeReference LastUpdateTime = new UniverseTimeReference();
    /// <summary>
    /// The default, Maneuvering (0), means no surface contact and off rails under the bit layout
    /// decoded in SituationEx.
    /// </summary>
    [XmlElement("Situation")]
    public Situation Situation = Situation.Maneuvering;
    /// <summary>
    /// The XML element is named PhysFrame while the field is BubFrame, and the serializer matches
    /// saved data on the element name, not the field name.
    /// </summary>
    [XmlElement("PhysFrame")]
    public BubbleFrame BubFrame = BubbleFrame.Cci;
    [XmlElement("PositionPhys")]
    public Vector3Reference PositionPhys = new Vector3Reference();
    [XmlElement("VelocityPhys")]
    public Vector3Reference VelocityPhys = new Vector3Reference();
    [XmlElement("Body2Phys")]
    public Vector3Reference Body2Phys = new Vector3Reference();
    [XmlElement("BodyRates")]
    public Vector3Reference BodyRates = new Vector3Reference();
    [XmlElement("MotionlessTime")]
    public TimeSpanReference MotionlessTime = new TimeSpanReference();
    [XmlElement("Draft")]
    public DoubleReference Draft = new DoubleReference();

    public virtual bool IsValid() => LastUpdateTime.IsValid() && PositionPhys.IsValid() && VelocityPhys.IsValid() && Body2Phys.IsValid() && BodyRates.IsValid() && MotionlessTime.IsValid() && Draft.IsValid();

    public virtual void OnDataLoad(Mod mod)
    {
        LastUpdateTime.OnDataLoad(mod);
        PositionPhys.OnDataLoad(mod);
        VelocityPhys.OnDataLoad(mod);
        Body2Phys.OnDataLoad(mod);
        BodyRates.OnDataLoad(mod);
        MotionlessTime.OnDataLoad(mod);
        Draft.OnDataLoad(mod);
    }
}
