/*
 * Describes presentation: surface capabilities and formats come from queries, the swapchain
 * request is built from them, VkPresentInfoKHR hands rendered images back for display, and
 * VkHdrMetadataEXT can describe the display's color volume.
 */
namespace Ellatix.VulkanApi;

// Surfaces, swapchains, presentation and HDR metadata, in VkStructs.cs's form.

public struct VkSurfaceCapabilitiesKHR
{
    public int MinImageCount;
    /// <summary>
    /// MaxImageCount 0 means no upper limit, so a request of MinImageCount + 1 needs clamping only
    /// when it is nonzero; min 2 with max 3 allows 3.
    /// </summary>
    public int MaxImageCount;
    public VkExtent2D CurrentExtent;
    public VkExtent2D MinImageExtent;
    public VkExtent2D MaxImageExtent;
    public int MaxImageArrayLayers;
    public VkSurfaceTransformFlagsKHR SupportedTransforms;
    public VkSurfaceTransformFlagsKHR CurrentTransform;
    public VkCompositeAlphaFlagsKHR SupportedCompositeAlpha;
    public VkImageUsageFlags SupportedUsageFlags;
}

public struct VkSurfaceFormatKHR
{
    public VkFormat Format;
    public VkColorSpaceKHR ColorSpace;
}

public unsafe struct VkSwapchainCreateInfoKHR()
{
    public VkStructureType SType = VkStructureType.SwapchainCreateInfoKHR;
    public void* Next;
    public VkSwapchainCreateFlagsKHR Flags;
    public VkSurfaceKHR Surface;
    public int MinImageCount;
    public VkFormat ImageFormat;
    public VkColorSpaceKHR ImageColorSpace;
    public VkExtent2D ImageExtent;
    public int ImageArrayLayers;
    public VkImageUsageFlags ImageUsage;
    public VkSharingMode ImageSharingMode;
    public int QueueFamilyIndexCount;
    public int* QueueFamilyIndices;
    public VkSurfaceTransformFlagsKHR PreTransform;
    public VkCompositeAlphaFlagsKHR CompositeAlpha;
    public VkPresentModeKHR PresentMode;
    public Bool32 Clipped;
    /// <summary>
    /// Names the swapchain being replaced when recreating, for example after a resize.
    /// </summary>
    public VkSwapchainKHR OldSwapchain;
}

public unsafe struct VkPresentInfoKHR()
{
    public VkStructureType SType = VkStructureType.PresentInfoKHR;
    public void* Next;
    public int WaitSemaphoreCount;
    public VkSemaphore* WaitSemaphores;
    public int SwapchainCount;
    public VkSwapchainKHR* Swapchains;
    /// <summary>
    /// Swapchains and ImageIndices are parallel arrays of SwapchainCount entries; Results may be
    /// null or receives one result per swapchain.
    /// </summary>
    public int* ImageIndices;
    public VkResult* Results;
}

public unsafe struct VkHdrMetadataEXT()
{
    public VkStructureType SType = VkStructureType.HdrMetadataEXT;
    public void* Next;
    /// <summary>
    /// Primaries and the white point are CIE 1931 xy chromaticities, and luminance values are in
    /// nits.
    /// </summary>
    public VkXYColorEXT DisplayPrimaryRed;
    public VkXYColorEXT DisplayPrimaryGreen;
    public VkXYColorEXT DisplayPrimaryBlue;
    public VkXYColorEXT WhitePoint;
    public float MaxLuminance;
    public float MinLuminance;
    public float MaxContentLightLevel;
    public float MaxFrameAverageLightLevel;
}

public struct VkXYColorEXT
{
    public float X;
    public float Y;
}
