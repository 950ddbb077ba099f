using System;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;
using Ellatix.Collections;
using Ellatix.Memory;
using Ellatix.Logging;
namespace Ellatix.VulkanApi;
public static unsafe partial class VkInstanceExtensions
{
    public static int EnumeratePhysicalDevicesInternal_Count(this VulkanHandleWrapper<VkInstance, VkInstance.FunctionTable> handle)
    {
        int pPhysicalDeviceCount = 0;
        EnumeratePhysicalDevicesInternal(handle, ref pPhysicalDeviceCount, (VkPhysicalDevice[]?)null);
        return pPhysicalDeviceCount;
    }


    public static VkResult EnumeratePhysicalDevicesInternal_Write(this VulkanHandleWrapper<VkInstance, VkInstance.FunctionTable> handle, ReadOnlySpan<VkPhysicalDevice> pPhysicalDevices)
    {
        int pPhysicalDeviceCount = pPhysicalDevices.Length;
        return EnumeratePhysicalDevicesInternal(handle, ref pPhysicalDeviceCount, pPhysicalDevices);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static VkPhysicalDeviceFeatures GetFeatures(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        VkPhysicalDeviceFeatures pFeatures = new VkPhysicalDeviceFeatures();
        GetFeatures(handle, ref pFeatures);
        return pFeatures;
    }

}
public static unsafe partial class VkInstanceExtensions
{
    public static VkFormatProperties GetFormatProperties(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkFormat format)
    {
        VkFormatProperties pFormatProperties = new VkFormatProperties();
        GetFormatProperties(handle, format, ref pFormatProperties);
        return pFormatProperties;
    }

}
public static unsafe partial class VkInstanceExtensions
{
    public static VkImageFormatProperties GetImageFormatProperties(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkFormat format, VkImageType type, VkImageTiling tiling, VkImageUsageFlags usage, VkImageCreateFlags flags)
    {
        VkImageFormatProperties pImageFormatProperties = new VkImageFormatProperties();
        GetImageFormatProperties(handle, format, type, tiling, usage, flags, ref pImageFormatProperties);
        return pImageFormatProperties;
    }

}
public static unsafe partial class VkInstanceExtensions
{
    public static VkPhysicalDeviceProperties GetProperties(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        VkPhysicalDeviceProperties pProperties = new VkPhysicalDeviceProperties();
        GetProperties(handle, ref pProperties);
        return pProperties;
    }

}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetQueueFamilyProperties_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        int pQueueFamilyPropertyCount = 0;
        GetQueueFamilyProperties(handle, ref pQueueFamilyPropertyCount, (VkQueueFamilyProperties[]?)null);
        return pQueueFamilyPropertyCount;
    }


    public static void GetQueueFamilyProperties_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ReadOnlySpan<VkQueueFamilyProperties> pQueueFamilyProperties)
    {
        int pQueueFamilyPropertyCount = pQueueFamilyProperties.Length;
        GetQueueFamilyProperties(handle, ref pQueueFamilyPropertyCount, pQueueFamilyProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static VkPhysicalDeviceMemoryProperties GetMemoryProperties(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        VkPhysicalDeviceMemoryProperties pMemoryProperties = new VkPhysicalDeviceMemoryProperties();
        GetMemoryProperties(handle, ref pMemoryProperties);
        return pMemoryProperties;
    }

}
public static unsafe partial class VkInstanceExtensions
{
    public static int EnumerateDeviceExtensionProperties_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ReadOnlySpan<byte> pLayerName)
    {
        int pPropertyCount = 0;
        EnumerateDeviceExtensionProperties(handle, pLayerName, ref pPropertyCount, (VkExtensionProperties[]?)null);
        return pPropertyCount;
    }


    public static VkResult EnumerateDeviceExtensionProperties_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ReadOnlySpan<byte> pLayerName, ReadOnlySpan<VkExtensionProperties> pProperties)
    {
        int pPropertyCount = pProperties.Length;
        return EnumerateDeviceExtensionProperties(handle, pLayerName, ref pPropertyCount, pProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static int EnumerateDeviceLayerProperties_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        int pPropertyCount = 0;
        EnumerateDeviceLayerProperties(handle, ref pPropertyCount, (VkLayerProperties[]?)null);
        return pPropertyCount;
    }


    public static VkResult EnumerateDeviceLayerProperties_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ReadOnlySpan<VkLayerProperties> pProperties)
    {
        int pPropertyCount = pProperties.Length;
        return EnumerateDeviceLayerProperties(handle, ref pPropertyCount, pProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetSparseImageFormatProperties_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkFormat format, VkImageType type, VkSampleCountFlags samples, VkImageUsageFlags usage, VkImageTiling tiling)
    {
        int pPropertyCount = 0;
        GetSparseImageFormatProperties(handle, format, type, samples, usage, tiling, ref pPropertyCount, (VkSparseImageFormatProperties[]?)null);
        return pPropertyCount;
    }


    public static void GetSparseImageFormatProperties_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkFormat format, VkImageType type, VkSampleCountFlags samples, VkImageUsageFlags usage, VkImageTiling tiling, ReadOnlySpan<VkSparseImageFormatProperties> pProperties)
    {
        int pPropertyCount = pProperties.Length;
        GetSparseImageFormatProperties(handle, format, type, samples, usage, tiling, ref pPropertyCount, pProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static int EnumeratePhysicalDeviceGroups_Count(this VulkanHandleWrapper<VkInstance, VkInstance.FunctionTable> handle)
    {
        int pPhysicalDeviceGroupCount = 0;
        EnumeratePhysicalDeviceGroups(handle, ref pPhysicalDeviceGroupCount, (VkPhysicalDeviceGroupProperties[]?)null);
        return pPhysicalDeviceGroupCount;
    }


    public static VkResult EnumeratePhysicalDeviceGroups_Write(this VulkanHandleWrapper<VkInstance, VkInstance.FunctionTable> handle, ReadOnlySpan<VkPhysicalDeviceGroupProperties> pPhysicalDeviceGroupProperties)
    {
        int pPhysicalDeviceGroupCount = pPhysicalDeviceGroupProperties.Length;
        return EnumeratePhysicalDeviceGroups(handle, ref pPhysicalDeviceGroupCount, pPhysicalDeviceGroupProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static VkPhysicalDeviceFeatures2 GetFeatures2(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        VkPhysicalDeviceFeatures2 pFeatures = new VkPhysicalDeviceFeatures2();
        GetFeatures2(handle, ref pFeatures);
        return pFeatures;
    }

    public static VkPhysicalDeviceProperties2 GetProperties2(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        VkPhysicalDeviceProperties2 pProperties = new VkPhysicalDeviceProperties2();
        GetProperties2(handle, ref pProperties);
        return pProperties;
    }

    public static VkFormatProperties2 GetFormatProperties2(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkFormat format)
    {
        VkFormatProperties2 pFormatProperties = new VkFormatProperties2();
        GetFormatProperties2(handle, format, ref pFormatProperties);
        return pFormatProperties;
    }

}
public static unsafe partial class VkInstanceExtensions
{
    public static VkImageFormatProperties2 GetImageFormatProperties2(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceImageFormatInfo2 pImageFormatInfo)
    {
        VkImageFormatProperties2 pImageFormatProperties = new VkImageFormatProperties2();
        GetImageFormatProperties2(handle, in pImageFormatInfo, ref pImageFormatProperties);
        return pImageFormatProperties;
    }

}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetQueueFamilyProperties2_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        int pQueueFamilyPropertyCount = 0;
        GetQueueFamilyProperties2(handle, ref pQueueFamilyPropertyCount, (VkQueueFamilyProperties2[]?)null);
        return pQueueFamilyPropertyCount;
    }


    public static void GetQueueFamilyProperties2_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ReadOnlySpan<VkQueueFamilyProperties2> pQueueFamilyProperties)
    {
        int pQueueFamilyPropertyCount = pQueueFamilyProperties.Length;
        GetQueueFamilyProperties2(handle, ref pQueueFamilyPropertyCount, pQueueFamilyProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static VkPhysicalDeviceMemoryProperties2 GetMemoryProperties2(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        VkPhysicalDeviceMemoryProperties2 pMemoryProperties = new VkPhysicalDeviceMemoryProperties2();
        GetMemoryProperties2(handle, ref pMemoryProperties);
        return pMemoryProperties;
    }

}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetSparseImageFormatProperties2_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceSparseImageFormatInfo2 pFormatInfo)
    {
        int pPropertyCount = 0;
        GetSparseImageFormatProperties2(handle, in pFormatInfo, ref pPropertyCount, (VkSparseImageFormatProperties2[]?)null);
        return pPropertyCount;
    }


    public static void GetSparseImageFormatProperties2_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceSparseImageFormatInfo2 pFormatInfo, ReadOnlySpan<VkSparseImageFormatProperties2> pProperties)
    {
        int pPropertyCount = pProperties.Length;
        GetSparseImageFormatProperties2(handle, in pFormatInfo, ref pPropertyCount, pProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static VkExternalBufferProperties GetExternalBufferProperties(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceExternalBufferInfo pExternalBufferInfo)
    {
        VkExternalBufferProperties pExternalBufferProperties = new VkExternalBufferProperties();
        GetExternalBufferProperties(handle, in pExternalBufferInfo, ref pExternalBufferProperties);
        return pExternalBufferProperties;
    }

    public static VkExternalFenceProperties GetExternalFenceProperties(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceExternalFenceInfo pExternalFenceInfo)
    {
        VkExternalFenceProperties pExternalFenceProperties = new VkExternalFenceProperties();
        GetExternalFenceProperties(handle, in pExternalFenceInfo, ref pExternalFenceProperties);
        return pExternalFenceProperties;
    }

    public static VkExternalSemaphoreProperties GetExternalSemaphoreProperties(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceExternalSemaphoreInfo pExternalSemaphoreInfo)
    {
        VkExternalSemaphoreProperties pExternalSemaphoreProperties = new VkExternalSemaphoreProperties();
        GetExternalSemaphoreProperties(handle, in pExternalSemaphoreInfo, ref pExternalSemaphoreProperties);
        return pExternalSemaphoreProperties;
    }

}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetToolProperties_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        int pToolCount = 0;
        GetToolProperties(handle, ref pToolCount, (VkPhysicalDeviceToolProperties[]?)null);
        return pToolCount;
    }


    public static VkResult GetToolProperties_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ReadOnlySpan<VkPhysicalDeviceToolProperties> pToolProperties)
    {
        int pToolCount = pToolProperties.Length;
        return GetToolProperties(handle, ref pToolCount, pToolProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static VkSurfaceCapabilitiesKHR GetSurfaceCapabilitiesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkSurfaceKHR surface)
    {
        VkSurfaceCapabilitiesKHR pSurfaceCapabilities = new VkSurfaceCapabilitiesKHR();
        GetSurfaceCapabilitiesKHR(handle, surface, ref pSurfaceCapabilities);
        return pSurfaceCapabilities;
    }

}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetSurfaceFormatsKHR_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkSurfaceKHR surface)
    {
        int pSurfaceFormatCount = 0;
        GetSurfaceFormatsKHR(handle, surface, ref pSurfaceFormatCount, (VkSurfaceFormatKHR[]?)null);
        return pSurfaceFormatCount;
    }


    public static VkResult GetSurfaceFormatsKHR_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkSurfaceKHR surface, ReadOnlySpan<VkSurfaceFormatKHR> pSurfaceFormats)
    {
        int pSurfaceFormatCount = pSurfaceFormats.Length;
        return GetSurfaceFormatsKHR(handle, surface, ref pSurfaceFormatCount, pSurfaceFormats);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetSurfacePresentModesKHR_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkSurfaceKHR surface)
    {
        int pPresentModeCount = 0;
        GetSurfacePresentModesKHR(handle, surface, ref pPresentModeCount, (VkPresentModeKHR[]?)null);
        return pPresentModeCount;
    }


    public static VkResult GetSurfacePresentModesKHR_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkSurfaceKHR surface, ReadOnlySpan<VkPresentModeKHR> pPresentModes)
    {
        int pPresentModeCount = pPresentModes.Length;
        return GetSurfacePresentModesKHR(handle, surface, ref pPresentModeCount, pPresentModes);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetPresentRectanglesKHR_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkSurfaceKHR surface)
    {
        int pRectCount = 0;
        GetPresentRectanglesKHR(handle, surface, ref pRectCount, (VkRect2D[]?)null);
        return pRectCount;
    }


    public static VkResult GetPresentRectanglesKHR_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkSurfaceKHR surface, ReadOnlySpan<VkRect2D> pRects)
    {
        int pRectCount = pRects.Length;
        return GetPresentRectanglesKHR(handle, surface, ref pRectCount, pRects);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetDisplayPropertiesKHR_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        int pPropertyCount = 0;
        GetDisplayPropertiesKHR(handle, ref pPropertyCount, (VkDisplayPropertiesKHR[]?)null);
        return pPropertyCount;
    }


    public static VkResult GetDisplayPropertiesKHR_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ReadOnlySpan<VkDisplayPropertiesKHR> pProperties)
    {
        int pPropertyCount = pProperties.Length;
        return GetDisplayPropertiesKHR(handle, ref pPropertyCount, pProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetDisplayPlanePropertiesKHR_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        int pPropertyCount = 0;
        GetDisplayPlanePropertiesKHR(handle, ref pPropertyCount, (VkDisplayPlanePropertiesKHR[]?)null);
        return pPropertyCount;
    }


    public static VkResult GetDisplayPlanePropertiesKHR_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ReadOnlySpan<VkDisplayPlanePropertiesKHR> pProperties)
    {
        int pPropertyCount = pProperties.Length;
        return GetDisplayPlanePropertiesKHR(handle, ref pPropertyCount, pProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetDisplayPlaneSupportedDisplaysKHR_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, int planeIndex)
    {
        int pDisplayCount = 0;
        GetDisplayPlaneSupportedDisplaysKHR(handle, planeIndex, ref pDisplayCount, (VkDisplayKHR[]?)null);
        return pDisplayCount;
    }


    public static VkResult GetDisplayPlaneSupportedDisplaysKHR_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, int planeIndex, ReadOnlySpan<VkDisplayKHR> pDisplays)
    {
        int pDisplayCount = pDisplays.Length;
        return GetDisplayPlaneSupportedDisplaysKHR(handle, planeIndex, ref pDisplayCount, pDisplays);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetDisplayModePropertiesKHR_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkDisplayKHR display)
    {
        int pPropertyCount = 0;
        GetDisplayModePropertiesKHR(handle, display, ref pPropertyCount, (VkDisplayModePropertiesKHR[]?)null);
        return pPropertyCount;
    }


    public static VkResult GetDisplayModePropertiesKHR_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkDisplayKHR display, ReadOnlySpan<VkDisplayModePropertiesKHR> pProperties)
    {
        int pPropertyCount = pProperties.Length;
        return GetDisplayModePropertiesKHR(handle, display, ref pPropertyCount, pProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static VkDisplayPlaneCapabilitiesKHR GetDisplayPlaneCapabilitiesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkDisplayModeKHR mode, int planeIndex)
    {
        VkDisplayPlaneCapabilitiesKHR pCapabilities = new VkDisplayPlaneCapabilitiesKHR();
        GetDisplayPlaneCapabilitiesKHR(handle, mode, planeIndex, ref pCapabilities);
        return pCapabilities;
    }

    public static VkVideoCapabilitiesKHR GetVideoCapabilitiesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkVideoProfileInfoKHR* pVideoProfile)
    {
        VkVideoCapabilitiesKHR pCapabilities = new VkVideoCapabilitiesKHR();
        GetVideoCapabilitiesKHR(handle, pVideoProfile, ref pCapabilities);
        return pCapabilities;
    }

}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetVideoFormatPropertiesKHR_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceVideoFormatInfoKHR pVideoFormatInfo)
    {
        int pVideoFormatPropertyCount = 0;
        GetVideoFormatPropertiesKHR(handle, in pVideoFormatInfo, ref pVideoFormatPropertyCount, (VkVideoFormatPropertiesKHR[]?)null);
        return pVideoFormatPropertyCount;
    }


    public static VkResult GetVideoFormatPropertiesKHR_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceVideoFormatInfoKHR pVideoFormatInfo, ReadOnlySpan<VkVideoFormatPropertiesKHR> pVideoFormatProperties)
    {
        int pVideoFormatPropertyCount = pVideoFormatProperties.Length;
        return GetVideoFormatPropertiesKHR(handle, in pVideoFormatInfo, ref pVideoFormatPropertyCount, pVideoFormatProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static VkPhysicalDeviceFeatures2 GetFeatures2KHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        VkPhysicalDeviceFeatures2 pFeatures = new VkPhysicalDeviceFeatures2();
        GetFeatures2KHR(handle, ref pFeatures);
        return pFeatures;
    }

    public static VkPhysicalDeviceProperties2 GetProperties2KHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        VkPhysicalDeviceProperties2 pProperties = new VkPhysicalDeviceProperties2();
        GetProperties2KHR(handle, ref pProperties);
        return pProperties;
    }

    public static VkFormatProperties2 GetFormatProperties2KHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkFormat format)
    {
        VkFormatProperties2 pFormatProperties = new VkFormatProperties2();
        GetFormatProperties2KHR(handle, format, ref pFormatProperties);
        return pFormatProperties;
    }

    public static VkQueueFamilyProperties2 GetQueueFamilyProperties2KHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, int* pQueueFamilyPropertyCount)
    {
        VkQueueFamilyProperties2 pQueueFamilyProperties = new VkQueueFamilyProperties2();
        if (*pQueueFamilyPropertyCount > 1) *pQueueFamilyPropertyCount = 1;
        GetQueueFamilyProperties2KHR(handle, pQueueFamilyPropertyCount, ref pQueueFamilyProperties);
        return pQueueFamilyProperties;
    }

    public static VkPhysicalDeviceMemoryProperties2 GetMemoryProperties2KHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        VkPhysicalDeviceMemoryProperties2 pMemoryProperties = new VkPhysicalDeviceMemoryProperties2();
        GetMemoryProperties2KHR(handle, ref pMemoryProperties);
        return pMemoryProperties;
    }

    public static VkSparseImageFormatProperties2 GetSparseImageFormatProperties2KHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceSparseImageFormatInfo2 pFormatInfo, int* pPropertyCount)
    {
        VkSparseImageFormatProperties2 pProperties = new VkSparseImageFormatProperties2();
        if (*pPropertyCount > 1) *pPropertyCount = 1;
        GetSparseImageFormatProperties2KHR(handle, in pFormatInfo, pPropertyCount, ref pProperties);
        return pProperties;
    }

    public static VkExternalBufferProperties GetExternalBufferPropertiesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceExternalBufferInfo pExternalBufferInfo)
    {
        VkExternalBufferProperties pExternalBufferProperties = new VkExternalBufferProperties();
        GetExternalBufferPropertiesKHR(handle, in pExternalBufferInfo, ref pExternalBufferProperties);
        return pExternalBufferProperties;
    }

    public static VkExternalSemaphoreProperties GetExternalSemaphorePropertiesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceExternalSemaphoreInfo pExternalSemaphoreInfo)
    {
        VkExternalSemaphoreProperties pExternalSemaphoreProperties = new VkExternalSemaphoreProperties();
        GetExternalSemaphorePropertiesKHR(handle, in pExternalSemaphoreInfo, ref pExternalSemaphoreProperties);
        return pExternalSemaphoreProperties;
    }

    public static VkExternalFenceProperties GetExternalFencePropertiesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceExternalFenceInfo pExternalFenceInfo)
    {
        VkExternalFenceProperties pExternalFenceProperties = new VkExternalFenceProperties();
        GetExternalFencePropertiesKHR(handle, in pExternalFenceInfo, ref pExternalFenceProperties);
        return pExternalFenceProperties;
    }

}
public static unsafe partial class VkInstanceExtensions
{
    public static int EnumeratePhysicalDeviceQueueFamilyPerformanceQueryCountersKHR_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, int queueFamilyIndex, ReadOnlySpan<VkPerformanceCounterDescriptionKHR> pCounterDescriptions)
    {
        int pCounterCount = 0;
        EnumeratePhysicalDeviceQueueFamilyPerformanceQueryCountersKHR(handle, queueFamilyIndex, ref pCounterCount, (VkPerformanceCounterKHR[]?)null, pCounterDescriptions);
        return pCounterCount;
    }


    public static VkResult EnumeratePhysicalDeviceQueueFamilyPerformanceQueryCountersKHR_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, int queueFamilyIndex, ReadOnlySpan<VkPerformanceCounterKHR> pCounters, ReadOnlySpan<VkPerformanceCounterDescriptionKHR> pCounterDescriptions)
    {
        int pCounterCount = pCounters.Length;
        return EnumeratePhysicalDeviceQueueFamilyPerformanceQueryCountersKHR(handle, queueFamilyIndex, ref pCounterCount, pCounters, pCounterDescriptions);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static VkSurfaceCapabilities2KHR GetSurfaceCapabilities2KHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceSurfaceInfo2KHR pSurfaceInfo)
    {
        VkSurfaceCapabilities2KHR pSurfaceCapabilities = new VkSurfaceCapabilities2KHR();
        GetSurfaceCapabilities2KHR(handle, in pSurfaceInfo, ref pSurfaceCapabilities);
        return pSurfaceCapabilities;
    }

}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetSurfaceFormats2KHR_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceSurfaceInfo2KHR pSurfaceInfo)
    {
        int pSurfaceFormatCount = 0;
        GetSurfaceFormats2KHR(handle, in pSurfaceInfo, ref pSurfaceFormatCount, (VkSurfaceFormat2KHR[]?)null);
        return pSurfaceFormatCount;
    }


    public static VkResult GetSurfaceFormats2KHR_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceSurfaceInfo2KHR pSurfaceInfo, ReadOnlySpan<VkSurfaceFormat2KHR> pSurfaceFormats)
    {
        int pSurfaceFormatCount = pSurfaceFormats.Length;
        return GetSurfaceFormats2KHR(handle, in pSurfaceInfo, ref pSurfaceFormatCount, pSurfaceFormats);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetDisplayProperties2KHR_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        int pPropertyCount = 0;
        GetDisplayProperties2KHR(handle, ref pPropertyCount, (VkDisplayProperties2KHR[]?)null);
        return pPropertyCount;
    }


    public static VkResult GetDisplayProperties2KHR_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ReadOnlySpan<VkDisplayProperties2KHR> pProperties)
    {
        int pPropertyCount = pProperties.Length;
        return GetDisplayProperties2KHR(handle, ref pPropertyCount, pProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetDisplayPlaneProperties2KHR_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        int pPropertyCount = 0;
        GetDisplayPlaneProperties2KHR(handle, ref pPropertyCount, (VkDisplayPlaneProperties2KHR[]?)null);
        return pPropertyCount;
    }


    public static VkResult GetDisplayPlaneProperties2KHR_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ReadOnlySpan<VkDisplayPlaneProperties2KHR> pProperties)
    {
        int pPropertyCount = pProperties.Length;
        return GetDisplayPlaneProperties2KHR(handle, ref pPropertyCount, pProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetDisplayModeProperties2KHR_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkDisplayKHR display)
    {
        int pPropertyCount = 0;
        GetDisplayModeProperties2KHR(handle, display, ref pPropertyCount, (VkDisplayModeProperties2KHR[]?)null);
        return pPropertyCount;
    }


    public static VkResult GetDisplayModeProperties2KHR_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkDisplayKHR display, ReadOnlySpan<VkDisplayModeProperties2KHR> pProperties)
    {
        int pPropertyCount = pProperties.Length;
        return GetDisplayModeProperties2KHR(handle, display, ref pPropertyCount, pProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static VkDisplayPlaneCapabilities2KHR GetDisplayPlaneCapabilities2KHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkDisplayPlaneInfo2KHR pDisplayPlaneInfo)
    {
        VkDisplayPlaneCapabilities2KHR pCapabilities = new VkDisplayPlaneCapabilities2KHR();
        GetDisplayPlaneCapabilities2KHR(handle, in pDisplayPlaneInfo, ref pCapabilities);
        return pCapabilities;
    }

}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetFragmentShadingRatesKHR_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        int pFragmentShadingRateCount = 0;
        GetFragmentShadingRatesKHR(handle, ref pFragmentShadingRateCount, (VkPhysicalDeviceFragmentShadingRateKHR[]?)null);
        return pFragmentShadingRateCount;
    }


    public static VkResult GetFragmentShadingRatesKHR_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ReadOnlySpan<VkPhysicalDeviceFragmentShadingRateKHR> pFragmentShadingRates)
    {
        int pFragmentShadingRateCount = pFragmentShadingRates.Length;
        return GetFragmentShadingRatesKHR(handle, ref pFragmentShadingRateCount, pFragmentShadingRates);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static VkVideoEncodeQualityLevelPropertiesKHR GetVideoEncodeQualityLevelPropertiesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceVideoEncodeQualityLevelInfoKHR pQualityLevelInfo)
    {
        VkVideoEncodeQualityLevelPropertiesKHR pQualityLevelProperties = new VkVideoEncodeQualityLevelPropertiesKHR();
        GetVideoEncodeQualityLevelPropertiesKHR(handle, in pQualityLevelInfo, ref pQualityLevelProperties);
        return pQualityLevelProperties;
    }

}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetCooperativeMatrixPropertiesKHR_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        int pPropertyCount = 0;
        GetCooperativeMatrixPropertiesKHR(handle, ref pPropertyCount, (VkCooperativeMatrixPropertiesKHR[]?)null);
        return pPropertyCount;
    }


    public static VkResult GetCooperativeMatrixPropertiesKHR_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ReadOnlySpan<VkCooperativeMatrixPropertiesKHR> pProperties)
    {
        int pPropertyCount = pProperties.Length;
        return GetCooperativeMatrixPropertiesKHR(handle, ref pPropertyCount, pProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetCalibrateableTimeDomainsKHR_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        int pTimeDomainCount = 0;
        GetCalibrateableTimeDomainsKHR(handle, ref pTimeDomainCount, (VkTimeDomainKHR[]?)null);
        return pTimeDomainCount;
    }


    public static VkResult GetCalibrateableTimeDomainsKHR_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ReadOnlySpan<VkTimeDomainKHR> pTimeDomains)
    {
        int pTimeDomainCount = pTimeDomains.Length;
        return GetCalibrateableTimeDomainsKHR(handle, ref pTimeDomainCount, pTimeDomains);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static VkExternalImageFormatPropertiesNV GetExternalImageFormatPropertiesNV(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkFormat format, VkImageType type, VkImageTiling tiling, VkImageUsageFlags usage, VkImageCreateFlags flags, VkExternalMemoryHandleTypeFlagsNV externalHandleType)
    {
        VkExternalImageFormatPropertiesNV pExternalImageFormatProperties = new VkExternalImageFormatPropertiesNV();
        GetExternalImageFormatPropertiesNV(handle, format, type, tiling, usage, flags, externalHandleType, ref pExternalImageFormatProperties);
        return pExternalImageFormatProperties;
    }

    public static VkSurfaceCapabilities2EXT GetSurfaceCapabilities2EXT(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkSurfaceKHR surface)
    {
        VkSurfaceCapabilities2EXT pSurfaceCapabilities = new VkSurfaceCapabilities2EXT();
        GetSurfaceCapabilities2EXT(handle, surface, ref pSurfaceCapabilities);
        return pSurfaceCapabilities;
    }

    public static VkMultisamplePropertiesEXT GetMultisamplePropertiesEXT(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkSampleCountFlags samples)
    {
        VkMultisamplePropertiesEXT pMultisampleProperties = new VkMultisamplePropertiesEXT();
        GetMultisamplePropertiesEXT(handle, samples, ref pMultisampleProperties);
        return pMultisampleProperties;
    }

}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetCooperativeMatrixPropertiesNV_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        int pPropertyCount = 0;
        GetCooperativeMatrixPropertiesNV(handle, ref pPropertyCount, (VkCooperativeMatrixPropertiesNV[]?)null);
        return pPropertyCount;
    }


    public static VkResult GetCooperativeMatrixPropertiesNV_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ReadOnlySpan<VkCooperativeMatrixPropertiesNV> pProperties)
    {
        int pPropertyCount = pProperties.Length;
        return GetCooperativeMatrixPropertiesNV(handle, ref pPropertyCount, pProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetSupportedFramebufferMixedSamplesCombinationsNV_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        int pCombinationCount = 0;
        GetSupportedFramebufferMixedSamplesCombinationsNV(handle, ref pCombinationCount, (VkFramebufferMixedSamplesCombinationNV[]?)null);
        return pCombinationCount;
    }


    public static VkResult GetSupportedFramebufferMixedSamplesCombinationsNV_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ReadOnlySpan<VkFramebufferMixedSamplesCombinationNV> pCombinations)
    {
        int pCombinationCount = pCombinations.Length;
        return GetSupportedFramebufferMixedSamplesCombinationsNV(handle, ref pCombinationCount, pCombinations);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static VkExternalTensorPropertiesARM GetExternalTensorPropertiesARM(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceExternalTensorInfoARM pExternalTensorInfo)
    {
        VkExternalTensorPropertiesARM pExternalTensorProperties = new VkExternalTensorPropertiesARM();
        GetExternalTensorPropertiesARM(handle, in pExternalTensorInfo, ref pExternalTensorProperties);
        return pExternalTensorProperties;
    }

    public static int GetOpticalFlowImageFormatsNV_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkOpticalFlowImageFormatInfoNV pOpticalFlowImageFormatInfo)
    {
        int pFormatCount = 0;
        GetOpticalFlowImageFormatsNV(handle, in pOpticalFlowImageFormatInfo, ref pFormatCount, (VkOpticalFlowImageFormatPropertiesNV[]?)null);
        return pFormatCount;
    }


    public static VkResult GetOpticalFlowImageFormatsNV_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkOpticalFlowImageFormatInfoNV pOpticalFlowImageFormatInfo, ReadOnlySpan<VkOpticalFlowImageFormatPropertiesNV> pImageFormatProperties)
    {
        int pFormatCount = pImageFormatProperties.Length;
        return GetOpticalFlowImageFormatsNV(handle, in pOpticalFlowImageFormatInfo, ref pFormatCount, pImageFormatProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetCooperativeVectorPropertiesNV_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        int pPropertyCount = 0;
        GetCooperativeVectorPropertiesNV(handle, ref pPropertyCount, (VkCooperativeVectorPropertiesNV[]?)null);
        return pPropertyCount;
    }


    public static VkResult GetCooperativeVectorPropertiesNV_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ReadOnlySpan<VkCooperativeVectorPropertiesNV> pProperties)
    {
        int pPropertyCount = pProperties.Length;
        return GetCooperativeVectorPropertiesNV(handle, ref pPropertyCount, pProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetQueueFamilyDataGraphPropertiesARM_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, int queueFamilyIndex)
    {
        int pQueueFamilyDataGraphPropertyCount = 0;
        GetQueueFamilyDataGraphPropertiesARM(handle, queueFamilyIndex, ref pQueueFamilyDataGraphPropertyCount, (VkQueueFamilyDataGraphPropertiesARM[]?)null);
        return pQueueFamilyDataGraphPropertyCount;
    }


    public static VkResult GetQueueFamilyDataGraphPropertiesARM_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, int queueFamilyIndex, ReadOnlySpan<VkQueueFamilyDataGraphPropertiesARM> pQueueFamilyDataGraphProperties)
    {
        int pQueueFamilyDataGraphPropertyCount = pQueueFamilyDataGraphProperties.Length;
        return GetQueueFamilyDataGraphPropertiesARM(handle, queueFamilyIndex, ref pQueueFamilyDataGraphPropertyCount, pQueueFamilyDataGraphProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static VkQueueFamilyDataGraphProcessingEnginePropertiesARM GetQueueFamilyDataGraphProcessingEnginePropertiesARM(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceQueueFamilyDataGraphProcessingEngineInfoARM pQueueFamilyDataGraphProcessingEngineInfo)
    {
        VkQueueFamilyDataGraphProcessingEnginePropertiesARM pQueueFamilyDataGraphProcessingEngineProperties = new VkQueueFamilyDataGraphProcessingEnginePropertiesARM();
        GetQueueFamilyDataGraphProcessingEnginePropertiesARM(handle, in pQueueFamilyDataGraphProcessingEngineInfo, ref pQueueFamilyDataGraphProcessingEngineProperties);
        return pQueueFamilyDataGraphProcessingEngineProperties;
    }

}
public static unsafe partial class VkInstanceExtensions
{
    public static int GetCooperativeMatrixFlexibleDimensionsPropertiesNV_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle)
    {
        int pPropertyCount = 0;
        GetCooperativeMatrixFlexibleDimensionsPropertiesNV(handle, ref pPropertyCount, (VkCooperativeMatrixFlexibleDimensionsPropertiesNV[]?)null);
        return pPropertyCount;
    }


    public static VkResult GetCooperativeMatrixFlexibleDimensionsPropertiesNV_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ReadOnlySpan<VkCooperativeMatrixFlexibleDimensionsPropertiesNV> pProperties)
    {
        int pPropertyCount = pProperties.Length;
        return GetCooperativeMatrixFlexibleDimensionsPropertiesNV(handle, ref pPropertyCount, pProperties);
    }
}
public static unsafe partial class VkInstanceExtensions
{
    public static int EnumeratePhysicalDeviceQueueFamilyPerformanceCountersByRegionARM_Count(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, int queueFamilyIndex, ReadOnlySpan<VkPerformanceCounterDescriptionARM> pCounterDescriptions)
    {
        int pCounterCount = 0;
        EnumeratePhysicalDeviceQueueFamilyPerformanceCountersByRegionARM(handle, queueFamilyIndex, ref pCounterCount, (VkPerformanceCounterARM[]?)null, pCounterDescriptions);
        return pCounterCount;
    }


    public static VkResult EnumeratePhysicalDeviceQueueFamilyPerformanceCountersByRegionARM_Write(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, int queueFamilyIndex, ReadOnlySpan<VkPerformanceCounterARM> pCounters, ReadOnlySpan<VkPerformanceCounterDescriptionARM> pCounterDescriptions)
    {
        int pCounterCount = pCounters.Length;
        return EnumeratePhysicalDeviceQueueFamilyPerformanceCountersByRegionARM(handle, queueFamilyIndex, ref pCounterCount, pCounters, pCounterDescriptions);
    }
}
