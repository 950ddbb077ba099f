/*
 * Lets a type expose the Vulkan descriptor set layout it holds.
 */
using Ellatix.VulkanApi;

namespace RenderCore;

public interface IDescriptorSetLayoutWrapper
{
    public VkDescriptorSetLayout DescriptorSetLayout { get; }
}
