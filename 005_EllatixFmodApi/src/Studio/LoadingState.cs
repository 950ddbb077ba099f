namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Asynchronous resource loading state.
/// </summary>
public enum LoadingState : int
{
    /// <summary>
    /// Values are positional, with Unloading at 0.
    /// </summary>
    Unloading,    /* Currently unloading. */
    Unloaded,     /* Not loaded. */
    Loading,      /* Loading in progress. */
    Loaded,       /* Loaded and ready. */
    /// <summary>
    /// Error is the final state of a load that failed.
    /// </summary>
    Error         /* Failed to load due to an error. */
}
