/*
 * Adds the instance's surface destroy call, casting the table's function address to an unmanaged
 * pointer and passing the allocator through.
 */
namespace Ellatix.VulkanApi;

public static unsafe partial class VkInstanceExtensions
{
    public static void DestroySurfaceKHR(this VulkanHandleWrapper<VkInstance, VkInstance.FunctionTable> handle, VkSurfaceKHR surface, VkAllocator? allocator = null) =>
        ((delegate* unmanaged<VkInstance, VkSurfaceKHR, VkAllocationCallbacks*, void>)handle.Functions.vkDestroySurfaceKHR.Invoke)(handle.Handle, surface, allocator.AsPointer());
}
