using Ellatix.Collections;

namespace Ellatix.VulkanApi.Abstractions;

/// <summary>
/// Represents a texture array allocator
/// </summary>
public class TextureArrayPartitioner : IRecycleImageViewPartitioner
{
    private readonly FreeListIndexPool _textureArraySlots;

    /// <inheritdoc/>
    public ImageViewPartitionInfo BackingPartition { get; set; }

    /// <summary>
    /// How many total slots are available
    /// </summary>
    public int TotalSlots => BackingPartition.LocalSubresourceRange.LayerCount;

    /// <summary>
    /// Creates a new array texture allocator
    /// </summary>
    /// <param name="backingPartition">The image to allocate from</param>
    public TextureArrayPartitioner(ImageViewPartitionInfo backingPartition)
    {
        BackingPartition = backingPartition;
        // Each array layer of the backing partition is one slot, so the pool capacity equals its
        // layer count.
        _textureArraySlots = new FreeListIndexPool(backingPartition.LocalSubresourceRange.LayerCount, false);
    }

    /// <inheritdoc/>
    public bool TryCreatePartition(in ImageViewPartitionInfo.CreateInfo createInfo, out ImageViewPartitionInfo partition)
    {
        // Check that the width and height of the texture is within bounds
        if (createInfo.Extent.Width > BackingPartition.Extent.Width ||
            createInfo.Extent.Height > BackingPartition.Extent.Height ||
            createInfo.Extent.Depth > BackingPartition.Extent.Depth)
        {
            // A texture may be smaller than a layer but never larger, and it is placed at the
            // offset of the backing partition.
            throw new ArgumentException("Extent mismatch");
        }

        if (createInfo.LayerCount > 1)
        {
            // Zero is also accepted here, and the result still always uses exactly one layer.
            throw new ArgumentException("ArraySlots must be 1");
        }

        if (!TryAllocateSlot(out var slot))
        {
            partition = default;
            return false;
        }

        partition = BackingPartition with
        {
            Partitioner = this,
            Extent = createInfo.Extent,
            ArrayCount = 1,
            ArrayOffset = BackingPartition.ArrayOffset + slot
        };

        return true;
    }

    /// <summary>
    /// Tries to allocate a new slot in the texture array
    /// </summary>
    public bool TryAllocateSlot(out int slot)
    {
        return _textureArraySlots.TryAdd(out slot);
    }

    /// <inheritdoc/>
    public void FreePartition(in ImageViewPartitionInfo inAllocation)
    {
        // The partition's absolute layer is turned back into a slot index, so it must be freed
        // while the same backing partition is set.
        FreeSlot(inAllocation.ArrayOffset - BackingPartition.ArrayOffset);
    }

    /// <summary>
    /// Frees a slot in the texture array
    /// </summary>
    public void FreeSlot(int slot)
    {
        _textureArraySlots.Remove(slot);
    }

    /// <summary>
    /// Clears the texture array
    /// </summary>
    public void Reset(ImageViewPartitionInfo info)
    {
        BackingPartition = info;
        // Clearing first frees every slot, then the capacity follows the layer count of the new
        // backing partition.
        _textureArraySlots.Clear();
        _textureArraySlots.Capacity = BackingPartition.LocalSubresourceRange.LayerCount;
    }

    /// <inheritdoc/>
    void IRecycleImageViewPartitioner.FreePartition(in ImageViewPartitionInfo inAllocation)
    {
        FreePartition(in inAllocation);
    }

    /// <inheritdoc/>
    bool IImageViewPartitioner.TryCreatePartition(in ImageViewPartitionInfo.CreateInfo createInfo, out ImageViewPartitionInfo partition)
    {
        return TryCreatePartition(in createInfo, out partition);
    }
}
