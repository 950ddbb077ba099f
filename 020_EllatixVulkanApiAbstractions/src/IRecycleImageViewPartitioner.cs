namespace Ellatix.VulkanApi.Abstractions;

/// <summary>A <see cref="IImageViewPartitioner" /> whose partitions can be freed and reused.</summary>
public interface IRecycleImageViewPartitioner : IImageViewPartitioner
{
    /// <summary>Mark a previously-created partition as no longer in use.</summary>
    void FreePartition(in ImageViewPartitionInfo inAllocation);
}
