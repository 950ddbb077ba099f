using Ellatix;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace RenderCore;

public static class DescriptorSetWrapperExtensions
{
    /// <summary>
    /// Binds the wrapper's set at the given set number, with its dynamic offset when it has one.
    /// </summary>
    public static void BindDescriptorSet(this CommandBuffer inCommandBuffer, VkPipelineBindPoint inPipelineBindPoint, VkPipelineLayout inLayout, int inSet, IDescriptorSetWrapper inWrapper)
    {
        if (inWrapper.DescriptorDynamicOffset is { } offset)
        {
            inCommandBuffer.BindDescriptorSet(inPipelineBindPoint, inLayout, inSet, inWrapper.DescriptorSet, [(ByteSize32)offset]);
        }
        else
        {
            inCommandBuffer.BindDescriptorSet(inPipelineBindPoint, inLayout, inSet, inWrapper.DescriptorSet);
        }
    }
}
