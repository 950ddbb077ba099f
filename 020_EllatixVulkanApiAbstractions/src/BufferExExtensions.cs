/*
 * Creates a BufferEx from create info; the buffer is allocated immediately through the given
 * allocator.
 */
using Vortice.Vulkan;

namespace Ellatix.VulkanApi.Abstractions;

public static class BufferExExtensions
{
    public static BufferEx CreateBuffer(this IBufferAllocator allocator, BufferEx.CreateInfo createInfo) =>
        new BufferEx(allocator, createInfo);
}
