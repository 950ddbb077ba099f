namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Playback state.
/// </summary>
public enum PlaybackState : int
{
    /// <summary>
    /// Playing is 0, so a zeroed value reads as playing.
    /// </summary>
    Playing,     /* Playing. */
    Sustaining,  /* Playing but sustaining due to a sustain point. */
    Stopped,     /* Not playing. */
    Starting,    /* Preparing to start. */
    /// <summary>
    /// Starting and Stopping are transitional states that sit between the Stopped state and the
    /// playing states.
    /// </summary>
    Stopping,    /* Preparing to stop. */
}
