/*
 * Holds serialized gimbal settings and turns them into a live gimbal with its controller.
 * OnDataLoad resolves the transform and any optional references, then registers the object if it
 * can be referenced. Apply overlays another definition's set values, and Create builds a Gimbal
 * and a GimbalController that point at each other.
 */
using System.Xml.Serialization;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN;

public class GimbalReference : SerializedId, IKeyed
{
    [XmlElement("MaxAngleY")]
    public RadianReference MaxAngleY;
    [XmlElement("MaxAngleZ")]
    public RadianReference MaxAngleZ;

    [XmlElement("ConstrainToCircle")]
    public BoolReference ConstrainToCircle;

    public TransformReference Transform = new();

    [XmlIgnore]
    public int LookupIndex { get; set; }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        Transform.OnDataLoad(mod);
        MaxAngleY?.OnDataLoad(mod);
        MaxAngleZ?.OnDataLoad(mod);
        ConstrainToCircle?.OnDataLoad(mod);
        if (IsReferenceable)
        {
            ModLibrary.Register(this);
        }
    }

    public GimbalController Create(Part parent)
    {
        // A null angle reference gives a max angle of 0, and a null ConstrainToCircle reference
        // gives true.
        var realGimbal = new Gimbal
        {
            Parent = parent,
            PositionAsmb = Transform.PositionValue,
            Gimbal2Asmb = Transform.RotationValue,
            AxisY = new GimbalAxis
            {
                MaxAngle = (float)(MaxAngleY?.GetRadians() ?? 0.0)
            },
            AxisZ = new GimbalAxis()
            {
                MaxAngle = (float)(MaxAngleZ?.GetRadians() ?? 0.0)
            },
            ConstrainToCircle = ConstrainToCircle ?? true
        };
        var r = new GimbalController
        {
            Parent = parent,
            Gimbal = realGimbal
        };
        // This back-link makes the gimbal and the controller reach each other, and both share the
        // same parent part.
        realGimbal.Controller = r;
        return r;
    }
    /// <summary>
    /// Only the non-null references of other replace these, while the transform is always merged
    /// through Transform.Apply.
    /// </summary>
    public void Apply(GimbalReference other)
    {
        Transform.Apply(other.Transform);
        if(other.MaxAngleY is not null)
            MaxAngleY = other.MaxAngleY;
        if(other.MaxAngleZ is not null)
            MaxAngleZ = other.MaxAngleZ;
        if(other.ConstrainToCircle is not null)
            ConstrainToCircle = other.ConstrainToCircle;
    }
}
