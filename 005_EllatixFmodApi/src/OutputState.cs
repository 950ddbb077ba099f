using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Structure that is passed into (almost) every output plugin callback.
///
/// The user may choose to store the plugindata pointer from FmodOutputInitCallback and retrieve it on future callbacks via this structure.
/// The user must implement adequate memory management by freeing any memory allocated in FmodOutputCloseCallback.
///
/// Some functions require mix or feeder thread to be called, as described within this interface.
///
/// Callbacks that can only be executed from the mix or feeder thread therefore operate without the need for synchronization.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 56)]
public unsafe struct OutputState
{
    /// <summary>
    /// Seven pointer-sized fields at 8-byte steps give the declared Size of 56.
    /// </summary>
    [FieldOffset(0)]
    public nint PluginData;              /* This pointer may be set by the user in FmodOutputInitCallback_t. */
    /// <summary>
    /// For MixDirect this pointer is null, so check it before invoking.
    /// </summary>
    [FieldOffset(8)]
    public OutputReadFromMixerFuncPtr ReadFromMixer;          /* When FMOD_OUTPUT_METHOD_MIX_DIRECT is specified, this callback will be NULL. It is user's responsibility to call this function with his mix buffers. For FMOD_OUTPUT_METHOD_MIX_BUFFERED the implementation must supply the FmodOutputReadFromMixerFunc callback. if callback is not supplied, it is expected that the user calls FmodOutputCopyPortFunc. */
    [FieldOffset(16)]
    public OutputAllocFuncPtr Alloc;               /* Memory allocation function. */
    [FieldOffset(24)]
    public OutputFreeFuncPtr Free;                /* Memory free function. */
    /// <summary>
    /// The native side declares this logger as variadic, but this delegate passes only a
    /// preformatted message string.
    /// </summary>
    [FieldOffset(32)]
    public OutputLogFuncPtr Log;                 /* Debug logging. Use the FMOD_LOG(level, ...) macro to use this function. */
    [FieldOffset(40)]
    public OutputCopyPortFuncPtr CopyPort;             /* Copy data for special output ports. */
    [FieldOffset(48)]
    public OutputRequestResetFuncPtr RequestReset;          /* Informs FMOD to tell the user to reset the output. */
}
