namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Flags that control command capture behavior.
///
/// _Info_:
/// By default command capture will attempt to follow the normal behavior of the Studio API. With this in mind it will attempt to not to load already-loaded banks and to restore previous playback states where possible to prevent glitching in the captured sample.
///
/// Use _FMOD\_STUDIO\_COMMANDCAPTURE\_SKIP\_INITIAL\_STATE_ to disable this behavior and always capture a complete set of initial state commands.
/// </summary>
[Flags]
public enum CommandCaptureFlags : uint
{
    /// <summary>
    /// Normal is 0 and can only be compared directly, not tested as a flag.
    /// </summary>
    Normal = 0x00000000,  /* Standard behavior. */
    FileFlush = 0x00000001,  /* Wait for file writes to complete instead of streaming to memory. */

    /// <summary>
    /// Setting this bit forces a complete set of initial state commands to be captured.
    /// </summary>
    SkipInitialState = 0x00000002,  /* Always capture initial state commands, even if they are unnecessary. */
}
