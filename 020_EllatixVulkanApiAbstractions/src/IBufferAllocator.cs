namespace Ellatix.VulkanApi.Abstractions;

/// <summary>Allocator that owns Vulkan buffer objects together with backing memory.</summary>
public interface IBufferAllocator : IAllocator
{
    /// <summary>Create and allocate a new buffer.</summary>
    BufferAllocationInfo AllocateBuffer(in string name, in VkBufferCreateInfo bufferCreateInfo, in AllocationInfo.CreateInfo allocateCreateInfo);

    /// <summary>Destroy a buffer allocation previously returned by <see cref="AllocateBuffer" />.</summary>
    void FreeAllocation(in BufferAllocationInfo inAllocation);
}
