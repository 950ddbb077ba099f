/*
 * Holds, for each instance, the entry points of the Vulkan commands that are dispatched on an
 * instance or a physical device, each in a field whose type matches that command's signature. A
 * VkInstance value carries one table, and the physical devices enumerated from it reuse that same
 * table, so every physical-device query goes through pointers resolved for the parent instance.
 * The fields must be filled before any wrapper calls through them, and they stay usable only while
 * the instance lives. A command that exists both in core and as an extension, such as the
 * Features2 and Features2KHR pair, gets two fields because each name is looked up separately.
 */
namespace Ellatix.VulkanApi;

public readonly partial struct VkInstance
{
    /// <summary>
    /// Function pointer table of the instance-level commands the wrappers call, loaded through
    /// vkGetInstanceProcAddr. Physical devices share their instance's table.
    /// </summary>
    public struct FunctionTable
    {
        /// <summary>
        /// Once this has run, the instance and every object created from it are gone, so no other
        /// entry in the table may be called for that instance afterwards.
        /// </summary>
        public VkDestroyInstance vkDestroyInstance;
        /// <summary>
        /// Vulkan requires every surface to be destroyed through this before vkDestroyInstance is
        /// called on the instance it belongs to.
        /// </summary>
        public VkDestroySurfaceKHR vkDestroySurfaceKHR;
        /// <summary>
        /// Takes a physical device obtained from vkEnumeratePhysicalDevices; the commands of the
        /// new device are then resolved through vkGetDeviceProcAddr rather than through this table.
        /// </summary>
        public VkCreateDevice vkCreateDevice;
        /// <summary>
        /// Resolves commands for one VkDevice, so device calls go straight to that device's driver
        /// instead of passing through instance dispatch.
        /// </summary>
        public VkGetDeviceProcAddr vkGetDeviceProcAddr;
        /// <summary>
        /// Like the other enumerate and list queries here, this follows the Vulkan two-call
        /// convention: call once with a null array to get the count, then again with an array of
        /// that length; an array that is too short yields VK_INCOMPLETE.
        /// </summary>
        public VkEnumerateDeviceExtensionProperties vkEnumerateDeviceExtensionProperties;
        public VkEnumerateDeviceLayerProperties vkEnumerateDeviceLayerProperties;
        public VkEnumeratePhysicalDeviceGroups vkEnumeratePhysicalDeviceGroups;
        public VkEnumeratePhysicalDeviceQueueFamilyPerformanceCountersByRegionARM vkEnumeratePhysicalDeviceQueueFamilyPerformanceCountersByRegionARM;
        public VkEnumeratePhysicalDeviceQueueFamilyPerformanceQueryCountersKHR vkEnumeratePhysicalDeviceQueueFamilyPerformanceQueryCountersKHR;
        /// <summary>
        /// The driver decides the order of the returned physical devices, so code choosing one
        /// should test properties rather than take index 0.
        /// </summary>
        public VkEnumeratePhysicalDevices vkEnumeratePhysicalDevices;
        /// <summary>
        /// The display entries down to vkGetDisplayPlaneSupportedDisplaysKHR work on displays
        /// reached without a window system; the 2KHR forms take extensible structures with SType
        /// and Next.
        /// </summary>
        public VkGetDisplayModeProperties2KHR vkGetDisplayModeProperties2KHR;
        public VkGetDisplayModePropertiesKHR vkGetDisplayModePropertiesKHR;
        public VkGetDisplayPlaneCapabilities2KHR vkGetDisplayPlaneCapabilities2KHR;
        public VkGetDisplayPlaneCapabilitiesKHR vkGetDisplayPlaneCapabilitiesKHR;
        public VkGetDisplayPlaneSupportedDisplaysKHR vkGetDisplayPlaneSupportedDisplaysKHR;
        public VkGetPhysicalDeviceCalibrateableTimeDomainsKHR vkGetPhysicalDeviceCalibrateableTimeDomainsKHR;
        public VkGetPhysicalDeviceCooperativeMatrixFlexibleDimensionsPropertiesNV vkGetPhysicalDeviceCooperativeMatrixFlexibleDimensionsPropertiesNV;
        public VkGetPhysicalDeviceCooperativeMatrixPropertiesKHR vkGetPhysicalDeviceCooperativeMatrixPropertiesKHR;
        public VkGetPhysicalDeviceCooperativeMatrixPropertiesNV vkGetPhysicalDeviceCooperativeMatrixPropertiesNV;
        public VkGetPhysicalDeviceCooperativeVectorPropertiesNV vkGetPhysicalDeviceCooperativeVectorPropertiesNV;
        public VkGetPhysicalDeviceDisplayPlaneProperties2KHR vkGetPhysicalDeviceDisplayPlaneProperties2KHR;
        public VkGetPhysicalDeviceDisplayPlanePropertiesKHR vkGetPhysicalDeviceDisplayPlanePropertiesKHR;
        public VkGetPhysicalDeviceDisplayProperties2KHR vkGetPhysicalDeviceDisplayProperties2KHR;
        public VkGetPhysicalDeviceDisplayPropertiesKHR vkGetPhysicalDeviceDisplayPropertiesKHR;
        /// <summary>
        /// A core name and its KHR name behave the same; which one may be called depends on the
        /// instance version and the enabled extensions, not on this table.
        /// </summary>
        public VkGetPhysicalDeviceExternalBufferProperties vkGetPhysicalDeviceExternalBufferProperties;
        public VkGetPhysicalDeviceExternalBufferPropertiesKHR vkGetPhysicalDeviceExternalBufferPropertiesKHR;
        public VkGetPhysicalDeviceExternalFenceProperties vkGetPhysicalDeviceExternalFenceProperties;
        public VkGetPhysicalDeviceExternalFencePropertiesKHR vkGetPhysicalDeviceExternalFencePropertiesKHR;
        public VkGetPhysicalDeviceExternalImageFormatPropertiesNV vkGetPhysicalDeviceExternalImageFormatPropertiesNV;
        public VkGetPhysicalDeviceExternalSemaphoreProperties vkGetPhysicalDeviceExternalSemaphoreProperties;
        public VkGetPhysicalDeviceExternalSemaphorePropertiesKHR vkGetPhysicalDeviceExternalSemaphorePropertiesKHR;
        public VkGetPhysicalDeviceExternalTensorPropertiesARM vkGetPhysicalDeviceExternalTensorPropertiesARM;
        /// <summary>
        /// Fills only the fixed VkPhysicalDeviceFeatures block, while the Features2 entries also
        /// walk a Next chain of extension feature structures.
        /// </summary>
        public VkGetPhysicalDeviceFeatures vkGetPhysicalDeviceFeatures;
        public VkGetPhysicalDeviceFeatures2 vkGetPhysicalDeviceFeatures2;
        public VkGetPhysicalDeviceFeatures2KHR vkGetPhysicalDeviceFeatures2KHR;
        public VkGetPhysicalDeviceFormatProperties vkGetPhysicalDeviceFormatProperties;
        public VkGetPhysicalDeviceFormatProperties2 vkGetPhysicalDeviceFormatProperties2;
        public VkGetPhysicalDeviceFormatProperties2KHR vkGetPhysicalDeviceFormatProperties2KHR;
        public VkGetPhysicalDeviceFragmentShadingRatesKHR vkGetPhysicalDeviceFragmentShadingRatesKHR;
        public VkGetPhysicalDeviceImageFormatProperties vkGetPhysicalDeviceImageFormatProperties;
        public VkGetPhysicalDeviceImageFormatProperties2 vkGetPhysicalDeviceImageFormatProperties2;
        public VkGetPhysicalDeviceMemoryProperties vkGetPhysicalDeviceMemoryProperties;
        public VkGetPhysicalDeviceMemoryProperties2 vkGetPhysicalDeviceMemoryProperties2;
        public VkGetPhysicalDeviceMemoryProperties2KHR vkGetPhysicalDeviceMemoryProperties2KHR;
        public VkGetPhysicalDeviceMultisamplePropertiesEXT vkGetPhysicalDeviceMultisamplePropertiesEXT;
        public VkGetPhysicalDeviceOpticalFlowImageFormatsNV vkGetPhysicalDeviceOpticalFlowImageFormatsNV;
        /// <summary>
        /// Reports the regions of a surface that a present may touch, which is needed when a device
        /// group presents from several devices.
        /// </summary>
        public VkGetPhysicalDevicePresentRectanglesKHR vkGetPhysicalDevicePresentRectanglesKHR;
        public VkGetPhysicalDeviceProperties vkGetPhysicalDeviceProperties;
        public VkGetPhysicalDeviceProperties2 vkGetPhysicalDeviceProperties2;
        public VkGetPhysicalDeviceProperties2KHR vkGetPhysicalDeviceProperties2KHR;
        public VkGetPhysicalDeviceQueueFamilyDataGraphProcessingEnginePropertiesARM vkGetPhysicalDeviceQueueFamilyDataGraphProcessingEnginePropertiesARM;
        public VkGetPhysicalDeviceQueueFamilyDataGraphPropertiesARM vkGetPhysicalDeviceQueueFamilyDataGraphPropertiesARM;
        /// <summary>
        /// The index of the queue family chosen from these results is what later goes into
        /// VkCommandPoolCreateInfo.QueueFamilyIndex.
        /// </summary>
        public VkGetPhysicalDeviceQueueFamilyProperties vkGetPhysicalDeviceQueueFamilyProperties;
        public VkGetPhysicalDeviceQueueFamilyProperties2 vkGetPhysicalDeviceQueueFamilyProperties2;
        public VkGetPhysicalDeviceQueueFamilyProperties2KHR vkGetPhysicalDeviceQueueFamilyProperties2KHR;
        public VkGetPhysicalDeviceSparseImageFormatProperties vkGetPhysicalDeviceSparseImageFormatProperties;
        public VkGetPhysicalDeviceSparseImageFormatProperties2 vkGetPhysicalDeviceSparseImageFormatProperties2;
        public VkGetPhysicalDeviceSparseImageFormatProperties2KHR vkGetPhysicalDeviceSparseImageFormatProperties2KHR;
        public VkGetPhysicalDeviceSupportedFramebufferMixedSamplesCombinationsNV vkGetPhysicalDeviceSupportedFramebufferMixedSamplesCombinationsNV;
        public VkGetPhysicalDeviceSurfaceCapabilities2EXT vkGetPhysicalDeviceSurfaceCapabilities2EXT;
        public VkGetPhysicalDeviceSurfaceCapabilities2KHR vkGetPhysicalDeviceSurfaceCapabilities2KHR;
        /// <summary>
        /// Surface capabilities, formats and present modes are the three queries that size and
        /// configure a swapchain; each one takes a surface that is later destroyed through
        /// vkDestroySurfaceKHR.
        /// </summary>
        public VkGetPhysicalDeviceSurfaceCapabilitiesKHR vkGetPhysicalDeviceSurfaceCapabilitiesKHR;
        public VkGetPhysicalDeviceSurfaceFormats2KHR vkGetPhysicalDeviceSurfaceFormats2KHR;
        public VkGetPhysicalDeviceSurfaceFormatsKHR vkGetPhysicalDeviceSurfaceFormatsKHR;
        public VkGetPhysicalDeviceSurfacePresentModesKHR vkGetPhysicalDeviceSurfacePresentModesKHR;
        public VkGetPhysicalDeviceToolProperties vkGetPhysicalDeviceToolProperties;
        /// <summary>
        /// The video queries take a video profile and return the limits and formats for encoding or
        /// decoding with it.
        /// </summary>
        public VkGetPhysicalDeviceVideoCapabilitiesKHR vkGetPhysicalDeviceVideoCapabilitiesKHR;
        public VkGetPhysicalDeviceVideoEncodeQualityLevelPropertiesKHR vkGetPhysicalDeviceVideoEncodeQualityLevelPropertiesKHR;
        public VkGetPhysicalDeviceVideoFormatPropertiesKHR vkGetPhysicalDeviceVideoFormatPropertiesKHR;
    }
}
