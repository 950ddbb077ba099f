namespace Ellatix.VulkanApi.Abstractions;

/// <summary>Suballocator over a single backing <see cref="BufferPartitionInfo" />.</summary>
public interface IBufferPartitioner
{
    /// <summary>The buffer this partitioner subdivides.</summary>
    BufferPartitionInfo BackingPartition { get; protected set; }

    /// <summary>Reset all state, treating the entire backing partition as available.</summary>
    void Reset(BufferPartitionInfo info);

    /// <summary>Carve out a new sub-region; returns <c>false</c> when no space remains.</summary>
    bool TryCreatePartition(BufferPartitionInfo.CreateInfo createInfo, out BufferPartitionInfo partition);
}
