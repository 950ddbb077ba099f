/*
 * Creates a DeviceEx by passing the physical device and the create info to its constructor.
 */
namespace Ellatix.VulkanApi.Abstractions;

public static class PhysicalDeviceExtensions
{
    public static DeviceEx CreateDevice(this PhysicalDevice physicalDevice, DeviceEx.CreateInfo createInfo)
    {
        return new DeviceEx(physicalDevice, createInfo);
    }
}
