using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// A sound's fade in or out: the volume ramps over Time seconds.
/// </summary>
public class FadeData
{
    [XmlAttribute("Time")]
    public float Time = 1;
}
