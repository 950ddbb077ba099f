namespace Ellatix.Collections;

/// <summary>
/// Hands out small integer slots and takes them back; freed slots are handed out again before new
/// ones. Past its capacity it grows when allowed, else Add fails.
/// </summary>
public class FreeListIndexPool
{
    private const int Occupied = -1;

    // A free slot holds the index of the next free slot, ending in Occupied.
    private int[] _next;
    private int _count;
    private int _firstFree = Occupied;

    public readonly bool AllowResize;

    /// <param name="trackFill">Accepted for callers that ask to track the fill; nothing reads it.</param>
    public FreeListIndexPool(int capacity, bool allowResize = true, bool trackFill = false)
    {
        _next = new int[capacity];
        Array.Fill(_next, Occupied);
        AllowResize = allowResize;
    }

    /// <summary>
    /// Setting a smaller capacity keeps the current one.
    /// </summary>
    public int Capacity
    {
        get => _next.Length;
        set
        {
            if (value <= _next.Length)
                return;

            var oldCapacity = _next.Length;
            Array.Resize(ref _next, value);
            Array.Fill(_next, Occupied, oldCapacity, value - oldCapacity);
        }
    }

    public bool TryAdd(out int index)
    {
        if (_firstFree != Occupied)
        {
            index = _firstFree;
            _firstFree = _next[index];
            _next[index] = Occupied;
            return true;
        }

        if (_count == _next.Length)
        {
            if (!AllowResize)
            {
                index = -1;
                return false;
            }

            Capacity = _next.Length == 0 ? 4 : _next.Length * 2;
        }

        index = _count++;
        return true;
    }

    public int Add()
    {
        if (!TryAdd(out var index))
            throw new InvalidOperationException("FreeListIndexPool is full and is not allowed to grow.");

        return index;
    }

    public void Remove(int index)
    {
        _next[index] = _firstFree;
        _firstFree = index;
    }

    public void Clear()
    {
        Array.Fill(_next, Occupied);
        _count = 0;
        _firstFree = Occupied;
    }
}
