namespace Ellatix.FmodApi;

/// <summary>
/// Scheduling stack size values that can be used in 
/// _System::setThreadOptions_ or as the value for the _FMOD_CREATETHREADCALLBACK_.
/// </summary>
public enum ThreadStackSize : uint
{
    /// <summary>
    /// Default is 0 and lets the operating system choose the size.
    /// </summary>
    Default,                /* Thread default stack size based on the OS. (Default) */

    /// <summary>
    /// Sizes are given in bytes. For example, Mixer is 80 * 1024 = 81920.
    /// </summary>
    Mixer = 80 * 1024,                /* Mixer thread stack size (Default) */
    Feeder = 16 * 1024,                /* Stream decoding / read stack size (Default) */
    Stream = 96 * 1024,                /* Stream decoding / read stack size (Default) */
    File = 64 * 1024,                /* File access stack size (Default) */
    NonBlocking = 112 * 1024,                /* Async non-blocking stack size (Default) */
    Record = 16 * 1024,                /* Record thread (Default) */
    Geometry = 48 * 1024,                /* Geometry thread stack size (Default) */
    /// <summary>
    /// Profiler has the largest default size, at 128 * 1024 = 131072 bytes.
    /// </summary>
    Profiler = 128 * 1024,                /* Profiler thread stack size (Default) */
    StudioUpdate = 96 * 1024,                /* Studio update thread stack size (Default) */
    StudioLoadBank = 96 * 1024,                /* Studio bank load thread stack size (Default) */
    StudioLoadSample = 96 * 1024,                /* Studio sample load stack size (Default) */
    Convolution1 = 16 * 1024,                /* Convolution thread 1 stack size (Default) */
    Convolution2 = 16 * 1024,                /* Convolution thread 2 stack size (Default) */
}
