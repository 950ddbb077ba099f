/*
 * Wraps Vulkan descriptor set layouts and sets; a set can also carry an optional dynamic offset.
 */
using Ellatix;
using Ellatix.VulkanApi;

namespace RenderCore;

public interface IDescriptorSetLayoutWrapper
{
    VkDescriptorSetLayout DescriptorSetLayout { get; }
}

public interface IDescriptorSetWrapper : IDescriptorSetLayoutWrapper
{
    VkDescriptorSet DescriptorSet { get; }
    ByteSize? DescriptorDynamicOffset { get; }
}
