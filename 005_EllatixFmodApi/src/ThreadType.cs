namespace Ellatix.FmodApi;

/// <summary>
/// Thread identifiers for use with _System::setThreadOptions_.
/// </summary>
public enum ThreadType : int
{
    /// <summary>
    /// Values are positional from 0, and each one selects the thread configured through the
    /// affinity, priority and stack size enums.
    /// </summary>
    Mixer,    /* Mixer thread */
    Feeder,   /* Stream decoding / read / async */
    Stream,   /* Stream decoding / read - deprecated */
    File,     /* File access */
    NonBlocking,      /* Async non-blocking thread */
    Record,   /* Record thread */
    Geometry, /* Geometry processing thread */
    Profiler, /* Profiler data streaming thread */
    StudioUpdate,     /* Studio update thread */
    StudioLoadBank,   /* Studio bank load thread */
    StudioLoadSample, /* Studio sample load thread */
    Convolution1,     /* Convolution thread 1 */
    Convolution2,     /* Convolution thread 2 */
    /// <summary>
    /// Max is a count and not a thread.
    /// </summary>
    Max     /* Maximum number of thread types supported. */
}
