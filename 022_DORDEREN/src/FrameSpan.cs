/*
 * Keeps a reusable array of class references and exposes the filled prefix as a read-only span.
 * FillFromOfType replaces the contents with the items of a source that are T. Growing the array
 * drops its old contents, which is harmless because filling always starts again at index 0.
 */
using System;
using System.Runtime.CompilerServices;

namespace DORDEREN;

public class FrameSpan<T> where T : class
{
    private T?[] _array;
    private int _count;

    public FrameSpan(int initialCapacity = 16)
    {
        _array = new T?[initialCapacity];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ReadOnlySpan<T> AsSpan() => _array.AsSpan(0, _count);

    public int Count
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _count;
    }

    public void FillFromOfType<TSource>(ReadOnlySpan<TSource> source)
    {
        EnsureCapacity(source.Length);
        var count = 0;
        foreach (var item in source)
        {
            if (item is T match)
                _array[count++] = match;
        }

        _count = count;
    }

    public void Clear()
    {
        if (_count == 0)
            return;

        // Nulls the used slots so the array no longer holds those objects.
        _array.AsSpan(0, _count).Clear();
        _count = 0;
    }

    private void EnsureCapacity(int required)
    {
        if (required <= _array.Length)
            return;

        // Starting from at least 1 keeps a zero capacity from doubling forever. For example, 16
        // with 40 required grows to 32 and then to 64.
        var newCapacity = Math.Max(_array.Length, 1);
        while (newCapacity < required)
            newCapacity *= 2;

        _array = new T?[newCapacity];
    }
}
