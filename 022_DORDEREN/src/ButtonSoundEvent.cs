using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Something like:
/// "io.button.engine_sockets" from audrp
/// </summary>
public class ButtonSoundEvent : SoundEvent
{
    /// <summary>
    /// The button state that triggers the sound named by SoundId.
    /// </summary>
    [XmlAttribute("Action")]
    public ButtonState Action;
}
