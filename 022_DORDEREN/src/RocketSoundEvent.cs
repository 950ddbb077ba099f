using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Something like:
/// "procedure.ignition" in audrp
/// </summary>
public class RocketSoundEvent : SoundEvent
{
    /// <summary>
    /// The rocket action that triggers the sound named by SoundId.
    /// </summary>
    [XmlAttribute("Action")]
    public RocketSoundAction Action;
}
