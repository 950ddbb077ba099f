using System;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN.Rendering;

/// <summary>
/// A growing array of equal-sized elements in host-visible, mapped device memory: the host appends
/// bytes, the GPU reads them as storage, vertex or indirect-command data. Growing moves the
/// elements into a larger buffer and records the renderer's frame in FullLastFrameMoved, so
/// descriptor sets written before the move can be rewritten.
/// </summary>
public sealed class DeviceVector : IDisposable
{
    private readonly ByteSize _elementSize;
    private BufferEx _buffer;
    private MappedMemory _memory;
    private ElementCount _capacity;

    public DeviceVector(ByteSize elementSize, ElementCount initialCapacity)
    {
        _elementSize = elementSize;
        Allocate(initialCapacity);
    }

    /// <summary>
    /// Number of elements added since the last Clear.
    /// </summary>
    public ElementCount ElementCount { get; private set; }

    /// <summary>
    /// Renderer frame count at the last move to a new buffer; zero until the first move.
    /// </summary>
    public ulong FullLastFrameMoved { get; private set; }

    public VkBuffer VkBuffer => _buffer.VkBuffer;

    /// <summary>
    /// The elements start at the beginning of the buffer.
    /// </summary>
    public ByteSize Offset => ByteSize.Zero;

    /// <summary>
    /// The whole buffer, so descriptors stay valid while elements are added up to the capacity.
    /// </summary>
    public ByteSize Range => _buffer.BufferSize;

    public VkDescriptorBufferInfo VkDescriptorBufferInfo => new()
    {
        Buffer = VkBuffer,
        Offset = Offset,
        Range = Range,
    };

    /// <summary>
    /// Appends whole elements; the byte count must be a multiple of the element size.
    /// </summary>
    public void Add(ReadOnlySpan<byte> inBytes)
    {
        var count = (ElementCount)(inBytes.Length / (int)_elementSize.Bytes);
        if (ElementCount + count > _capacity)
        {
            Grow(ElementCount + count);
        }

        inBytes.CopyTo(_memory.AsSpan().Slice((int)(_elementSize * ElementCount).Bytes));
        ElementCount += count;
    }

    public void Clear() => ElementCount = 0;

    public void Dispose()
    {
        _memory.Dispose();
        _buffer.Dispose();
    }

    private void Grow(ElementCount inRequired)
    {
        var oldBuffer = _buffer;
        var oldMemory = _memory;
        var used = (int)(_elementSize * ElementCount).Bytes;

        Allocate(ElementCount.New(Math.Max((int)_capacity * 2, (int)inRequired)));
        oldMemory.AsSpan()[..used].CopyTo(_memory.AsSpan());

        // The old buffer belongs to this frame slot only, whose previous use the GPU has finished.
        oldMemory.Dispose();
        oldBuffer.Dispose();
        FullLastFrameMoved = Program.GetRenderer().FrameCount;
    }

    private void Allocate(ElementCount inCapacity)
    {
        _capacity = inCapacity;
        _buffer = Program.GetRenderer().Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "DeviceVector",
            BufferSize = _elementSize * inCapacity,
            BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.VertexBuffer | VkBufferUsageFlags.IndirectBuffer,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
        });
        _memory = _buffer.Map();
    }
}
