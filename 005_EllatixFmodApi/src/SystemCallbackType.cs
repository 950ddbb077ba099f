namespace Ellatix.FmodApi;

/// <summary>
/// Callback types that are allowed to be used with System::setCallback.
/// </summary>
[Flags]
public enum SystemCallbackType : uint
{
    /// <summary>
    /// The member comments name the payload carried in commandData1 and commandData2 for each type;
    /// the delegate has only those two, so any "commanddata3" in a comment is not delivered through
    /// it.
    /// </summary>
    DeviceListChanged = 0x00000001,      /* SystemCallback  commanddata1,  commanddata2 n/a, called from system thread, notification of output device list update. */
    /// <summary>
    /// DeviceLost fires on the mixer thread, so handlers must not block.
    /// </summary>
    DeviceLost = 0x00000002,      /* SystemCallback  commanddata1,  commanddata2 n/a, called from mixer thread unless THREAD_AND_FMOD_MIXER flag is used, called from main thread if driver list update called and device invalid. */
    /// <summary>
    /// Here commandData1 points to a file name and commandData2 holds a line number.
    /// </summary>
    MemoryAllocationFailed = 0x00000004,      /* SystemCallback  commanddata1.file (const char *),  commanddata2.line (int) memory: commanddata3.size (const size_t), called on main thread when a memory allocation fails. */
    ThreadCreated = 0x00000008,      /* SystemCallback  commanddata1.tag (thread id),  commanddata2.type (thread type), called on newly created thread. */
    BadDspConnection = 0x00000010,      /* SystemCallback  commanddata1.source  (FMOD_DSP *),  commanddata2.target (FMOD_DSP *), called from system thread when a bad dsp connection is made.*/
    /// <summary>
    /// PreMix and PostMix run on the mixer thread for every mix, so their handlers sit on the audio
    /// critical path.
    /// </summary>
    PreMix = 0x00000020,      /* SystemCallback  unused, called on mixer thread before a mix, useful for last minute buffer fills from the user. */
    PostMix = 0x00000040,      /* SystemCallback  unused, called on mixer thread after a mix. */
    /// <summary>
    /// Error can arrive on any thread, so handlers must be thread-safe.
    /// </summary>
    Error = 0x00000080,      /* SystemCallback  commanddata1.result (FMOD_RESULT),  commanddata2.functionname   (const char *), commanddata3.functionparams (const char *), called from any thread for any error. */
    ThreadDestroyed = 0x00000100,      /* SystemCallback  commanddata1.tag (thread id),  commanddata2.type (thread type), called at the end of the thread from the thread itself. */
    PreUpdate = 0x00000200,      /* SystemCallback  unused, called on main thread when Update is executed. */
    PostUpdate = 0x00000400,      /* SystemCallback  unused, called on main thread after the update has finished. */
    RecordListChanged = 0x00000800,      /* SystemCallback  commanddata1,  commanddata2 n/a, called from system thread, notification of record list update. */
    BufferedNoMix = 0x00001000,      /* SystemCallback  unused, called on mixer thread when the buffered output mixer detects a buffer underrun where no mixing occurred. */
    /// <summary>
    /// DeviceReinitialize fires only after recovery from DeviceLost has failed.
    /// </summary>
    DeviceReinitialize = 0x00002000,      /* SystemCallback  commanddata1,  commanddata2 n/a, called from main thread when a FMOD_SYSTEM_CALLBACK_DEVICELOST fails to be recovered. Use this to reinitialize your entire output/system. */
    OutputUnderrun = 0x00004000,      /* SystemCallback  unused, called from output thread. Called after the driver callback underruns (provides remaining samples unfilled by PCM read callback). */
    RecordPositionChanged = 0x00008000,      /* SystemCallback  commanddata1.recordDriver  (int), commanddata2.recordPosition (unsigned int). */
    /// <summary>
    /// All sets all 32 bits, including bits not yet assigned to any type.
    /// </summary>
    All = 0xFFFFFFFF       /* Register for every existing system callback. */
}
