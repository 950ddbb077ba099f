namespace Ellatix.VulkanApi.Abstractions;

/// <summary>A <see cref="IBufferPartitioner" /> whose partitions can be freed and reused.</summary>
public interface IRecycleBufferPartitioner : IBufferPartitioner
{
    /// <summary>Mark a previously-created partition as no longer in use.</summary>
    void FreePartition(in BufferPartitionInfo inAllocation);
}
