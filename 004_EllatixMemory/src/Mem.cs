/*
 * Thin wrappers over NativeMemory that allocate, resize, copy, fill, clear and free unmanaged
 * blocks, with sizes given as ByteSize and ElementCount. Typed overloads size each element with
 * ByteSize.Of<T>() and return either a Ptr<T> or a Span<T> of count elements over the native
 * block. The garbage collector does not track these blocks, so each one must reach Free exactly
 * once.
 */
using Ellatix.Pointers;
using Ellatix.Pointers.Extensions;
using System.Runtime.InteropServices;

namespace Ellatix.Memory;

public static class Mem
{
    public static unsafe Ptr Alloc(ByteSize byteSize) => NativeMemory.Alloc(byteSize);
    public static unsafe Ptr Alloc(ElementCount count, ByteSize stride) => NativeMemory.Alloc(count, stride);

    public static unsafe Ptr AllocZeroed(ByteSize byteSize) => NativeMemory.AllocZeroed(byteSize);
    public static Ptr<T> Alloc<T>() where T : unmanaged => Alloc(ByteSize.Of<T>()).Cast<T>();
    /// <summary>
    /// The span views native memory whose contents start uninitialized; release it with
    /// Free&lt;T&gt;(Span&lt;T&gt;), which frees the span's first element.
    /// </summary>
    public static Span<T> Alloc<T>(ElementCount count) where T : unmanaged => Alloc(count, ByteSize.Of<T>()).AsSpan<T>(count);

    public static unsafe Ptr AllocZeroed(ElementCount count, ByteSize stride) => NativeMemory.AllocZeroed(count, stride);
    public static Ptr<T> AllocZeroed<T>() where T : unmanaged => AllocZeroed(ByteSize.Of<T>()).Cast<T>();
    /// <summary>
    /// Same as Alloc&lt;T&gt;(count), but every byte starts at zero.
    /// </summary>
    public static Span<T> AllocZeroed<T>(ElementCount count) where T : unmanaged => AllocZeroed(count, ByteSize.Of<T>()).AsSpan<T>(count);
    
    public static unsafe void Copy(Ptr source, Ptr destination, ByteSize byteSize) => NativeMemory.Copy(source, destination, byteSize);

    public static unsafe void Fill(Ptr destination, ByteSize byteSize, byte value) => NativeMemory.Fill(destination, byteSize, value);

    public static unsafe void Clear(Ptr destination, ByteSize byteSize) => NativeMemory.Clear(destination, byteSize);
    public static void Clear<T>(Ptr<T> source, ElementCount count) where T : unmanaged => Clear(source, ByteSize.Of<T>(count));

    public static unsafe void Clear<T>(ReadOnlySpan<T> span) where T : unmanaged
    {
        // An empty span pins to a null pointer.
        fixed (T* ptr = &span.GetPinnableReference())
        {
            Clear(ptr, ByteSize.Of<T>(span));
        }
    }

    public static unsafe Ptr Realloc(Ptr source, ByteSize byteSize) => NativeMemory.Realloc(source, byteSize);
    /// <summary>
    /// The block may move, so after this call only the returned pointer is valid, not source.
    /// </summary>
    public static Ptr<T> Realloc<T>(Ptr<T> source, ElementCount count) where T : unmanaged => Realloc(source, ByteSize.Of<T>(count)).Cast<T>();

    public static unsafe void Free(Ptr ptr) => NativeMemory.Free(ptr);
    /// <summary>
    /// Valid only for a span that starts at the beginning of a block from these allocators, such as
    /// one returned by Alloc&lt;T&gt;(count).
    /// </summary>
    public static unsafe void Free<T>(Span<T> ptr) where T : unmanaged => NativeMemory.Free(ptr.AsPointer());

    /// <summary>
    /// Both spans have the same count, so the length check in the span overload always passes.
    /// </summary>
    public static void Copy<T>(Ptr<T> source, Ptr<T> destination, ElementCount count) where T : unmanaged => Copy(source.AsSpan(count), destination.AsSpan(count));
    public static Span<T> AllocAndCopy<T>(ReadOnlySpan<T> values) where T : unmanaged
    {
        // The caller owns the new block and must free it.
        var block = Alloc<T>(values.Length);
        values.CopyTo(block);
        return block;
    }

    /// <summary>
    /// The cast selects the ReadOnlySpan overload; without it this call would resolve to itself.
    /// </summary>
    public static Span<T> AllocAndCopy<T>(this Span<T> values) where T : unmanaged => AllocAndCopy((ReadOnlySpan<T>)values);

    public static unsafe void Copy<T>(ReadOnlySpan<T> source, Span<T> destination) where T : unmanaged
    {
        // A shorter source is allowed, and destination elements past source.Length stay untouched.
        if (source.Length > destination.Length)
        {
            throw new ArgumentException("Destination span is not long enough to hold the source span.");
        }

        fixed (T* src = &source.GetPinnableReference())
        fixed (T* dst = &destination.GetPinnableReference())
        {
            NativeMemory.Copy(src, dst, ByteSize.Of<T>(source.Length));
        }
    }

    /// <summary>
    /// The cast routes the call to the checked ReadOnlySpan overload instead of back to this
    /// method.
    /// </summary>
    public static void Copy<T>(Span<T> source, Span<T> destination) where T : unmanaged => Copy((ReadOnlySpan<T>)source, destination);
}
