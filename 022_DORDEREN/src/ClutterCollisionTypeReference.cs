/*
 * Holds a clutter collision type read from the XML attribute Value, which defaults to None;
 * loading does nothing.
 */
using System;
using System.Xml.Serialization;

namespace DORDEREN;

public class ClutterCollisionTypeReference : IDataReference
{
    [XmlAttribute("Value")]
    public ClutterEcotypePhysicalData.CollisionType Type = ClutterEcotypePhysicalData.CollisionType.None;

    public ClutterCollisionTypeReference() {}

    public ClutterCollisionTypeReference(ClutterEcotypePhysicalData.CollisionType type)
    {
        Type = type;
    }
    
    public bool IsValid()
    {
        // A value cast from an integer that matches no named member fails this check.
        return Enum.IsDefined(typeof(ClutterEcotypePhysicalData.CollisionType), Type);
    }

    public void OnDataLoad(Mod mod)
    {
        // no-op
    }
}
