namespace Ellatix.FmodApi.Studio;

/// <summary>
/// This selects whether the memory passed to a bank load is copied or used in place.
/// </summary>
public enum LoadMemoryMode : int
{
    LoadMemory,       /* mode argument is of type FMOD_STUDIO_LOAD_MEMORY - pass string on mode argument. */
    /// <summary>
    /// With LoadMemoryPoint, the memory passed in must stay valid and must not move while the bank
    /// is loaded.
    /// </summary>
    LoadMemoryPoint,  /* mode argument is of type FMOD_STUDIO_LOAD_MEMORY_POINT - pass pointer on mode argument. */
}
