namespace Ellatix.FmodApi;

/// <summary>
/// Thread priority values that can be used in 
/// _System::setThreadOptions_ or as the value for the _FMOD_CREATETHREADCALLBACK_.
/// </summary>
public enum ThreadPriority : int
{
    /// <summary>
    /// PlatformMin and PlatformMax bound raw platform priority values; the named levels sit below
    /// PlatformMin so that the two ranges never overlap.
    /// </summary>
    PlatformMin = -32768,    /* For Platforms that use the standard scale (lowest = 0, highest = 32768), such as Xbox etc. */
    PlatformMax = 32768,     /* For Platforms that use the standard scale (lowest = 0, highest = 32768), such as Xbox etc. */

    /// <summary>
    /// Default is -32769, and each level below it steps down by 1, for example Critical = -32769 -
    /// 6 = -32775.
    /// </summary>
    Default = PlatformMin - 1,    /* Scheduling Default (Default) */
    Low = Default - 1,     /* Low */
    Medium = Default - 2,     /* Medium */
    High = Default - 3,     /* High */
    VeryHigh = Default - 4,     /* Very High */
    Extreme = Default - 5,     /* Extreme */
    Critical = Default - 6,     /* Critical */

    /// <summary>
    /// Per-thread defaults alias the levels, so Mixer equals Extreme (-32774) and Feeder equals
    /// Critical (-32775).
    /// </summary>
    Mixer = Extreme,            /* Mixer thread priority (Default) */
    Feeder = Critical,           /* Stream decoding / read priority (Default) */
    Stream = VeryHigh,        /* Stream decoding / read priority (Default) */
    File = High,            /* File access priority (Default) */
    NonBlocking = High,            /* Async non-blocking priority (Default) */
    Record = High,            /* Record thread (Default) */
    Geometry = Low,             /* Geometry thread priority (Default) */
    Profiler = Medium,          /* Profiler thread priority (Default) */
    StudioUpdate = Medium,          /* Studio update thread priority (Default) */
    StudioLoadBank = Medium,          /* Studio bank load thread priority (Default) */
    StudioLoadSample = Medium,          /* Studio sample load priority (Default) */
    Convolution1 = VeryHigh,        /* Convolution thread 1 priority (Default) */
    Convolution2 = VeryHigh,        /* Convolution thread 2 priority (Default) */
}
