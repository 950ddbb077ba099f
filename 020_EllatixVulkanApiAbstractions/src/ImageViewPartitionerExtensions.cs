namespace Ellatix.VulkanApi.Abstractions;

/// <summary>
/// Extension methods for an image partitioner
/// </summary>
public static class ImageViewPartitionerExtensions
{
    /// <summary>
    /// Creates a new image from this allocator
    /// </summary>
    public static ImageViewPartitionInfo CreatePartition<T>(this T partitioner, in ImageViewPartitionInfo.CreateInfo createInfo) where T : IImageViewPartitioner
    {
        // A full partitioner is reported as an exception here; call TryCreatePartition directly to
        // handle that case without one.
        if (partitioner.TryCreatePartition(in createInfo, out var partition) == false)
        {
            throw new OutOfMemoryException("Failed to create partition");
        }

        return partition;
    }
}
