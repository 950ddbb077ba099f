using Ellatix.Attributes;
using Ellatix.Pointers;

namespace Ellatix.Memory;

/// <summary>
/// Owns one native pointer and frees it on Dispose or finalization, unless it has been released or
/// swapped out first.
/// </summary>
public class PtrOwner<TValueType> : IDisposable, INullable where TValueType : unmanaged
{
    public Ptr<TValueType> Ptr { get; private set; }

    public ref TValueType Value => ref Ptr.Value;

    public PtrOwner(TValueType value)
    {
        Ptr = Mem.Alloc<TValueType>();
        // Writes through the freshly allocated pointer, so allocation must come first.
        Value = value;
    }

    public PtrOwner(in Ptr<TValueType> ptr)
    {
        Ptr = ptr;
    }

    /// <summary>
    /// Destroys the native pointer that is owned by this class.
    /// </summary>
    public unsafe void Dispose()
    {
        Mem.Free(Ptr);
        // Nulling the pointer keeps a later Dispose or Reset from freeing the same block twice.
        Ptr = null;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposes of the pointer in case the Dispose() method was somehow not called.
    /// </summary>
    ~PtrOwner()
    {
        // Runs only when Dispose was skipped, since Dispose suppresses finalization.
        Mem.Free(Ptr);
    }

    public bool IsNull() => Ptr.IsNull();
    public Ptr<TValueType> Offset(int count) => Ptr.Offset(count);
    [return: Fixed]
    public Span<TValueType> AsSpan(int length) => Ptr.AsSpan(length);
    public ref TValueType this[int index] => ref Ptr[index];

    /// <summary>
    /// Manually exchanges the referenced pointer with a new one.
    /// </summary>
    /// <param name="newPointer">New native pointer that will be assigned to this class.</param>
    /// <returns>Original native pointer that will no longer be handled by this class.</returns>
    public Ptr<TValueType> Swap(Ptr<TValueType> newPointer)
    {
        // Swap frees nothing; the caller takes over the old pointer and must free it.
        var oldValue = Ptr;
        Ptr = newPointer;
        return oldValue;
    }

    /// <summary>
    /// Manually releases the referenced pointer from this class.
    /// </summary>
    /// <returns>Original native pointer that will no longer be handled by this class.</returns>
    public unsafe Ptr<TValueType> Release() => Swap(null);

    /// <summary>
    /// Manually disposes the referenced pointer and assigns a new one.
    /// </summary>
    /// <param name="newValue">New native pointer that will be assigned to this class.</param>
    public void Reset(Ptr<TValueType> newValue = default)
    {
        // The current block is freed before the new pointer is stored, so passing the current
        // pointer frees it.
        Mem.Free(Release());
        Swap(newValue);
    }

    public static unsafe implicit operator Ptr<TValueType>(PtrOwner<TValueType>? inPtrOwner) => inPtrOwner?.Ptr ?? (Ptr<TValueType>)(TValueType*)null;
    public static unsafe implicit operator TValueType*(PtrOwner<TValueType>? inPtrOwner) => (TValueType*)(inPtrOwner?.Ptr ?? (Ptr<TValueType>)(TValueType*)null);
    public static explicit operator nint(PtrOwner<TValueType> ptr) => ptr.Ptr;
}
