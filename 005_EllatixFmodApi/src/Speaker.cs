namespace Ellatix.FmodApi;

/// <summary>
/// Speaker types defined for use with the Studio::System::setListenerAttributes command or _System::set3DListenerAttributes_ and _Channel::set3DPanLevel_ commands.
/// </summary>
public enum Speaker : int
{
    /// <summary>
    /// None is -1, so FrontLeft begins at 0 and the speaker value can be used directly as a channel
    /// index.
    /// </summary>
    None = -1,     /* No speaker */
    FrontLeft,
    FrontRight,
    FrontCenter,
    LowFrequency,
    SurroundLeft,
    SurroundRight,
    BackLeft,
    BackRight,
    TopFrontLeft,
    TopFrontRight,
    TopBackLeft,
    TopBackRight,
    /// <summary>
    /// Max is 12, which is the number of real speakers, not a speaker.
    /// </summary>
    Max            /* Maximum number of speaker types supported. */
}
