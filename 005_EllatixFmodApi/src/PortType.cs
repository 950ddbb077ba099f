namespace Ellatix.FmodApi;

/// <summary>
/// The values are positional from 0 and must track the native port type list.
/// </summary>
public enum PortType : int         /* If a platform's output.h exists, it's FMOD_PORT_INDEX values would be listed instead (e.g. FMOD_PORTINDEX_VR_HEAD, FMOD_PORTINDEX_VR_LEFT_HAND, etc.). */
{
    Music,                 /* Music through headphones/TV but not VR head speaker which is controller only. */
    CopyrightMusic,        /* Music through speakers but causes copyright detector to mute. */
    Voice,                 /* Use this for chat so that it is seperated from game/music audio for mixing/ygienics. No copyright detector for this type. */
    Controller,            /* Audio through the controller speaker (if it has one), or attached headphones. */
    Personal,              /* Personal audio device, like a DAC headset or hifi */
    Vibration,             /* Controller rumble audio, used for audio haptics */
    Aux,                   /* Auxiliary audio that can be processed for 3D Audio or be used for CPU effects */
    /// <summary>
    /// Passthrough ports carry fixed 1024-byte frame-packed audio in the surround channels.
    /// </summary>
    Passthrough,           /* For HDMI audio receivers (Dolby/DTS) - fixed size (1024 bytes) audio framepacked into the surround sound channels*/
    VrVibration,           /* VR controller vibration used for audio haptics*/

    /// <summary>
    /// Max is a count and not a usable port type.
    /// </summary>
    Max    /* Number of port types supported. */
}
