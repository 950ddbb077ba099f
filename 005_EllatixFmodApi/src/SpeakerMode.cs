namespace Ellatix.FmodApi;

/// <summary>
/// For use with System::setSoftwareFormat and System::getSoftwareFormat, these speaker modes describe the channel configuration of the speakers.
/// </summary>
public enum SpeakerMode : int
{
    /// <summary>
    /// Default and Raw do not fix a channel count; the rest map to a fixed layout.
    /// </summary>
    Default,       /* Default speaker mode based on operating system/output mode.  Windows = control panel setting, Xbox = default for Xbox. */
    /// <summary>
    /// With Raw, channels are passed through in input order with no panning.
    /// </summary>
    Raw,           /* There is no specific speakermode.  Sound channels are mapped in order of input to output.  See remarks for more information. */
    Mono,          /* The speakers are monaural. */
    Stereo,        /* The speakers are stereo (default value). */
    Quad,          /* 4 speaker setup.  This includes front, back, left and right. */
    Surround,      /* 5 speaker setup.  This includes front, center, left, right and back. */
    /// <summary>
    /// A leading underscore is needed because an identifier cannot start with a digit. Channel
    /// counts run 1, 2, 4, 5, 6 and 8 from Mono to _7point1.
    /// </summary>
    _5point1,      /* 5.1 speaker setup.  This includes front, center, left, right,surround left, surround right and an LFE speaker. */
    _7point1,      /* 7.1 speaker setup.  This includes front, center, left, right, surround left, surround right, back left, back right and an LFE speaker.*/
    /// <summary>
    /// This layout is 7.1 plus four height channels, which makes 12 and matches Speaker.Max.
    /// </summary>
    _7point1point4,/* Mainly for PS5 immersive audio / DTS:X / Dolby Atmos. */
    /// <summary>
    /// Max is a count and not a mode.
    /// </summary>
    Max        /* Maximum number of speaker modes supported. */
}
