/*
 * Base for XML events that name a sound by its required SoundId.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public class SoundEvent
{
    [XmlAttribute("SoundId")]
    public required string SoundId;
}
