using System.Runtime.InteropServices;
using Ellatix.Pointers;

namespace Ellatix.Collections;

/// <summary>
/// A growable list of elements of Stride bytes each in one native block, whatever their type (a
/// vertex or index buffer being built). The block moves when the list grows.
/// </summary>
public unsafe class NativeStrideList : IDisposable
{
    private byte* _items;
    private ElementCount _count;

    public NativeStrideList(ByteSize stride, ElementCount capacity)
    {
        Stride = stride;
        EnsureCapacity(capacity);
    }

    public static NativeStrideList FromSpan(NativeStrideSpan span)
    {
        var list = new NativeStrideList(span.Stride, span.Length);
        list.AddRange(span.AsSpan<byte>());
        return list;
    }

    public ByteSize Stride { get; }

    public Ptr Ptr => _items;

    public ElementCount Capacity { get; private set; }

    /// <summary>
    /// Setting a larger count grows the block; the new elements are not cleared.
    /// </summary>
    public ElementCount Count
    {
        get => _count;
        set
        {
            EnsureCapacity(value);
            _count = value;
        }
    }

    public bool IsEmpty => _count == 0;

    public void EnsureCapacity(ElementCount capacity)
    {
        if (capacity.Value <= Capacity.Value)
            return;

        var newCapacity = Math.Max(capacity.Value, Capacity.Value * 2);
        _items = (byte*)NativeMemory.Realloc(_items, newCapacity * Stride.Bytes);
        Capacity = (ElementCount)newCapacity;
    }

    /// <summary>
    /// T's size must equal the stride.
    /// </summary>
    public void Add<T>(T item) where T : unmanaged => AddRange(new ReadOnlySpan<T>(in item));

    /// <summary>
    /// Appends the raw bytes of items; their total size must be a whole number of elements.
    /// </summary>
    public void AddRange<T>(ReadOnlySpan<T> items) where T : unmanaged
    {
        var bytes = MemoryMarshal.AsBytes(items);
        if ((nuint)bytes.Length % Stride.Bytes != 0)
            throw new ArgumentException($"{bytes.Length} bytes are not a whole number of elements of stride {Stride}.");

        var start = _count;
        Count = _count + (int)((nuint)bytes.Length / Stride.Bytes);
        bytes.CopyTo(new Span<byte>(_items + start.Value * Stride.Bytes, bytes.Length));
    }

    public void Clear() => _count = 0;

    public Span<byte> AsSpan() => AsSpan<byte>();
    public Span<T> AsSpan<T>() where T : unmanaged => AsNativeSpan().AsSpan<T>();

    public NativeStrideSpan AsNativeSpan() => new(_items, Stride, _count);

    public void Dispose()
    {
        Free();
        GC.SuppressFinalize(this);
    }

    ~NativeStrideList() => Free();

    private void Free()
    {
        NativeMemory.Free(_items);
        _items = null;
        _count = 0;
        Capacity = 0;
    }
}
