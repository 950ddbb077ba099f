using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Pointers;

namespace Ellatix.Collections;

/// <summary>
/// A list of T whose elements live in one native block, so its pointer can be handed to native
/// calls. The block moves when the list grows: pointers and spans taken before a growth are stale.
/// </summary>
public unsafe class NativeList<T> : INativeList<T>, IEnumerable<T>, IDisposable where T : unmanaged
{
    private T* _items;
    private ElementCount _count;

    public NativeList() : this((ElementCount)0)
    {
    }

    public NativeList(ElementCount capacity)
    {
        EnsureCapacity(capacity);
    }

    public NativeList(ReadOnlySpan<T> items) : this((ElementCount)items.Length)
    {
        AddRange(items);
    }

    public NativeList(Span<T> items) : this((ReadOnlySpan<T>)items)
    {
    }

    public Ptr<T> Ptr => _items;

    public ByteSize Stride => ByteSize.Of<T>();

    public ElementCount Capacity { get; private set; }

    /// <summary>
    /// Setting a larger count grows the block; the new elements start cleared, as callers that
    /// grow a list and then fill parts of it rely on.
    /// </summary>
    public ElementCount Count
    {
        get => _count;
        set
        {
            EnsureCapacity(value);
            if (value.Value > _count.Value)
                NativeMemory.Clear(_items + _count.Value, (value.Value - _count.Value) * (nuint)sizeof(T));
            _count = value;
        }
    }

    public bool IsEmpty => _count == 0;

    public ref T this[int index]
    {
        get
        {
            if ((uint)index >= _count.Value)
                throw new ArgumentOutOfRangeException(nameof(index));
            return ref _items[index];
        }
    }

    public ref T this[Index index] => ref this[index.GetOffset((int)_count.Value)];

    /// <summary>
    /// Grows the block to hold at least capacity elements, doubling so that repeated adds stay cheap.
    /// </summary>
    public void EnsureCapacity(ElementCount capacity)
    {
        if (capacity.Value <= Capacity.Value)
            return;

        var newCapacity = Math.Max(capacity.Value, Capacity.Value * 2);
        _items = (T*)NativeMemory.Realloc(_items, newCapacity * (nuint)sizeof(T));
        Capacity = (ElementCount)newCapacity;
    }

    public void Add(T item)
    {
        EnsureCapacity(_count + 1);
        _items[_count.Value] = item;
        _count += 1;
    }

    public void AddRange(ReadOnlySpan<T> items)
    {
        EnsureCapacity(_count + items.Length);
        items.CopyTo(new Span<T>(_items + _count.Value, items.Length));
        _count += items.Length;
    }

    public bool Contains(T item)
    {
        foreach (var value in AsSpan())
        {
            if (EqualityComparer<T>.Default.Equals(value, item))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Keeps the block; only the count goes back to zero.
    /// </summary>
    public void Clear() => _count = 0;

    public Span<T> AsSpan() => new(_items, (int)_count);
    public Span<T> Slice(int start) => AsSpan().Slice(start);
    public Span<T> Slice(int start, int length) => AsSpan().Slice(start, length);

    public Span<T>.Enumerator GetEnumerator() => AsSpan().GetEnumerator();

    IEnumerator<T> IEnumerable<T>.GetEnumerator() => ((IEnumerable<T>)AsSpan().ToArray()).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<T>)this).GetEnumerator();

    public void Dispose()
    {
        Free();
        GC.SuppressFinalize(this);
    }

    ~NativeList() => Free();

    private void Free()
    {
        NativeMemory.Free(_items);
        _items = null;
        _count = 0;
        Capacity = 0;
    }
}
