/*
 * Carries the native VMA allocator handle used for interop calls.
 */
namespace Ellatix.VulkanApi.Vma;

public interface IVmaAllocator
{
    VmaAllocatorHandle                  VkHandle { get; }
}
