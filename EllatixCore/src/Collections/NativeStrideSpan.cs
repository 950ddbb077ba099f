using Ellatix.Pointers;
using Ellatix.Pointers.Extensions;

namespace Ellatix.Collections;

/// <summary>
/// A view of Length elements of Stride bytes each, starting at Ptr, whatever their type.
/// </summary>
public readonly struct NativeStrideSpan : INullable
{
    public readonly Ptr Ptr;
    public readonly ByteSize Stride;
    public readonly ElementCount Length;

    public NativeStrideSpan(Ptr ptr, ByteSize stride, ElementCount length)
    {
        Ptr = ptr;
        Stride = stride;
        Length = length;
    }

    public ByteSize Size => Stride * Length;

    /// <summary>
    /// The span's memory is not pinned: it must be native, stack or otherwise fixed memory.
    /// </summary>
    public static unsafe NativeStrideSpan FromSpan<T>(ReadOnlySpan<T> span) where T : unmanaged
        => new(span.AsPointer(), ByteSize.Of<T>(), span.Length);

    public static NativeStrideSpan FromSpan<T>(Span<T> span) where T : unmanaged => FromSpan((ReadOnlySpan<T>)span);

    /// <summary>
    /// The same bytes seen as elements of another stride; a trailing part smaller than the stride
    /// is left out.
    /// </summary>
    public NativeStrideSpan WithStride(ByteSize stride) => new(Ptr, stride, (ElementCount)(Size / stride).Bytes);

    public bool IsNull() => Ptr.IsNull();

    /// <summary>
    /// The bytes seen as T; their total size must be a multiple of T's size.
    /// </summary>
    public unsafe Span<T> AsSpan<T>() where T : unmanaged => new((void*)Ptr, (int)(Size / ByteSize.Of<T>()).Bytes);
}
