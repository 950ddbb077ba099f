namespace Ellatix.VulkanApi.Abstractions;

/// <summary>
/// Entry point for building a StagingPool from a buffer allocator, because the constructor is
/// internal.
/// </summary>
public static class StagingPoolExtensions
{
    /// <summary>
    /// Creates a new staging POOL that can be used to upload data to the GPU.
    /// This can allocate buffers and command buffer for you, and submit them to
    /// the GPU.
    /// </summary>
    /// <param name="inAllocator">Buffer allocator.</param>
    /// <param name="inQueue">Device queue.</param>
    /// <param name="inInitialCommandBufferCount">The initial count of command buffers to allocate.</param>
    /// <param name="inLevel">The level of command buffers.</param>
    public static StagingPool CreateStagingPool(this IBufferAllocator inAllocator, Queue inQueue, int inInitialCommandBufferCount = 1, VkCommandBufferLevel inLevel = VkCommandBufferLevel.Primary)
    {
        // The pool takes its device from the allocator, so the queue must belong to that same
        // device.
        return new StagingPool(inAllocator, inQueue, inInitialCommandBufferCount, inLevel);
    }
}
