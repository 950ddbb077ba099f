/*
 * Converts managed callback delegates into raw native function addresses, with one small struct
 * per delegate type, so that each callback slot has its own type in signatures and structures
 * instead of being a bare integer. Each wrapper holds only the address returned by
 * Marshal.GetFunctionPointerForDelegate, or 0 when given null. An implicit conversion lets a
 * delegate be passed wherever its wrapper is expected. Because only the address is stored, the
 * delegate object must stay reachable elsewhere for as long as native code may call through it.
 * FileAsyncDoneFuncPtr also works in the other direction: it turns its stored address back into a
 * delegate and calls it.
 */
using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Wraps a DebugCallback as a pointer-sized value. Its sole field is an nint, so the struct has the
/// same size as a native pointer. A default instance carries 0, just as one built from a null
/// delegate does.
/// </summary>
public struct DebugCallbackPtr
{
    /// <summary>
    /// Native entry point for the delegate, or 0. It is assigned only by the constructor, so a
    /// wrapper value never changes after it is created; copies carry the same address.
    /// </summary>
    private nint _ptr;
    /// <summary>
    /// The null check stores a missing callback as address 0 instead of letting
    /// GetFunctionPointerForDelegate throw on null. The address stays valid only while the delegate
    /// is not collected, and this struct keeps no reference to the delegate.
    /// </summary>
    public DebugCallbackPtr(DebugCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    /// <summary>
    /// Lets a method group or lambda typed as DebugCallback be passed directly where a
    /// DebugCallbackPtr is expected. Each conversion calls GetFunctionPointerForDelegate again, so
    /// converting the same delegate twice runs the lookup twice.
    /// </summary>
    public static implicit operator DebugCallbackPtr(DebugCallback @delegate) => new DebugCallbackPtr(@delegate);
}

/// <summary>
/// Follows the same pattern as the debug wrapper, for SystemCallback. A lambda converted inline,
/// straight into a call argument, leaves no managed reference behind, so the delegate should be
/// stored in a field first and kept there while the address is in use.
/// </summary>
public struct SystemCallbackPtr
{
    private nint _ptr;
    /// <summary>
    /// Passing null here yields a wrapper whose address is 0, which is equal to
    /// default(SystemCallbackPtr).
    /// </summary>
    public SystemCallbackPtr(SystemCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator SystemCallbackPtr(SystemCallback @delegate) => new SystemCallbackPtr(@delegate);
}

/// <summary>
/// Typed wrapper for ChannelControlCallback. Having one struct per delegate type means the compiler
/// rejects passing, for example, a DspCallback where a channel control address is expected, even
/// though both end up as an nint.
/// </summary>
public struct ChannelControlCallbackPtr
{
    private nint _ptr;
    /// <summary>
    /// The conversion happens once, at construction. Replacing or reassigning the delegate variable
    /// afterwards does not update an address already stored in an existing wrapper.
    /// </summary>
    public ChannelControlCallbackPtr(ChannelControlCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator ChannelControlCallbackPtr(ChannelControlCallback @delegate) => new ChannelControlCallbackPtr(@delegate);
}

/// <summary>
/// General DSP callback wrapper, with the same null-to-zero rule and implicit conversion as the
/// wrappers above.
/// </summary>
public struct DspCallbackPtr
{
    private nint _ptr;
    public DspCallbackPtr(DspCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspCallbackPtr(DspCallback @delegate) => new DspCallbackPtr(@delegate);
}

/// <summary>
/// Sound callback wrappers start here. Each accepts null, so leaving a callback unset yields
/// address 0 rather than an exception.
/// </summary>
public struct SoundNonBlockCallbackPtr
{
    private nint _ptr;
    public SoundNonBlockCallbackPtr(SoundNonBlockCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator SoundNonBlockCallbackPtr(SoundNonBlockCallback @delegate) => new SoundNonBlockCallbackPtr(@delegate);
}

/// <summary>
/// Wrapper for the PCM read callback. Its address must remain callable for as long as native code
/// may use it, which depends on the caller keeping the SoundPcmReadCallback instance alive.
/// </summary>
public struct SoundPcmReadCallbackPtr
{
    private nint _ptr;
    public SoundPcmReadCallbackPtr(SoundPcmReadCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator SoundPcmReadCallbackPtr(SoundPcmReadCallback @delegate) => new SoundPcmReadCallbackPtr(@delegate);
}

/// <summary>
/// Wrapper for the PCM set-position callback, with the same rules as the PCM read wrapper.
/// </summary>
public struct SoundPcmSetPosCallbackPtr
{
    private nint _ptr;
    public SoundPcmSetPosCallbackPtr(SoundPcmSetPosCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator SoundPcmSetPosCallbackPtr(SoundPcmSetPosCallback @delegate) => new SoundPcmSetPosCallbackPtr(@delegate);
}

/// <summary>
/// The file open, close, read and seek wrappers below use the identical conversion. None of them
/// stores the delegate, only its address, so the wrapper alone does not keep the callback alive.
/// </summary>
public struct FileOpenCallbackPtr
{
    private nint _ptr;
    public FileOpenCallbackPtr(FileOpenCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator FileOpenCallbackPtr(FileOpenCallback @delegate) => new FileOpenCallbackPtr(@delegate);
}

public struct FileCloseCallbackPtr
{
    private nint _ptr;
    public FileCloseCallbackPtr(FileCloseCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator FileCloseCallbackPtr(FileCloseCallback @delegate) => new FileCloseCallbackPtr(@delegate);
}

/// <summary>
/// A wrapper built from a delegate and one built from null differ only in the stored address:
/// non-zero versus 0.
/// </summary>
public struct FileReadCallbackPtr
{
    private nint _ptr;
    public FileReadCallbackPtr(FileReadCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator FileReadCallbackPtr(FileReadCallback @delegate) => new FileReadCallbackPtr(@delegate);
}

public struct FileSeekCallbackPtr
{
    private nint _ptr;
    public FileSeekCallbackPtr(FileSeekCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator FileSeekCallbackPtr(FileSeekCallback @delegate) => new FileSeekCallbackPtr(@delegate);
}

/// <summary>
/// Wrappers for the asynchronous read and cancel callbacks follow. Like every other wrapper here
/// except FileAsyncDoneFuncPtr, they only convert and never call through their address.
/// </summary>
public struct FileAsyncReadCallbackPtr
{
    private nint _ptr;
    public FileAsyncReadCallbackPtr(FileAsyncReadCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator FileAsyncReadCallbackPtr(FileAsyncReadCallback @delegate) => new FileAsyncReadCallbackPtr(@delegate);
}

public struct FileAsyncCancelCallbackPtr
{
    private nint _ptr;
    public FileAsyncCancelCallbackPtr(FileAsyncCancelCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator FileAsyncCancelCallbackPtr(FileAsyncCancelCallback @delegate) => new FileAsyncCancelCallbackPtr(@delegate);
}

/// <summary>
/// Unlike the other wrappers, this one can also call through its stored address from managed code,
/// via Invoke.
/// </summary>
public struct FileAsyncDoneFuncPtr
{
    /// <summary>
    /// Holds the address that Invoke reads back. Invoke treats 0 as meaning no function is present.
    /// </summary>
    private nint _ptr;
    /// <summary>
    /// Stores only the address. Invoke later rebuilds a delegate from that address rather than
    /// reusing the delegate passed in here.
    /// </summary>
    public FileAsyncDoneFuncPtr(FileAsyncDoneFunc @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator FileAsyncDoneFuncPtr(FileAsyncDoneFunc @delegate) => new FileAsyncDoneFuncPtr(@delegate);
    /// <summary>
    /// Marked unsafe because AsyncReadInfo is passed as a raw pointer. The pointer is handed on
    /// unchanged, so it must point to a valid AsyncReadInfo for the length of the call.
    /// </summary>
    public unsafe void Invoke(AsyncReadInfo* info, Result result)
    {
        // A zero address means no function was supplied, for example default(FileAsyncDoneFuncPtr)
        // or one built from null. In that case the call is skipped silently and the result value
        // is dropped, instead of calling through address 0.
        if (_ptr == 0) return;
        // Rebuilds a FileAsyncDoneFunc from the raw address on every call. The address must point
        // to a function with exactly this signature, since the marshaller has no way to check the
        // target's parameters.
        var del = Marshal.GetDelegateForFunctionPointer<FileAsyncDoneFunc>(_ptr);
        // Passes info and result through as given. Nothing is returned, so any effect comes only
        // from what the target function does with them.
        del.Invoke(info, result);
    }
}

/// <summary>
/// Memory allocation, reallocation and free wrappers follow. A delegate converted here must stay
/// alive for as long as the stored address may be called, not just during the call that passes the
/// wrapper on.
/// </summary>
public struct MemoryAllocCallbackPtr
{
    private nint _ptr;
    public MemoryAllocCallbackPtr(MemoryAllocCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator MemoryAllocCallbackPtr(MemoryAllocCallback @delegate) => new MemoryAllocCallbackPtr(@delegate);
}

public struct MemoryReallocCallbackPtr
{
    private nint _ptr;
    public MemoryReallocCallbackPtr(MemoryReallocCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator MemoryReallocCallbackPtr(MemoryReallocCallback @delegate) => new MemoryReallocCallbackPtr(@delegate);
}

/// <summary>
/// A null MemoryFreeCallback produces address 0, as it does for every wrapper in this group.
/// </summary>
public struct MemoryFreeCallbackPtr
{
    private nint _ptr;
    public MemoryFreeCallbackPtr(MemoryFreeCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator MemoryFreeCallbackPtr(MemoryFreeCallback @delegate) => new MemoryFreeCallbackPtr(@delegate);
}

/// <summary>
/// Wrapper for the 3D rolloff callback, with the same single-field layout and null-to-zero rule.
/// </summary>
public struct Rolloff3dCallbackPtr
{
    private nint _ptr;
    public Rolloff3dCallbackPtr(Rolloff3dCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator Rolloff3dCallbackPtr(Rolloff3dCallback @delegate) => new Rolloff3dCallbackPtr(@delegate);
}

/// <summary>
/// Codec callback wrappers run from here through CodecGetWaveFormatCallbackPtr. Structs cannot
/// inherit, so they share no base type, and any change to the conversion rule has to be repeated in
/// every copy.
/// </summary>
public struct CodecOpenCallbackPtr
{
    private nint _ptr;
    public CodecOpenCallbackPtr(CodecOpenCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator CodecOpenCallbackPtr(CodecOpenCallback @delegate) => new CodecOpenCallbackPtr(@delegate);
}

public struct CodecCloseCallbackPtr
{
    private nint _ptr;
    public CodecCloseCallbackPtr(CodecCloseCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator CodecCloseCallbackPtr(CodecCloseCallback @delegate) => new CodecCloseCallbackPtr(@delegate);
}

public struct CodecReadCallbackPtr
{
    private nint _ptr;
    public CodecReadCallbackPtr(CodecReadCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator CodecReadCallbackPtr(CodecReadCallback @delegate) => new CodecReadCallbackPtr(@delegate);
}

public struct CodecGetLengthCallbackPtr
{
    private nint _ptr;
    public CodecGetLengthCallbackPtr(CodecGetLengthCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator CodecGetLengthCallbackPtr(CodecGetLengthCallback @delegate) => new CodecGetLengthCallbackPtr(@delegate);
}

/// <summary>
/// The set-position and get-position codec wrappers are separate types, so swapping their delegates
/// is caught at compile time.
/// </summary>
public struct CodecSetPositionCallbackPtr
{
    private nint _ptr;
    public CodecSetPositionCallbackPtr(CodecSetPositionCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator CodecSetPositionCallbackPtr(CodecSetPositionCallback @delegate) => new CodecSetPositionCallbackPtr(@delegate);
}

public struct CodecGetPositionCallbackPtr
{
    private nint _ptr;
    public CodecGetPositionCallbackPtr(CodecGetPositionCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator CodecGetPositionCallbackPtr(CodecGetPositionCallback @delegate) => new CodecGetPositionCallbackPtr(@delegate);
}

public struct CodecSoundCreateCallbackPtr
{
    private nint _ptr;
    public CodecSoundCreateCallbackPtr(CodecSoundCreateCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator CodecSoundCreateCallbackPtr(CodecSoundCreateCallback @delegate) => new CodecSoundCreateCallbackPtr(@delegate);
}

public struct CodecGetWaveFormatCallbackPtr
{
    private nint _ptr;
    public CodecGetWaveFormatCallbackPtr(CodecGetWaveFormatCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator CodecGetWaveFormatCallbackPtr(CodecGetWaveFormatCallback @delegate) => new CodecGetWaveFormatCallbackPtr(@delegate);
}

/// <summary>
/// The codec helper wrappers for metadata, alloc, free, log, and file read, seek, tell and size
/// repeat the same constructor and conversion. Any of them built from null carries 0.
/// </summary>
public struct CodecMetadataFuncPtr
{
    private nint _ptr;
    public CodecMetadataFuncPtr(CodecMetadataFunc @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator CodecMetadataFuncPtr(CodecMetadataFunc @delegate) => new CodecMetadataFuncPtr(@delegate);
}

public struct CodecAllocFuncPtr
{
    private nint _ptr;
    public CodecAllocFuncPtr(CodecAllocFunc @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator CodecAllocFuncPtr(CodecAllocFunc @delegate) => new CodecAllocFuncPtr(@delegate);
}

public struct CodecFreeFuncPtr
{
    private nint _ptr;
    public CodecFreeFuncPtr(CodecFreeFunc @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator CodecFreeFuncPtr(CodecFreeFunc @delegate) => new CodecFreeFuncPtr(@delegate);
}

public struct CodecLogFuncPtr
{
    private nint _ptr;
    public CodecLogFuncPtr(CodecLogFunc @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator CodecLogFuncPtr(CodecLogFunc @delegate) => new CodecLogFuncPtr(@delegate);
}

/// <summary>
/// The codec file read, seek, tell and size wrappers each accept only their own delegate type,
/// although all four store just an nint.
/// </summary>
public struct CodecFileReadFuncPtr
{
    private nint _ptr;
    public CodecFileReadFuncPtr(CodecFileReadFunc @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator CodecFileReadFuncPtr(CodecFileReadFunc @delegate) => new CodecFileReadFuncPtr(@delegate);
}

public struct CodecFileSeekFuncPtr
{
    private nint _ptr;
    public CodecFileSeekFuncPtr(CodecFileSeekFunc @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator CodecFileSeekFuncPtr(CodecFileSeekFunc @delegate) => new CodecFileSeekFuncPtr(@delegate);
}

public struct CodecFileTellFuncPtr
{
    private nint _ptr;
    public CodecFileTellFuncPtr(CodecFileTellFunc @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator CodecFileTellFuncPtr(CodecFileTellFunc @delegate) => new CodecFileTellFuncPtr(@delegate);
}

public struct CodecFileSizeFuncPtr
{
    private nint _ptr;
    public CodecFileSizeFuncPtr(CodecFileSizeFunc @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator CodecFileSizeFuncPtr(CodecFileSizeFunc @delegate) => new CodecFileSizeFuncPtr(@delegate);
}

/// <summary>
/// DSP wrappers begin here. Because _ptr is private, its value can leave the struct only when the
/// struct is copied or marshaled as a whole. That works because the layout is a single
/// pointer-sized field.
/// </summary>
public struct DspCreateCallbackPtr
{
    private nint _ptr;
    public DspCreateCallbackPtr(DspCreateCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspCreateCallbackPtr(DspCreateCallback @delegate) => new DspCreateCallbackPtr(@delegate);
}

public struct DspReleaseCallbackPtr
{
    private nint _ptr;
    public DspReleaseCallbackPtr(DspReleaseCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspReleaseCallbackPtr(DspReleaseCallback @delegate) => new DspReleaseCallbackPtr(@delegate);
}

public struct DspResetCallbackPtr
{
    private nint _ptr;
    public DspResetCallbackPtr(DspResetCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspResetCallbackPtr(DspResetCallback @delegate) => new DspResetCallbackPtr(@delegate);
}

/// <summary>
/// Wrappers for the DSP read and process callbacks. Their delegates have to stay reachable for as
/// long as the stored addresses may be called.
/// </summary>
public struct DspReadCallbackPtr
{
    private nint _ptr;
    public DspReadCallbackPtr(DspReadCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspReadCallbackPtr(DspReadCallback @delegate) => new DspReadCallbackPtr(@delegate);
}

public struct DspProcessCallbackPtr
{
    private nint _ptr;
    public DspProcessCallbackPtr(DspProcessCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspProcessCallbackPtr(DspProcessCallback @delegate) => new DspProcessCallbackPtr(@delegate);
}

public struct DspSetPositionCallbackPtr
{
    private nint _ptr;
    public DspSetPositionCallbackPtr(DspSetPositionCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspSetPositionCallbackPtr(DspSetPositionCallback @delegate) => new DspSetPositionCallbackPtr(@delegate);
}

public struct DspShouldIProcessCallbackPtr
{
    private nint _ptr;
    public DspShouldIProcessCallbackPtr(DspShouldIProcessCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspShouldIProcessCallbackPtr(DspShouldIProcessCallback @delegate) => new DspShouldIProcessCallbackPtr(@delegate);
}

/// <summary>
/// The setter and getter wrappers for float, int, bool and data parameters are separate types, so
/// each slot accepts only the delegate with its matching signature.
/// </summary>
public struct DspSetParamFloatCallbackPtr
{
    private nint _ptr;
    public DspSetParamFloatCallbackPtr(DspSetParamFloatCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspSetParamFloatCallbackPtr(DspSetParamFloatCallback @delegate) => new DspSetParamFloatCallbackPtr(@delegate);
}

public struct DspSetParamIntCallbackPtr
{
    private nint _ptr;
    public DspSetParamIntCallbackPtr(DspSetParamIntCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspSetParamIntCallbackPtr(DspSetParamIntCallback @delegate) => new DspSetParamIntCallbackPtr(@delegate);
}

public struct DspSetParamBoolCallbackPtr
{
    private nint _ptr;
    public DspSetParamBoolCallbackPtr(DspSetParamBoolCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspSetParamBoolCallbackPtr(DspSetParamBoolCallback @delegate) => new DspSetParamBoolCallbackPtr(@delegate);
}

public struct DspSetParamDataCallbackPtr
{
    private nint _ptr;
    public DspSetParamDataCallbackPtr(DspSetParamDataCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspSetParamDataCallbackPtr(DspSetParamDataCallback @delegate) => new DspSetParamDataCallbackPtr(@delegate);
}

/// <summary>
/// The getter wrappers mirror the setters above with the same conversion. A getter converted from
/// null still produces a valid wrapper whose address is 0.
/// </summary>
public struct DspGetParamFloatCallbackPtr
{
    private nint _ptr;
    public DspGetParamFloatCallbackPtr(DspGetParamFloatCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspGetParamFloatCallbackPtr(DspGetParamFloatCallback @delegate) => new DspGetParamFloatCallbackPtr(@delegate);
}

public struct DspGetParamIntCallbackPtr
{
    private nint _ptr;
    public DspGetParamIntCallbackPtr(DspGetParamIntCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspGetParamIntCallbackPtr(DspGetParamIntCallback @delegate) => new DspGetParamIntCallbackPtr(@delegate);
}

public struct DspGetParamBoolCallbackPtr
{
    private nint _ptr;
    public DspGetParamBoolCallbackPtr(DspGetParamBoolCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspGetParamBoolCallbackPtr(DspGetParamBoolCallback @delegate) => new DspGetParamBoolCallbackPtr(@delegate);
}

public struct DspGetParamDataCallbackPtr
{
    private nint _ptr;
    public DspGetParamDataCallbackPtr(DspGetParamDataCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspGetParamDataCallbackPtr(DspGetParamDataCallback @delegate) => new DspGetParamDataCallbackPtr(@delegate);
}

/// <summary>
/// Wrappers for the system register, deregister and mix callbacks, with the same null-to-zero rule.
/// </summary>
public struct DspSystemRegisterCallbackPtr
{
    private nint _ptr;
    public DspSystemRegisterCallbackPtr(DspSystemRegisterCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspSystemRegisterCallbackPtr(DspSystemRegisterCallback @delegate) => new DspSystemRegisterCallbackPtr(@delegate);
}

public struct DspSystemDeregisterCallbackPtr
{
    private nint _ptr;
    public DspSystemDeregisterCallbackPtr(DspSystemDeregisterCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspSystemDeregisterCallbackPtr(DspSystemDeregisterCallback @delegate) => new DspSystemDeregisterCallbackPtr(@delegate);
}

public struct DspSystemMixCallbackPtr
{
    private nint _ptr;
    public DspSystemMixCallbackPtr(DspSystemMixCallback @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspSystemMixCallbackPtr(DspSystemMixCallback @delegate) => new DspSystemMixCallbackPtr(@delegate);
}

/// <summary>
/// The DSP helper function wrappers from here to the end cover alloc, realloc, free, log, sample
/// rate, block size, speaker mode, clock and listener attributes. All use the same null-to-zero
/// conversion.
/// </summary>
public struct DspAllocFuncPtr
{
    private nint _ptr;
    public DspAllocFuncPtr(DspAllocFunc @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspAllocFuncPtr(DspAllocFunc @delegate) => new DspAllocFuncPtr(@delegate);
}

public struct DspReallocFuncPtr
{
    private nint _ptr;
    public DspReallocFuncPtr(DspReallocFunc @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspReallocFuncPtr(DspReallocFunc @delegate) => new DspReallocFuncPtr(@delegate);
}

public struct DspFreeFuncPtr
{
    private nint _ptr;
    public DspFreeFuncPtr(DspFreeFunc @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspFreeFuncPtr(DspFreeFunc @delegate) => new DspFreeFuncPtr(@delegate);
}

public struct DspLogFuncPtr
{
    private nint _ptr;
    public DspLogFuncPtr(DspLogFunc @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspLogFuncPtr(DspLogFunc @delegate) => new DspLogFuncPtr(@delegate);
}

/// <summary>
/// The sample rate, block size and speaker mode wrappers differ only in which delegate type they
/// accept.
/// </summary>
public struct DspGetSampleRateFuncPtr
{
    private nint _ptr;
    public DspGetSampleRateFuncPtr(DspGetSampleRateFunc @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspGetSampleRateFuncPtr(DspGetSampleRateFunc @delegate) => new DspGetSampleRateFuncPtr(@delegate);
}

public struct DspGetBlockSizeFuncPtr
{
    private nint _ptr;
    public DspGetBlockSizeFuncPtr(DspGetBlockSizeFunc @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspGetBlockSizeFuncPtr(DspGetBlockSizeFunc @delegate) => new DspGetBlockSizeFuncPtr(@delegate);
}

public struct DspGetSpeakerModeFuncPtr
{
    private nint _ptr;
    public DspGetSpeakerModeFuncPtr(DspGetSpeakerModeFunc @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspGetSpeakerModeFuncPtr(DspGetSpeakerModeFunc @delegate) => new DspGetSpeakerModeFuncPtr(@delegate);
}

public struct DspGetClockFuncPtr
{
    private nint _ptr;
    public DspGetClockFuncPtr(DspGetClockFunc @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspGetClockFuncPtr(DspGetClockFunc @delegate) => new DspGetClockFuncPtr(@delegate);
}

/// <summary>
/// A null DspGetListenerAttributesFunc gives address 0, the same as
/// default(DspGetListenerAttributesFuncPtr), so an unset wrapper and one built from null cannot be
/// told apart.
/// </summary>
public struct DspGetListenerAttributesFuncPtr
{
    private nint _ptr;
    public DspGetListenerAttributesFuncPtr(DspGetListenerAttributesFunc @delegate) => _ptr = (@delegate is null) ? 0 : Marshal.GetFunctionPointerForDelegate(@delegate);
    public static implicit operator DspGetListenerAttributesFuncPtr(DspGetListenerAttributesFunc @delegate) => new DspGetListenerAttributesFuncPtr(@delegate);
}
