/*
 * Exposes the Vulkan buffer behind a fixed allocator, plus a shadow bucket handle.
 */
using Ellatix.VulkanApi;

namespace RenderCore.Systems;

public interface ITransientBuffer : IFixedAllocator
{
    VkBuffer Buffer { get; }
}

public struct ShadowBucketHandle
{
    public int Handle;
}
