namespace Ellatix.FmodApi;

/// <summary>
/// Open state for when a sound is opened non blocking.
/// </summary>
public enum OpenState : int
{
    /// <summary>
    /// The members follow declaration order from zero, so inserting one would shift every value
    /// after it and no longer match the native enum.
    /// </summary>
    Ready = 0,            /* Opened and ready to play */
    Loading,            /* Initial load in progress */
    Error,              /* Failed to open - file not found, out of memory etc. See return value of Sound::getOpenState for what happened. */
    Connecting,         /* Connecting to remote host (internet sounds only) */
    Buffering,          /* Buffering data */
    Seeking,            /* Seeking to subsound and re-flushing stream buffer. */
    Playing,            /* Ready and playing, but not possible to release at this time without stalling the main thread. */
    SetPosition,        /* Seeking within a stream to a different position. */

    /// <summary>
    /// Max is a count of states, not a state the engine reports.
    /// </summary>
    Max                        /* Maximum number of open state types. */
}
