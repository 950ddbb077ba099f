namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Type of callback.
/// </summary>
[Flags]
public enum EventCallbackType : uint
{
    /// <summary>
    /// Each type is a separate bit, so several can be registered in one mask. The nint parameter is
    /// interpreted according to the comment for each type.
    /// </summary>
    Created = 0x00000001,  /* Called when instance is created.                                    Parameters: null */
    Destroyed = 0x00000002,  /* Called when instance is destroyed.                                  Parameters: null */
    Starting = 0x00000004,  /* Called when instance starts processing events.                      Parameters: null */
    Started = 0x00000008,  /* Called when instance has started.                                   Parameters: null */
    Restarted = 0x00000010,  /* Called when instance restarts after virtualization.                 Parameters: null */
    Stopped = 0x00000020,  /* Called when instance has stopped.                                   Parameters: null */
    StartFailed = 0x00000040,  /* Called when an instance fails to start due to resource limitations. Parameters: null */
    /// <summary>
    /// CreateProgrammerSound and DestroyProgrammerSound share the same properties structure, and
    /// every sound created in one should be released in the other.
    /// </summary>
    CreateProgrammerSound = 0x00000080,  /* Called when instance needs a programmer supplied sound.             Parameters: FMOD_STUDIO_PROGRAMMER_SOUND_PROPERTIES* */
    DestroyProgrammerSound = 0x00000100,  /* Called when instance has finished with a programmer supplied sound. Parameters: FMOD_STUDIO_PROGRAMMER_SOUND_PROPERTIES* */
    PluginCreated = 0x00000200,  /* Called when instance has created plugins.                           Parameters: null */
    PluginDestroyed = 0x00000400,  /* Called when instance has destroyed plugins.                         Parameters: null */
    TimelineMarker = 0x00000800,  /* Called when timeline reaches a named marker.                        Parameters: FMOD_STUDIO_TIMELINE_MARKER_PROPERTIES* */
    TimelineBeat = 0x00001000,  /* Called when timeline reaches a beat.                                Parameters: FMOD_STUDIO_TIMELINE_BEAT_PROPERTIES* */
    /// <summary>
    /// For SoundPlayed and SoundStopped, the parameter is a raw sound pointer and not a wrapper.
    /// </summary>
    SoundPlayed = 0x00002000,  /* Called when a sound is played.                                      Parameters: FMOD_SOUND* */
    SoundStopped = 0x00004000,  /* Called when a sound is stopped.                                     Parameters: FMOD_SOUND* */
    RealToVirtual = 0x00008000,  /* Called when the instance becomes virtual.                           Parameters: null */
    VirtualToReal = 0x00010000,  /* Called when the instance becomes real.                              Parameters: null */
    /// <summary>
    /// For StartEventCommand, the parameter points to an instance handle.
    /// </summary>
    StartEventCommand = 0x00020000,  /* Called when an event started via a timeline's start event command is created. Parameters: FMOD_STUDIO_EVENT_INSTANCE* */
    NestedTimelineBeat = 0x00040000,  /* Called when nested timeline reaches a beat. Parameters: FMOD_STUDIO_TIMELINE_NESTED_BEAT_PROPERTIES* */
    /// <summary>
    /// All sets all 32 bits.
    /// </summary>
    All = 0xFFFFFFFF    /* Enable all callback types.     */
}
