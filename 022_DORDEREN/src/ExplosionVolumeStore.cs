using System;
using System.Collections.Generic;

namespace DORDEREN;

/// <summary>
/// The live explosion volumes in spawn order, oldest first, at most Capacity of them.
/// </summary>
public class ExplosionVolumeStore
{
    public const int DEFAULT_CAPACITY = 64;

    private readonly List<ExplosionVolume> _volumes = [];

    public int Capacity { get; private set; } = DEFAULT_CAPACITY;
    public int Count => _volumes.Count;
    public ExplosionVolume this[int index] => _volumes[index];

    /// <summary>
    /// A full store drops its oldest volume to make room.
    /// </summary>
    public void Add(ExplosionVolume volume)
    {
        if (Capacity <= 0) return;
        if (_volumes.Count >= Capacity) _volumes.RemoveAt(0);
        _volumes.Add(volume);
    }

    public void RemoveAt(int index) => _volumes.RemoveAt(index);

    /// <summary>
    /// Lowering the capacity drops the oldest volumes beyond it.
    /// </summary>
    public void SetCapacity(int capacity)
    {
        Capacity = Math.Max(capacity, 0);
        if (_volumes.Count > Capacity) _volumes.RemoveRange(0, _volumes.Count - Capacity);
    }

    public void Clear() => _volumes.Clear();
}
