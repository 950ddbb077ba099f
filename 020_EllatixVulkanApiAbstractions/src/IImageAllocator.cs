namespace Ellatix.VulkanApi.Abstractions;

/// <summary>Allocator that owns Vulkan image objects together with backing memory.</summary>
public interface IImageAllocator : IAllocator
{
    /// <summary>Create and allocate a new image.</summary>
    ImageAllocationInfo AllocateImage(in string name, in VkImageCreateInfo imageCreateInfo, in AllocationInfo.CreateInfo allocateCreateInfo);

    /// <summary>Destroy an image allocation previously returned by <see cref="AllocateImage" />.</summary>
    void FreeAllocation(in ImageAllocationInfo inAllocation);
}
