/*
 * Wraps a native VMA allocator pointer; a zero value counts as null.
 */
namespace Ellatix.VulkanApi.Vma;

public readonly struct VmaAllocatorHandle(nint handle)
{
    public VkObjectType VkObjectType => VkObjectType.Unknown;
    public nint VkHandle { get; } = handle;

    public bool IsNull()
    {
        return VkHandle == 0;
    }
}
