/*
 * Creates a logical device by passing the caller's features structure as the create info's Next
 * chain.
 */
using System;
using System.Collections.Generic;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace Core;

public static class PhysicalDeviceExtensions
{
    public static DeviceEx CreateDevice(this PhysicalDevice physicalDevice, ref VkPhysicalDeviceFeatures2 features,
        ReadOnlySpan<VkDeviceQueueCreateInfo> queueCreateInfos, HashSet<string> enabledExtensionNames)
    {
        unsafe
        {
            // Pinning keeps the pointer stored in Next valid, but only inside this block, so the
            // device must be created here.
            fixed (VkPhysicalDeviceFeatures2* ptr = &features)
            {
                var createInfo = new DeviceEx.CreateInfo
                {
                    QueueCreateInfos = queueCreateInfos, Extensions = enabledExtensionNames, Next = (void*)ptr,
                };

                // Fully qualified because the bare class name would refer to this class.
                return Ellatix.VulkanApi.Abstractions.PhysicalDeviceExtensions.CreateDevice(physicalDevice, createInfo);
            }
        }
    }
}
