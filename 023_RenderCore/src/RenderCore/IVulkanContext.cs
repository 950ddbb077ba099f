/*
 * Gives access to the Vulkan device, its main queue, the physical device, a settable allocator and
 * the render context; device features and limits are returned by reference.
 */
using Ellatix.Memory;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN;

namespace RenderCore;

public interface IVulkanContext
{
    Queue MainQueue { get; }
    DeviceEx Device { get; }

    DorderenVmaAllocator Allocator { get; set; }

    PhysicalDevice PhysicalDevice { get; }
    IRenderContext RenderContext { get; }

    ref VkPhysicalDeviceFeatures GetFeatures();
    ref VkPhysicalDeviceLimits GetLimits();
}
