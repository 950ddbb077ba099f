using System.Runtime.CompilerServices;

namespace RenderCore.Systems;

/// <summary>
/// An array-based free-list index pool that can optionally auto-grow.
/// </summary>
public class ArrayFreeListIndexPool
{
    /// <summary>
    /// A value that represents an occupied slot.
    /// </summary>
    private const int Occupied = -1;
    
    /// <summary>
    /// An array of indices.
    /// </summary>
    private int[] _array;

    /// <summary>
    /// True if the slot is taken, false otherwise.
    /// </summary>
    private bool[] _occupied;

    /// <summary>
    /// Number of slots handed out so far.
    /// </summary>
    private int _count;
    
    /// <summary>
    /// If true, the array will resize to fit the capacity.
    /// </summary>
    public readonly bool AllowResize;

    /// <summary>
    /// The index of the first free slot, or <see cref="Occupied"/> if there is none.
    /// </summary>
    private int _firstFree = Occupied;
    
    /// <summary>
    /// Creates a new instance of this class.
    /// </summary>
    public ArrayFreeListIndexPool()
    {
        _array = Array.Empty<int>();
        _occupied = Array.Empty<bool>();
        AllowResize = true;
    }

    /// <summary>
    /// Creates a new instance of this class.
    /// </summary>
    /// <param name="capacity"></param>
    /// <param name="allowResize"></param>
    public ArrayFreeListIndexPool(int capacity, bool allowResize)
    {
        _array = new int[capacity];
        _occupied = new bool[capacity];
        Array.Fill(_array, Occupied);
        AllowResize = allowResize;
    }

    /// <summary>
    /// The current max capacity of this pool.
    /// </summary>
    public int Capacity
    {
        get => _array.Length;
        set
        {
            if (value <= _array.Length)
                return;

            var oldCapacity = _array.Length;
            Array.Resize(ref _array, value);
            Array.Resize(ref _occupied, value);
            Array.Fill(_array, Occupied, oldCapacity, value - oldCapacity);
        }
    }
    
    /// <summary>
    /// Gets or sets a value in the array.
    /// </summary>
    /// <param name="index"></param>
    public int this[int index]
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _array[index];
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _array[index] = value;
    }

    /// <summary>
    /// True if the element is currently free, false otherwise.
    /// </summary>
    /// <param name="index"></param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsEmpty(int index)
        => !_occupied[index];

    /// <summary>
    /// Tries to add a new element.
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    public bool TryAdd(out int index)
    {
        if (_firstFree != Occupied)
        {
            index = _firstFree;
            // Free slots form a linked list through _array: each free entry stores the next free
            // index, ending in Occupied.
            _firstFree = _array[index];
            _array[index] = Occupied;
            _occupied[index] = true;
            return true;
        }

        // Slots past _count have never been handed out and are used only after the free list is
        // empty.
        if (_count < _array.Length)
        {
            index = _count;
            _count++;
            _array[index] = Occupied;
            _occupied[index] = true;
            return true;
        }

        if (!AllowResize)
        {
            index = -1;
            return false;
        }

        var oldCapacity = _array.Length;
        // Growth starts at 4 and then doubles: 0 -> 4 -> 8 -> 16.
        var newCapacity = oldCapacity == 0 ? 4 : oldCapacity * 2;
        Array.Resize(ref _array, newCapacity);
        Array.Resize(ref _occupied, newCapacity);
        Array.Fill(_array, Occupied, oldCapacity, newCapacity - oldCapacity);

        index = _count;
        _count++;
        _array[index] = Occupied;
        _occupied[index] = true;
        return true;
    }

    /// <summary>
    /// Adds a new element.
    /// </summary>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException"></exception>
    public int Add()
    {
        if (!TryAdd(out var index))
            throw new InvalidOperationException("ArrayFreeListIndexPool is full and is not allowed to grow.");
        
        return index;
    }

    /// <summary>
    /// Removes an element at given index
    /// </summary>
    /// <param name="index"></param>
    public void Remove(int index)
    {
        // No occupied check: removing an index twice puts it on the free list twice, and it can
        // then be handed out twice.
        _array[index] = _firstFree;
        _occupied[index] = false;
        _firstFree = index;
    }

    /// <summary>
    /// Empties the pool.
    /// </summary>
    public void Clear()
    {
        // Resets the high-water mark, so growth from the Capacity setter and TryAdd is kept while
        // all slots count as never used.
        Array.Fill(_array, Occupied);
        Array.Clear(_occupied);
        _count = 0;
        _firstFree = Occupied;
    }
}
