using System;
using Core;
using Ellatix.Collections;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN;

/// <summary>
/// Keeps objects of one kind (materials, for instance) in a single host-visible storage buffer
/// that shaders index: each object takes a free slot, and its asset ref carries the slot index.
/// </summary>
public abstract class GpuObjectSystem<T> : AssetManager<GpuObjectAssetRef>, IHandleManager<int>, IDisposable
    where T : unmanaged
{
    private readonly FreeListIndexPool _slots;
    private readonly MappedMemory _mapped;

    /// <summary>
    /// The buffer of every slot; it does not grow.
    /// </summary>
    public readonly BufferEx BigBuffer;

    protected GpuObjectSystem(RenderCore.IGlobalRenderSystem rs, int capacity) : base(capacity)
    {
        _slots = new FreeListIndexPool(capacity, allowResize: false);
        BigBuffer = rs.Globals.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = $"{GetType().Name} Buffer",
            BufferSize = ByteSize.Of<T>(capacity),
            BufferUsage = VkBufferUsageFlags.StorageBuffer,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
        });
        _mapped = BigBuffer.Map();
    }

    /// <summary>
    /// Writes the object into a free slot and returns the slot's index; throws when all are taken.
    /// </summary>
    public int SendToBuffer(in T data)
    {
        if (!_slots.TryAdd(out var index))
        {
            throw new InvalidOperationException($"{GetType().Name}: all {_slots.Capacity} slots are in use");
        }

        _mapped.AsSpan<T>()[index] = data;
        return index;
    }

    /// <summary>
    /// Stores the object under the name, so GetOrLoad finds it; false when the name is taken.
    /// </summary>
    public bool CreateObject(AssetName name, in T data)
    {
        if (AssetMap.ContainsKey(name))
        {
            return false;
        }

        var objectRef = new GpuObjectAssetRef(name, this, SendToBuffer(data));
        if (!TryAdd(objectRef))
        {
            objectRef.Dispose();
            return false;
        }

        return true;
    }

    public void Free(int handle) => _slots.Remove(handle);

    public virtual void Dispose()
    {
        DisposeAll();
        _mapped.Dispose();
        BigBuffer.Dispose();
    }
}
