using Ellatix.Numerics;

namespace Ellatix.VulkanApi.Abstractions;

/// <summary>
/// Extension methods for buffer partitioners
/// </summary>
public static class BufferPartitionerExtensions
{
    /// <summary>
    /// Creates a new partition
    /// </summary>
    public static BufferPartitionInfo CreatePartition<T>(this T partitioner, in BufferPartitionInfo.CreateInfo createInfo) where T : IBufferPartitioner
    {
        // A false result means the backing partition has too little space left; it is reported as
        // an exception here, so callers that can recover should use TryCreatePartition instead.
        if (partitioner.TryCreatePartition(createInfo, out var partition) == false)
        {
            throw new OutOfMemoryException("Failed to create partition");
        }

        return partition;
    }

    /// <summary>
    /// Resets a partitioner.
    /// Can be used to re-assign a new backing partition.
    /// </summary>
    public static void Reset(this IBufferPartitioner partitioner)
    {
        // Passing the current backing partition rewinds the partitioner in place, so every
        // partition handed out earlier may be handed out again.
        partitioner.Reset(partitioner.BackingPartition);
    }
}

/// <summary>
/// A simple linear buffer partitioner
/// </summary>
public class LinearBufferPartitioner : IBufferPartitioner, Ellatix.Memory.ISize
{
    /// <summary>
    /// The alignment of the buffer
    ///
    /// If the alignment is 0, the alignment is ignored
    /// </summary>
    public readonly ByteSize Alignment;

    /// <summary>
    /// Creates a new linear buffer partitioner
    /// </summary>
    /// <param name="backingPartition">The partition to allocate from</param>
    /// <param name="alignment">The free space alignment</param>
    public LinearBufferPartitioner(BufferPartitionInfo backingPartition, ByteSize alignment = default)
    {
        // Zero alignment turns off both this check and the size rounding in TryCreatePartition.
        Alignment = alignment;
        BackingPartition = backingPartition;

        // Check that the partition is aligned to the alignment
        if ((ulong)Alignment > 0 && GetAlignedOffset(Alignment, backingPartition.BindOffset) != backingPartition.BindOffset)
        {
            // The rounding uses a bit mask, so a non-zero alignment is assumed to be a power of
            // two; with alignment 256, a BindOffset of 512 passes and 600 throws.
            throw new Exception("Invalid alignment of backing buffer partition");
        }
    }

    /// <inheritdoc/>
    public BufferPartitionInfo BackingPartition { get; set; }

    /// <summary>
    /// How capacity of the partition
    /// </summary>
    public ByteSize Capacity => BackingPartition.PartitionSize;

    /// <summary>
    /// The current offset into the partition
    ///
    /// Should be a multiple of the alignment
    /// </summary>
    public ByteSize CurrentOffset { get; private set; }

    /// <inheritdoc/>
    int Ellatix.Memory.ISize.Size => (int)Capacity;

    /// <inheritdoc/>
    public ByteSize FreeSpace => Capacity - CurrentOffset;

    /// <inheritdoc/>
    public bool TryCreatePartition(BufferPartitionInfo.CreateInfo info, out BufferPartitionInfo partition)
    {
        // Only the size is rounded, so each offset stays aligned because every earlier size was
        // aligned and the offset starts at zero; with alignment 256, a request of 300 uses 512.
        var size = (ulong)Alignment > 0 ? GetAlignedOffset(Alignment, info.Size) : info.Size;
        // The rounded size is what must fit, so a request can fail even when the unrounded size
        // would still fit in FreeSpace.
        if ((ulong)(CurrentOffset + size) > (ulong)Capacity)
        {
            partition = default;
            return false;
        }

        var offset = CurrentOffset;
        CurrentOffset += size;
        // The returned offset is relative to the whole buffer, which is why the backing
        // partition's own offset is added.
        partition = new BufferPartitionInfo(this, BackingPartition.BufferInfo, offset + BackingPartition.PartitionOffset, size);

        return true;
    }

    /// <inheritdoc/>
    public void Reset(BufferPartitionInfo info)
    {
        BackingPartition = info;
        CurrentOffset = ByteSize.Zero;
    }

    /// <summary>
    /// Gets the aligned offset for the given alignment and offset
    /// </summary>
    public static ByteSize GetAlignedOffset(ByteSize alignment, ByteSize offset)
    {
        // Round up to the nearest multiple of the alignment
        return ByteSize.Of(((ulong)offset + (ulong)alignment - 1) & ~((ulong)alignment - 1));
    }
}
