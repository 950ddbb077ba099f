namespace Ellatix.VulkanApi.Abstractions;

/// <summary>Suballocator over a single backing <see cref="ImageViewPartitionInfo" />.</summary>
public interface IImageViewPartitioner
{
    /// <summary>The image view this partitioner subdivides.</summary>
    ImageViewPartitionInfo BackingPartition { get; protected set; }

    /// <summary>Reset all state, treating the entire backing partition as available.</summary>
    void Reset(ImageViewPartitionInfo info);

    /// <summary>Carve out a new sub-region; returns <c>false</c> when no space remains.</summary>
    bool TryCreatePartition(in ImageViewPartitionInfo.CreateInfo createInfo, out ImageViewPartitionInfo partition);
}
