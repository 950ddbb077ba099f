/*
 * Lets descriptor pools be created, and sets allocated and freed, through calls on a Device. Each
 * method forwards to the DescriptorPoolEx, which does the counting and the Vulkan calls.
 */
using System.Diagnostics.CodeAnalysis;

namespace Ellatix.VulkanApi.Abstractions;

[SuppressMessage("ReSharper", "RedundantOverflowCheckingContext")]
public static class DescriptorPoolExExtensions
{
    /// <summary>
    /// The allocator, null by default, is kept by the pool and used again when it is destroyed.
    /// </summary>
    public static DescriptorPoolEx CreateDescriptorPool(this Device device, DescriptorPoolEx.CreateInfo createInfo, VkAllocator allocator = null)
    {
        return new DescriptorPoolEx(device, createInfo, allocator);
    }

    /// <summary>
    /// Throws the pool's exceptions when the pool lacks room for the layout.
    /// </summary>
    public static VkDescriptorSet AllocateDescriptorSet(this Device inDevice, DescriptorPoolEx inDescriptorPool,
        DescriptorSetLayoutEx inDescriptorSetLayout)
    {
        return inDescriptorPool.AllocateDescriptorSet(inDescriptorSetLayout);
    }

    public static void AllocateDescriptorSets(this Device inDevice, DescriptorPoolEx inDescriptorPool,
        Span<DescriptorSetLayoutEx> inDescriptorSetLayouts, Span<VkDescriptorSet> outDescriptorSets)
    {
        inDescriptorPool.AllocateDescriptorSets(inDescriptorSetLayouts, outDescriptorSets);
    }

    public static void AllocateDescriptorSets(this Device inDevice, DescriptorPoolEx inDescriptorPool,
        DescriptorSetLayoutEx inDescriptorSetLayout, Span<VkDescriptorSet> outDescriptorSets)
    {
        inDescriptorPool.AllocateDescriptorSets(inDescriptorSetLayout, outDescriptorSets);
    }

    /// <summary>
    /// A one-element stack span sends the single set through the same checked path as a batch.
    /// </summary>
    public static void FreeDescriptorSet(this Device inDevice, DescriptorPoolEx inDescriptorPool, VkDescriptorSet inDescriptorSet)
    {
        inDescriptorPool.FreeDescriptorSets(stackalloc[] { inDescriptorSet });
    }

    public static void FreeDescriptorSets(this Device inDevice, DescriptorPoolEx inDescriptorPool, Span<VkDescriptorSet> inDescriptorSets)
    {
        inDescriptorPool.FreeDescriptorSets(inDescriptorSets);
    }
}
