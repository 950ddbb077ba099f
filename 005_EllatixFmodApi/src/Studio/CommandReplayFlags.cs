namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Flags controlling behavior of CommandReplay.
/// </summary>
[Flags]
public enum CommandReplayFlags : uint
{
    /// <summary>
    /// Normal is 0 and cannot be tested as a flag.
    /// </summary>
    Normal = 0x00000000,  /* Standard behavior. */

    /// <summary>
    /// Without this flag, releasing the replay also destroys the last instance and releases any
    /// pending banks.
    /// </summary>
    SkipCleanup = 0x00000001,  /* Do not automatically destroy the last playing event instance and release banks with outstanding loads before releasing the command replay.*/
    FastForward = 0x00000002,  /* Playback will immediately skip to the next key frame. */
    SkipBankLoad = 0x00000004,  /* Do not load banks before replaying associated commands. */
}
