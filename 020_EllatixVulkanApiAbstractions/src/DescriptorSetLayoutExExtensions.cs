/*
 * Creates a DescriptorSetLayoutEx from a Device; the optional allocator is kept for its
 * destruction.
 */
namespace Ellatix.VulkanApi.Abstractions;

public static class DescriptorSetLayoutExExtensions
{
    public static DescriptorSetLayoutEx CreateDescriptorSetLayout(this Device device, DescriptorSetLayoutEx.CreateInfo createInfo,
        VkAllocator allocator = null)
    {
        return new DescriptorSetLayoutEx(device, createInfo, allocator);
    }
}
