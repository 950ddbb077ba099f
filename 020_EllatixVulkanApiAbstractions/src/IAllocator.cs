/*
 * Exposes an allocator's device and native handle, and maps or unmaps allocation memory.
 */
using Ellatix.Pointers;

namespace Ellatix.VulkanApi.Abstractions;

public interface IAllocator
{
    Device GetDevice();
    VkAllocator VkAllocator { get; }
    Ptr MapMemory(in AllocationMapInfo allocationMapInfo);
    void UnmapMemory(in AllocationMapInfo allocationMapInfo);
}
