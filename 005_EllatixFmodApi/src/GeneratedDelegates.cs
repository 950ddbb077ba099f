/*
 * Wraps managed callback delegates as native function pointers, one struct per delegate type, so
 * each can travel to unmanaged code as a plain pointer. Every struct has a single private
 * pointer-sized field, set once by its constructor through Marshal.GetFunctionPointerForDelegate,
 * or left zero when the delegate is null. An implicit conversion from the matching delegate type
 * calls that constructor, so a delegate can be assigned wherever the struct is expected. None of
 * the structs keeps a reference to the delegate itself. The caller must keep the delegate
 * reachable for as long as native code may call the pointer, or the garbage collector can reclaim
 * it and leave the pointer invalid.
 */
using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Holds only the native entry point for a DspGetUserDataFunc delegate; because its sole field is
/// an nint, the struct is blittable and exactly one pointer wide.
/// </summary>
public struct DspGetUserDataFuncPtr
{
    private nint _ptr;

    public DspGetUserDataFuncPtr(DspGetUserDataFunc @delegate)
    {
        // Marshal.GetFunctionPointerForDelegate throws ArgumentNullException for a null delegate,
        // so null is checked first and becomes nint.Zero, a null pointer on the native side,
        // instead of an exception.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<DspGetUserDataFunc>(@delegate);
    }

    /// <summary>
    /// Lets a DspGetUserDataFunc value be assigned straight to this struct; each conversion builds
    /// a new struct and keeps no reference to the delegate.
    /// </summary>
    public static implicit operator DspGetUserDataFuncPtr(DspGetUserDataFunc @delegate)
    {
        return new DspGetUserDataFuncPtr(@delegate);
    }
}

public struct DspDftFftRealFuncPtr
{
    /// <summary>
    /// Written only by the constructor and never read back by any member of this struct, so the
    /// pointer leaves it only as part of the struct's own bytes.
    /// </summary>
    private nint _ptr;

    public DspDftFftRealFuncPtr(DspDftFftRealFunc @delegate)
    {
        // The pointer is fixed here at construction; if a variable later refers to another
        // DspDftFftRealFunc, an existing struct still holds the old pointer and must be rebuilt.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<DspDftFftRealFunc>(@delegate);
    }

    public static implicit operator DspDftFftRealFuncPtr(DspDftFftRealFunc @delegate)
    {
        return new DspDftFftRealFuncPtr(@delegate);
    }
}

/// <summary>
/// A default instance, such as a fresh array element, has _ptr equal to zero, which is the same
/// state the constructor produces for a null delegate.
/// </summary>
public struct DspDftIfftrealFuncPtr
{
    private nint _ptr;

    public DspDftIfftrealFuncPtr(DspDftIfftrealFunc @delegate)
    {
        // The generic overload takes its signature and calling convention from how
        // DspDftIfftrealFunc is declared, so the native caller must match that declaration
        // exactly.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<DspDftIfftrealFunc>(@delegate);
    }

    public static implicit operator DspDftIfftrealFuncPtr(DspDftIfftrealFunc @delegate)
    {
        return new DspDftIfftrealFuncPtr(@delegate);
    }
}

public struct DspPanSumMonoMatrixFuncPtr
{
    private nint _ptr;

    public DspPanSumMonoMatrixFuncPtr(DspPanSumMonoMatrixFunc @delegate)
    {
        // Only the pointer is stored, so the DspPanSumMonoMatrixFunc passed here must stay
        // referenced elsewhere while native code can call it; once the delegate is collected, the
        // pointer is invalid.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<DspPanSumMonoMatrixFunc>(@delegate);
    }

    public static implicit operator DspPanSumMonoMatrixFuncPtr(DspPanSumMonoMatrixFunc @delegate)
    {
        return new DspPanSumMonoMatrixFuncPtr(@delegate);
    }
}

/// <summary>
/// Copying this struct copies only the pointer value; every copy refers to the same native entry
/// point and none of them keeps the delegate alive.
/// </summary>
public struct DspPanSumStereoMatrixFuncPtr
{
    private nint _ptr;

    public DspPanSumStereoMatrixFuncPtr(DspPanSumStereoMatrixFunc @delegate)
    {
        // Same null rule as the other wrappers: a null DspPanSumStereoMatrixFunc yields nint.Zero,
        // and any other delegate yields its marshalled entry point.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<DspPanSumStereoMatrixFunc>(@delegate);
    }

    public static implicit operator DspPanSumStereoMatrixFuncPtr(DspPanSumStereoMatrixFunc @delegate)
    {
        return new DspPanSumStereoMatrixFuncPtr(@delegate);
    }
}

public struct DspPanSumSurroundMatrixFuncPtr
{
    private nint _ptr;

    public DspPanSumSurroundMatrixFuncPtr(DspPanSumSurroundMatrixFunc @delegate)
    {
        // Wrapping a short-lived lambda here is only valid while that lambda object stays
        // referenced, for example in a field that lives as long as the native user of the pointer.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<DspPanSumSurroundMatrixFunc>(@delegate);
    }

    public static implicit operator DspPanSumSurroundMatrixFuncPtr(DspPanSumSurroundMatrixFunc @delegate)
    {
        return new DspPanSumSurroundMatrixFuncPtr(@delegate);
    }
}

public struct DspPanSumMonoToSurroundMatrixFuncPtr
{
    private nint _ptr;

    public DspPanSumMonoToSurroundMatrixFuncPtr(DspPanSumMonoToSurroundMatrixFunc @delegate)
    {
        // Building two structs from two different delegate instances gives two entry points, each
        // tied to the lifetime of its own delegate.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<DspPanSumMonoToSurroundMatrixFunc>(@delegate);
    }

    public static implicit operator DspPanSumMonoToSurroundMatrixFuncPtr(DspPanSumMonoToSurroundMatrixFunc @delegate)
    {
        return new DspPanSumMonoToSurroundMatrixFuncPtr(@delegate);
    }
}

public struct DspPanSumStereoToSurroundMatrixFuncPtr
{
    private nint _ptr;

    public DspPanSumStereoToSurroundMatrixFuncPtr(DspPanSumStereoToSurroundMatrixFunc @delegate)
    {
        // The delegate is not stored, so this struct cannot later be turned back into a
        // DspPanSumStereoToSurroundMatrixFunc.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<DspPanSumStereoToSurroundMatrixFunc>(@delegate);
    }

    public static implicit operator DspPanSumStereoToSurroundMatrixFuncPtr(DspPanSumStereoToSurroundMatrixFunc @delegate)
    {
        return new DspPanSumStereoToSurroundMatrixFuncPtr(@delegate);
    }
}

public struct DspPanGetRolloffGainFuncPtr
{
    private nint _ptr;

    public DspPanGetRolloffGainFuncPtr(DspPanGetRolloffGainFunc @delegate)
    {
        // As in every wrapper here, the conditional avoids calling the marshaller at all for null,
        // so no exception can come from a missing DspPanGetRolloffGainFunc.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<DspPanGetRolloffGainFunc>(@delegate);
    }

    public static implicit operator DspPanGetRolloffGainFuncPtr(DspPanGetRolloffGainFunc @delegate)
    {
        return new DspPanGetRolloffGainFuncPtr(@delegate);
    }
}

public struct OutputGetNumDriversCallbackPtr
{
    private nint _ptr;

    public OutputGetNumDriversCallbackPtr(OutputGetNumDriversCallback @delegate)
    {
        // For OutputGetNumDriversCallback the same rule holds: null gives a zero pointer,
        // otherwise a callable entry point that depends on the delegate staying alive.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputGetNumDriversCallback>(@delegate);
    }

    public static implicit operator OutputGetNumDriversCallbackPtr(OutputGetNumDriversCallback @delegate)
    {
        return new OutputGetNumDriversCallbackPtr(@delegate);
    }
}

public struct OutputGetDriverInfoCallbackPtr
{
    private nint _ptr;

    public OutputGetDriverInfoCallbackPtr(OutputGetDriverInfoCallback @delegate)
    {
        // The struct owns nothing that needs freeing; the native entry point goes away only when
        // the OutputGetDriverInfoCallback delegate is collected.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputGetDriverInfoCallback>(@delegate);
    }

    public static implicit operator OutputGetDriverInfoCallbackPtr(OutputGetDriverInfoCallback @delegate)
    {
        return new OutputGetDriverInfoCallbackPtr(@delegate);
    }
}

public struct OutputInitCallbackPtr
{
    private nint _ptr;

    public OutputInitCallbackPtr(OutputInitCallback @delegate)
    {
        // A delegate built over an instance method also keeps its target object reachable while
        // the delegate is referenced; this struct holds neither the delegate nor that target.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputInitCallback>(@delegate);
    }

    public static implicit operator OutputInitCallbackPtr(OutputInitCallback @delegate)
    {
        return new OutputInitCallbackPtr(@delegate);
    }
}

public struct OutputStartCallbackPtr
{
    private nint _ptr;

    public OutputStartCallbackPtr(OutputStartCallback @delegate)
    {
        // Null handling matches the other constructors, so an absent OutputStartCallback is a zero
        // pointer.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputStartCallback>(@delegate);
    }

    public static implicit operator OutputStartCallbackPtr(OutputStartCallback @delegate)
    {
        return new OutputStartCallbackPtr(@delegate);
    }
}

public struct OutputStopCallbackPtr
{
    private nint _ptr;

    public OutputStopCallbackPtr(OutputStopCallback @delegate)
    {
        // Zero here stands for a null OutputStopCallback and is indistinguishable from a
        // default-constructed struct.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputStopCallback>(@delegate);
    }

    public static implicit operator OutputStopCallbackPtr(OutputStopCallback @delegate)
    {
        return new OutputStopCallbackPtr(@delegate);
    }
}

public struct OutputCloseCallbackPtr
{
    private nint _ptr;

    public OutputCloseCallbackPtr(OutputCloseCallback @delegate)
    {
        // The OutputCloseCallback delegate must outlive every native call through this pointer,
        // including any call made while closing.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputCloseCallback>(@delegate);
    }

    public static implicit operator OutputCloseCallbackPtr(OutputCloseCallback @delegate)
    {
        return new OutputCloseCallbackPtr(@delegate);
    }
}

public struct OutputUpdateCallbackPtr
{
    private nint _ptr;

    public OutputUpdateCallbackPtr(OutputUpdateCallback @delegate)
    {
        // OutputUpdateCallback is converted once here; repeated native calls through the pointer
        // reuse the same entry point without further marshalling of the delegate.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputUpdateCallback>(@delegate);
    }

    public static implicit operator OutputUpdateCallbackPtr(OutputUpdateCallback @delegate)
    {
        return new OutputUpdateCallbackPtr(@delegate);
    }
}

public struct OutputGetHandleCallbackPtr
{
    private nint _ptr;

    public OutputGetHandleCallbackPtr(OutputGetHandleCallback @delegate)
    {
        // Same pattern: zero for a null OutputGetHandleCallback, otherwise its marshalled entry
        // point.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputGetHandleCallback>(@delegate);
    }

    public static implicit operator OutputGetHandleCallbackPtr(OutputGetHandleCallback @delegate)
    {
        return new OutputGetHandleCallbackPtr(@delegate);
    }
}

public struct OutputMixerCallbackPtr
{
    private nint _ptr;

    public OutputMixerCallbackPtr(OutputMixerCallback @delegate)
    {
        // A pointer that native code may call repeatedly needs its OutputMixerCallback delegate
        // kept reachable for that whole period, not only until this constructor returns.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputMixerCallback>(@delegate);
    }

    public static implicit operator OutputMixerCallbackPtr(OutputMixerCallback @delegate)
    {
        return new OutputMixerCallbackPtr(@delegate);
    }
}

public struct OutputObject3dGetInfoCallbackPtr
{
    private nint _ptr;

    public OutputObject3dGetInfoCallbackPtr(OutputObject3dGetInfoCallback @delegate)
    {
        // The type argument must be the exact delegate type OutputObject3dGetInfoCallback; it
        // fixes the signature of the entry point produced.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputObject3dGetInfoCallback>(@delegate);
    }

    public static implicit operator OutputObject3dGetInfoCallbackPtr(OutputObject3dGetInfoCallback @delegate)
    {
        return new OutputObject3dGetInfoCallbackPtr(@delegate);
    }
}

public struct OutputObject3dAllocCallbackPtr
{
    private nint _ptr;

    public OutputObject3dAllocCallbackPtr(OutputObject3dAllocCallback @delegate)
    {
        // Null maps to nint.Zero; a non-null OutputObject3dAllocCallback yields a pointer valid
        // only while the delegate lives.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputObject3dAllocCallback>(@delegate);
    }

    public static implicit operator OutputObject3dAllocCallbackPtr(OutputObject3dAllocCallback @delegate)
    {
        return new OutputObject3dAllocCallbackPtr(@delegate);
    }
}

public struct OutputObject3dFreeCallbackPtr
{
    private nint _ptr;

    public OutputObject3dFreeCallbackPtr(OutputObject3dFreeCallback @delegate)
    {
        // The struct neither frees nor releases the delegate; releasing the last reference to
        // OutputObject3dFreeCallback elsewhere is what ends the pointer's validity.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputObject3dFreeCallback>(@delegate);
    }

    public static implicit operator OutputObject3dFreeCallbackPtr(OutputObject3dFreeCallback @delegate)
    {
        return new OutputObject3dFreeCallbackPtr(@delegate);
    }
}

public struct OutputObject3dUpdateCallbackPtr
{
    private nint _ptr;

    public OutputObject3dUpdateCallbackPtr(OutputObject3dUpdateCallback @delegate)
    {
        // Same null-to-zero rule for OutputObject3dUpdateCallback.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputObject3dUpdateCallback>(@delegate);
    }

    public static implicit operator OutputObject3dUpdateCallbackPtr(OutputObject3dUpdateCallback @delegate)
    {
        return new OutputObject3dUpdateCallbackPtr(@delegate);
    }
}

public struct OutputOpenPortCallbackPtr
{
    private nint _ptr;

    public OutputOpenPortCallbackPtr(OutputOpenPortCallback @delegate)
    {
        // Same null-to-zero rule for OutputOpenPortCallback; no other validation of the delegate
        // is done.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputOpenPortCallback>(@delegate);
    }

    public static implicit operator OutputOpenPortCallbackPtr(OutputOpenPortCallback @delegate)
    {
        return new OutputOpenPortCallbackPtr(@delegate);
    }
}

public struct OutputClosePortCallbackPtr
{
    private nint _ptr;

    public OutputClosePortCallbackPtr(OutputClosePortCallback @delegate)
    {
        // Same conversion for OutputClosePortCallback; the result is copied by value wherever the
        // struct is passed.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputClosePortCallback>(@delegate);
    }

    public static implicit operator OutputClosePortCallbackPtr(OutputClosePortCallback @delegate)
    {
        return new OutputClosePortCallbackPtr(@delegate);
    }
}

public struct OutputDeviceListChangedCallbackPtr
{
    private nint _ptr;

    public OutputDeviceListChangedCallbackPtr(OutputDeviceListChangedCallback @delegate)
    {
        // A delegate for OutputDeviceListChangedCallback must stay referenced for as long as
        // native code may raise it through this pointer.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputDeviceListChangedCallback>(@delegate);
    }

    public static implicit operator OutputDeviceListChangedCallbackPtr(OutputDeviceListChangedCallback @delegate)
    {
        return new OutputDeviceListChangedCallbackPtr(@delegate);
    }
}

public struct OutputReadFromMixerFuncPtr
{
    private nint _ptr;

    public OutputReadFromMixerFuncPtr(OutputReadFromMixerFunc @delegate)
    {
        // Same pattern for OutputReadFromMixerFunc: zero for null, otherwise the marshalled entry
        // point.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputReadFromMixerFunc>(@delegate);
    }

    public static implicit operator OutputReadFromMixerFuncPtr(OutputReadFromMixerFunc @delegate)
    {
        return new OutputReadFromMixerFuncPtr(@delegate);
    }
}

public struct OutputCopyPortFuncPtr
{
    private nint _ptr;

    public OutputCopyPortFuncPtr(OutputCopyPortFunc @delegate)
    {
        // Same pattern for OutputCopyPortFunc.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputCopyPortFunc>(@delegate);
    }

    public static implicit operator OutputCopyPortFuncPtr(OutputCopyPortFunc @delegate)
    {
        return new OutputCopyPortFuncPtr(@delegate);
    }
}

public struct OutputRequestResetFuncPtr
{
    private nint _ptr;

    public OutputRequestResetFuncPtr(OutputRequestResetFunc @delegate)
    {
        // Same pattern for OutputRequestResetFunc.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputRequestResetFunc>(@delegate);
    }

    public static implicit operator OutputRequestResetFuncPtr(OutputRequestResetFunc @delegate)
    {
        return new OutputRequestResetFuncPtr(@delegate);
    }
}

public struct OutputAllocFuncPtr
{
    private nint _ptr;

    public OutputAllocFuncPtr(OutputAllocFunc @delegate)
    {
        // Same pattern for OutputAllocFunc; the pointer carries no ownership of memory it may
        // allocate.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputAllocFunc>(@delegate);
    }

    public static implicit operator OutputAllocFuncPtr(OutputAllocFunc @delegate)
    {
        return new OutputAllocFuncPtr(@delegate);
    }
}

public struct OutputFreeFuncPtr
{
    private nint _ptr;

    public OutputFreeFuncPtr(OutputFreeFunc @delegate)
    {
        // Same pattern for OutputFreeFunc.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputFreeFunc>(@delegate);
    }

    public static implicit operator OutputFreeFuncPtr(OutputFreeFunc @delegate)
    {
        return new OutputFreeFuncPtr(@delegate);
    }
}

public struct OutputLogFuncPtr
{
    private nint _ptr;

    public OutputLogFuncPtr(OutputLogFunc @delegate)
    {
        // Same pattern for OutputLogFunc: null gives a zero pointer, and a non-null delegate must
        // outlive every native call made through this pointer.
        _ptr = @delegate == null ? nint.Zero : Marshal.GetFunctionPointerForDelegate<OutputLogFunc>(@delegate);
    }

    public static implicit operator OutputLogFuncPtr(OutputLogFunc @delegate)
    {
        return new OutputLogFuncPtr(@delegate);
    }
}
