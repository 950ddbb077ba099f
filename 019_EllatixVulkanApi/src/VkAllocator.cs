namespace Ellatix.VulkanApi;

/// <summary>
/// Host allocation callbacks handed to the create and destroy commands; a null allocator lets the
/// driver allocate on its own.
/// </summary>
public sealed unsafe class VkAllocator(VkAllocationCallbacks* callbacks)
{
    public static readonly VkAllocator? Null = null;

    public VkAllocationCallbacks* Callbacks { get; } = callbacks;
}

internal static unsafe class VkAllocatorExtensions
{
    public static VkAllocationCallbacks* AsPointer(this VkAllocator? allocator) => allocator is null ? null : allocator.Callbacks;
}
