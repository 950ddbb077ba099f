/*
 * Keeps a fixed pool of emitter slots, and each slot reserves MaxParticlesPerEmitter entries in
 * one device-local particle state buffer. Per frame in flight it also holds a render output
 * buffer, a mapped emitter parameter buffer and a mapped staging buffer. Callers take a slot with
 * AcquireSlot, queue new particles against that slot, and write emitter parameters through the
 * span for the current frame. Queued spawns are ordered by the comparison, and copy regions use
 * the same byte offset in staging and state, so the staging buffer mirrors the state layout.
 */
using System;
using System.Collections.Generic;
using Ellatix;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN.Rendering.Particles;

/// <summary>
///     GPU buffer pool for particle state and render buffers.
/// </summary>
public partial class ParticleDataBuffer<TUpdate, TRender> : IDisposable
    where TUpdate : unmanaged, IParticleUpdateData
    where TRender : unmanaged, IParticleRenderData
{
    /// <summary>
    ///     Fixed per-emitter particle slot size.
    /// </summary>
    public readonly int MaxParticlesPerEmitter;

    /// <summary>
    ///     GPU-local update buffer.
    /// </summary>
    public readonly BufferEx ParticleStateBuffer;

    /// <summary>
    ///     GPU-local render output buffers.
    /// </summary>
    public readonly BufferEx[] ParticleRenderBuffers;

    /// <summary>
    ///     Mapped persistent CPU-visible emitter parameter buffers.
    /// </summary>
    public readonly BufferEx[] EmitterParamsBuffers;

    /// <summary>
    /// One per frame in flight, mapped once in the constructor, and indexed the same way as
    /// EmitterParamsBuffers.
    /// </summary>
    private readonly MappedMemory[] _emitterParamsMaps;

    /// <summary>
    ///     Per slot occupancy flags; index == slot.
    /// </summary>
    private readonly bool[] _emitterSlots;

    /// <summary>
    ///     Mapped CPU-visible copy source buffers.
    /// </summary>
    private readonly BufferEx[] _stagingBuffers;

    /// <summary>
    /// One per frame in flight, mapped in the constructor, and paired by index with
    /// _stagingBuffers.
    /// </summary>
    private readonly MappedMemory[] _stagingMaps;

    /// <summary>
    ///     Pending new-particle writes.
    /// </summary>
    private readonly List<PendingSpawn> _pendingSpawns;

    /// <summary>
    ///     VkBufferCopy region store to avoid allocation each frame.
    /// </summary>
    private readonly List<VkBufferCopy> _copyRegions;

    /// <summary>
    ///     Emitter slot count.
    /// </summary>
    public int Capacity => _emitterSlots.Length;

    /// <summary>
    ///     Total allocated particle-state slots.
    /// </summary>
    public int AllocatedParticleCount => MaxParticlesPerEmitter * Capacity;

    /// <summary>
    /// Example: 64 emitters with 256 particles each gives AllocatedParticleCount 16384, so a
    /// 112-byte TUpdate needs a 1,835,008-byte state buffer and the same for each staging buffer.
    /// </summary>
    public ParticleDataBuffer(RenderCore.IGlobalRenderSystem renderSystem, int emitterCapacity, int maxParticlesPerEmitter)
    {
        // This field and _emitterSlots must be set before any buffer is created, because
        // AllocatedParticleCount reads both of them.
        MaxParticlesPerEmitter = maxParticlesPerEmitter;

        _emitterSlots = new bool[emitterCapacity];
        _pendingSpawns = new List<PendingSpawn>(emitterCapacity);
        _copyRegions = new List<VkBufferCopy>(emitterCapacity);

        var allocator = renderSystem.DeviceContext.Allocator;
        // The frame count comes from the global renderer, not from renderSystem, and it sets the
        // length of every per-frame array.
        var frames = Program.GetRenderer().MaxFramesInFlight;

        const MemoryPreference StoragePreference = MemoryPreference.PreferGpu;
        const VkMemoryPropertyFlags StorageRequired = VkMemoryPropertyFlags.DeviceLocal;

        // Only one state buffer is shared by all frames. TransferDst lets it receive copies from
        // the staging buffers.
        ParticleStateBuffer = allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = $"{nameof(ParticleStateBuffer)}",
            BufferSize = ByteSize.Of<TUpdate>(AllocatedParticleCount),
            BufferUsage = VkBufferUsageFlags.TransferDst | VkBufferUsageFlags.StorageBuffer,
            AllocPreference = StoragePreference,
            AllocRequiredProperties = StorageRequired
        });

        ParticleRenderBuffers = new BufferEx[frames];

        for (int i = 0; i < frames; i++)
        {
            ParticleRenderBuffers[i] = allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = $"ParticleRenderBuffer[{i}]",
                BufferSize = ByteSize.Of<TRender>(AllocatedParticleCount),
                BufferUsage = VkBufferUsageFlags.StorageBuffer,
                AllocPreference = StoragePreference,
                AllocRequiredProperties = StorageRequired,
            });
        }

        EmitterParamsBuffers = new BufferEx[frames];
        _emitterParamsMaps = new MappedMemory[frames];

        for (int i = 0; i < frames; i++)
        {
            // HostCoherent memory makes CPU writes through the mapped span visible to the device
            // without an explicit flush. The buffer holds one GpuEmitterParams entry per slot.
            EmitterParamsBuffers[i] = allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = $"ParticleEmitterParamsBuffer[{i}]",
                BufferSize = ByteSize.Of<GpuEmitterParams>(emitterCapacity),
                BufferUsage = VkBufferUsageFlags.StorageBuffer,
                AllocPreference = MemoryPreference.PreferGpu,
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
            });
            _emitterParamsMaps[i] = EmitterParamsBuffers[i].Map();
        }

        _stagingBuffers = new BufferEx[frames];
        _stagingMaps = new MappedMemory[frames];

        for (int i = 0; i < frames; i++)
        {
            // The staging buffer has the same size as the state buffer, so a particle index gives
            // the same byte offset in both.
            _stagingBuffers[i] = allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = $"ParticleStateStagingBuffer[{i}]",
                BufferSize = ByteSize.Of<TUpdate>(AllocatedParticleCount),
                BufferUsage = VkBufferUsageFlags.TransferSrc,
                AllocPreference = MemoryPreference.PreferGpu,
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
            });
            _stagingMaps[i] = _stagingBuffers[i].Map();
        }
    }

    /// <returns>Slot index.</returns>
    public int AcquireSlot()
    {
        // A linear scan returns the lowest free slot. For example, with slots [true, false, true]
        // it returns 1.
        for (int i = 0; i < _emitterSlots.Length; i++)
        {
            if (_emitterSlots[i]) continue;
            _emitterSlots[i] = true;
            return i;
        }

        // The pool never grows, so it throws once every slot is in use.
        throw new InvalidOperationException(
            $"ParticleBufferPool: No available slots (capacity {_emitterSlots.Length}). Increase pool capacity.");
    }

    /// <summary>
    /// Clearing a slot that is already free has no effect. An index outside 0..Capacity-1 throws
    /// from the array access.
    /// </summary>
    public void ReleaseSlot(int slot) => _emitterSlots[slot] = false;

    internal void QueueParticleCreation(int slotIndex, int particleIndex, TUpdate data)
        => _pendingSpawns.Add(new PendingSpawn(slotIndex, particleIndex, data));

    /// <summary>
    /// The span is backed by the frame's mapped memory, so writes go straight to that frame's
    /// parameter buffer.
    /// </summary>
    internal Span<GpuEmitterParams> GetEmitterParamsSpan(int frameIndex) => _emitterParamsMaps[frameIndex].AsSpan<GpuEmitterParams>();

    /// <summary>
    ///     Inserts a copy region to the end of the copy region store.
    /// </summary>
    private void AddCopyRegion(int firstIndex, int count) => _copyRegions.Add(new VkBufferCopy
    {
        SrcOffset = ByteSize.Of<TUpdate>(firstIndex),
        DstOffset = ByteSize.Of<TUpdate>(firstIndex),
        Size = ByteSize.Of<TUpdate>(count),
    });

    /// <summary>
    /// Orders spawns by emitter and then by particle index. For example, (2,5), (1,9), (1,3) sorts
    /// to (1,3), (1,9), (2,5).
    /// </summary>
    private static readonly Comparison<PendingSpawn> _spawnSlotOrder =
        (a, b) =>
        {
            int c = a.EmitterIndex.CompareTo(b.EmitterIndex);
            return c != 0 ? c : a.ParticleIndex.CompareTo(b.ParticleIndex);
        };

    private readonly struct PendingSpawn(int emitterIndex, int particleIndex, TUpdate data)
    {
        public readonly int EmitterIndex = emitterIndex;
        public readonly int ParticleIndex = particleIndex;
        public readonly TUpdate Data = data;
    }
}
