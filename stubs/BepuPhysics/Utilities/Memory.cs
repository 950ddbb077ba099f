// Stand-in for BepuUtilities.Memory (BepuUtilities is served by no package registry): pooled
// unmanaged buffers, only as far as the game and this stand-in use them.
using System.Runtime.InteropServices;

namespace BepuUtilities.Memory;

/// <summary>A span of unmanaged memory taken from a <see cref="BufferPool"/>.</summary>
public unsafe struct Buffer<T> where T : unmanaged
{
    internal T* Memory;
    private int _length;
    internal int Id;

    internal Buffer(T* memory, int length, int id)
    {
        Memory = memory;
        _length = length;
        Id = id;
    }

    public readonly int Length => _length;
    internal readonly bool Allocated => Memory != null;
    public readonly ref T this[int index] => ref Memory[index];
    internal readonly Span<T> AsSpan() => new(Memory, _length);
    internal readonly Buffer<T> Slice(int start, int count) => new(Memory + start, count, -1);
}

/// <summary>Hands out unmanaged buffers and frees them all on <see cref="Clear"/>.</summary>
public sealed unsafe class BufferPool
{
    private readonly Dictionary<int, nint> _taken = new();
    private int _nextId = 1;

    public BufferPool(int minimumBlockAllocationSize = 131072, int expectedPooledResourceCount = 16)
    {
    }

    public void Take<T>(int count, out Buffer<T> buffer) where T : unmanaged
    {
        var memory = (T*)NativeMemory.AllocZeroed((nuint)Math.Max(count, 1), (nuint)sizeof(T));
        _taken.Add(_nextId, (nint)memory);
        buffer = new Buffer<T>(memory, count, _nextId++);
    }

    internal void Return<T>(ref Buffer<T> buffer) where T : unmanaged
    {
        if (buffer.Allocated && _taken.Remove(buffer.Id, out var memory))
        {
            NativeMemory.Free((void*)memory);
        }

        buffer = default;
    }

    internal void Resize<T>(ref Buffer<T> buffer, int count) where T : unmanaged
    {
        Take<T>(count, out var larger);
        buffer.AsSpan()[..Math.Min(buffer.Length, count)].CopyTo(larger.AsSpan());
        Return(ref buffer);
        buffer = larger;
    }

    public void Clear()
    {
        foreach (var memory in _taken.Values)
        {
            NativeMemory.Free((void*)memory);
        }

        _taken.Clear();
    }
}

/// <summary>One <see cref="BufferPool"/> per worker thread.</summary>
public sealed class WorkerBufferPools : IDisposable
{
    private readonly BufferPool[] _pools;

    public WorkerBufferPools(int initialWorkerCount, int defaultBlockCapacity = 16384)
    {
        _pools = new BufferPool[initialWorkerCount];
        for (var i = 0; i < _pools.Length; i++)
        {
            _pools[i] = new BufferPool(defaultBlockCapacity);
        }
    }

    public void Dispose()
    {
        foreach (var pool in _pools)
        {
            pool.Clear();
        }
    }
}
