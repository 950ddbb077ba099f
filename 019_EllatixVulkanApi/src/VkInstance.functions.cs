/*
 * Exposes the instance-level Vulkan commands as extension methods on VulkanHandleWrapper values,
 * which pair a VkInstance or VkPhysicalDevice with the instance's FunctionTable. Every method
 * takes one path: it pins each managed argument with fixed, casts the function address from
 * handle.Functions to an unmanaged function pointer of the exact native signature, calls it with
 * handle.Handle first, and returns the VkResult where the command has one. The pins last only for
 * that one call, and the cast checks nothing about the address it is given. Array queries use
 * Vulkan's two-call pattern: call once with an empty span to read the count, then again with a
 * span of that length to fill it.
 */
namespace Ellatix.VulkanApi;

public static unsafe partial class VkInstanceExtensions
{
    /// <summary>
    /// With an empty span, the driver writes the device count into pPhysicalDeviceCount. With a
    /// span, it reads the count as the capacity, writes at most that many handles, and sets the
    /// count to the number written. The span's length is never passed on, so the count given on the
    /// second call must not exceed it. If the span holds fewer handles than there are devices, the
    /// call returns VK_INCOMPLETE instead of an error; for example, a count of 1 with two devices
    /// yields one handle and VK_INCOMPLETE.
    /// </summary>
    public static VkResult EnumeratePhysicalDevicesInternal(this VulkanHandleWrapper<VkInstance, VkInstance.FunctionTable> handle, ref int pPhysicalDeviceCount, ReadOnlySpan<VkPhysicalDevice> pPhysicalDevices)
    {
        // An empty span pins to a null pointer, which is what tells the driver to report the count
        // only; both pins end when the call returns.
        fixed (int* pPhysicalDeviceCountPtr = &pPhysicalDeviceCount)
        fixed (VkPhysicalDevice* pPhysicalDevicesPtr = pPhysicalDevices)
            return ((delegate* unmanaged<VkInstance, int*, VkPhysicalDevice*, VkResult>)handle.Functions.vkEnumeratePhysicalDevices.Invoke)(handle.Handle, pPhysicalDeviceCountPtr, pPhysicalDevicesPtr);
    }

    /// <summary>
    /// Fills the caller's VkPhysicalDeviceFeatures in place through its pinned address. The command
    /// returns nothing, so there is no result to check.
    /// </summary>
    public static void GetFeatures(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref VkPhysicalDeviceFeatures pFeatures)
    {
        // Pinning the ref parameter fixes the caller's own variable, not a copy, so the caller
        // sees the driver's writes.
        fixed (VkPhysicalDeviceFeatures* pFeaturesPtr = &pFeatures)
            ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceFeatures*, void>)handle.Functions.vkGetPhysicalDeviceFeatures.Invoke)(handle.Handle, pFeaturesPtr);
    }

    /// <summary>
    /// Writes the linear-tiling, optimal-tiling and buffer feature flags for one format into
    /// pFormatProperties. A format the device does not support comes back with those flags cleared
    /// rather than as a failure.
    /// </summary>
    public static void GetFormatProperties(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkFormat format, ref VkFormatProperties pFormatProperties)
    {
        fixed (VkFormatProperties* pFormatPropertiesPtr = &pFormatProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkFormat, VkFormatProperties*, void>)handle.Functions.vkGetPhysicalDeviceFormatProperties.Invoke)(handle.Handle, format, pFormatPropertiesPtr);
    }

    /// <summary>
    /// Unlike GetFormatProperties, this returns a VkResult. The driver reports
    /// VK_ERROR_FORMAT_NOT_SUPPORTED when the format, type, tiling, usage and flags cannot be used
    /// together, so read pImageFormatProperties only when the call succeeds.
    /// </summary>
    public static VkResult GetImageFormatProperties(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkFormat format, VkImageType type, VkImageTiling tiling, VkImageUsageFlags usage, VkImageCreateFlags flags, ref VkImageFormatProperties pImageFormatProperties)
    {
        fixed (VkImageFormatProperties* pImageFormatPropertiesPtr = &pImageFormatProperties)
            return ((delegate* unmanaged<VkPhysicalDevice, VkFormat, VkImageType, VkImageTiling, VkImageUsageFlags, VkImageCreateFlags, VkImageFormatProperties*, VkResult>)handle.Functions.vkGetPhysicalDeviceImageFormatProperties.Invoke)(handle.Handle, format, type, tiling, usage, flags, pImageFormatPropertiesPtr);
    }

    /// <summary>
    /// Writes the fixed-size property block, limits and device name included, straight into the
    /// caller's struct; unlike GetProperties2, nothing is chained.
    /// </summary>
    public static void GetProperties(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref VkPhysicalDeviceProperties pProperties)
    {
        fixed (VkPhysicalDeviceProperties* pPropertiesPtr = &pProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceProperties*, void>)handle.Functions.vkGetPhysicalDeviceProperties.Invoke)(handle.Handle, pPropertiesPtr);
    }

    /// <summary>
    /// Two-call pattern with no VkResult. If the span is shorter than the number of families, the
    /// driver writes only as many as the count allowed and nothing signals it. Compare the returned
    /// count with the first call's count to notice truncation.
    /// </summary>
    public static void GetQueueFamilyProperties(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref int pQueueFamilyPropertyCount, ReadOnlySpan<VkQueueFamilyProperties> pQueueFamilyProperties)
    {
        // A queue family's index is its position in this array, and that index is what later
        // device creation and queue retrieval expect.
        fixed (int* pQueueFamilyPropertyCountPtr = &pQueueFamilyPropertyCount)
        fixed (VkQueueFamilyProperties* pQueueFamilyPropertiesPtr = pQueueFamilyProperties)
            ((delegate* unmanaged<VkPhysicalDevice, int*, VkQueueFamilyProperties*, void>)handle.Functions.vkGetPhysicalDeviceQueueFamilyProperties.Invoke)(handle.Handle, pQueueFamilyPropertyCountPtr, pQueueFamilyPropertiesPtr);
    }

    /// <summary>
    /// Fills the memory type and heap tables; a memory type index chosen for an allocation is a
    /// position in the type table written here.
    /// </summary>
    public static void GetMemoryProperties(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref VkPhysicalDeviceMemoryProperties pMemoryProperties)
    {
        fixed (VkPhysicalDeviceMemoryProperties* pMemoryPropertiesPtr = &pMemoryProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceMemoryProperties*, void>)handle.Functions.vkGetPhysicalDeviceMemoryProperties.Invoke)(handle.Handle, pMemoryPropertiesPtr);
    }

    /// <summary>
    /// pLayerName is handed over as a raw address, so a non-empty span must hold a zero-terminated
    /// UTF-8 layer name. An empty span becomes a null pointer, which asks for the extensions of the
    /// implementation itself. The count and the array follow the two-call pattern, and a span that
    /// is too short yields VK_INCOMPLETE.
    /// </summary>
    public static VkResult EnumerateDeviceExtensionProperties(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ReadOnlySpan<byte> pLayerName, ref int pPropertyCount, ReadOnlySpan<VkExtensionProperties> pProperties)
    {
        // Three independent pins are taken for this one call; the name span is only read by the
        // driver, while the count and the properties are written.
        fixed (byte* pLayerNamePtr = pLayerName)
        fixed (int* pPropertyCountPtr = &pPropertyCount)
        fixed (VkExtensionProperties* pPropertiesPtr = pProperties)
            return ((delegate* unmanaged<VkPhysicalDevice, byte*, int*, VkExtensionProperties*, VkResult>)handle.Functions.vkEnumerateDeviceExtensionProperties.Invoke)(handle.Handle, pLayerNamePtr, pPropertyCountPtr, pPropertiesPtr);
    }

    /// <summary>
    /// Same two-call shape as the extension query, writing one VkLayerProperties per layer the
    /// device reports.
    /// </summary>
    public static VkResult EnumerateDeviceLayerProperties(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref int pPropertyCount, ReadOnlySpan<VkLayerProperties> pProperties)
    {
        fixed (int* pPropertyCountPtr = &pPropertyCount)
        fixed (VkLayerProperties* pPropertiesPtr = pProperties)
            return ((delegate* unmanaged<VkPhysicalDevice, int*, VkLayerProperties*, VkResult>)handle.Functions.vkEnumerateDeviceLayerProperties.Invoke)(handle.Handle, pPropertyCountPtr, pPropertiesPtr);
    }

    /// <summary>
    /// The native order puts samples and usage before tiling, unlike GetImageFormatProperties, and
    /// this signature keeps that order. No VkResult comes back, so an unsupported combination shows
    /// only as a returned count of zero.
    /// </summary>
    public static void GetSparseImageFormatProperties(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkFormat format, VkImageType type, VkSampleCountFlags samples, VkImageUsageFlags usage, VkImageTiling tiling, ref int pPropertyCount, ReadOnlySpan<VkSparseImageFormatProperties> pProperties)
    {
        fixed (int* pPropertyCountPtr = &pPropertyCount)
        fixed (VkSparseImageFormatProperties* pPropertiesPtr = pProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkFormat, VkImageType, VkSampleCountFlags, VkImageUsageFlags, VkImageTiling, int*, VkSparseImageFormatProperties*, void>)handle.Functions.vkGetPhysicalDeviceSparseImageFormatProperties.Invoke)(handle.Handle, format, type, samples, usage, tiling, pPropertyCountPtr, pPropertiesPtr);
    }

    /// <summary>
    /// Two-call enumeration of device groups. Each output element is a structure that the driver
    /// reads before writing, so its sType, and its pNext if used, must be set in every element of
    /// the span before the filling call.
    /// </summary>
    public static VkResult EnumeratePhysicalDeviceGroups(this VulkanHandleWrapper<VkInstance, VkInstance.FunctionTable> handle, ref int pPhysicalDeviceGroupCount, ReadOnlySpan<VkPhysicalDeviceGroupProperties> pPhysicalDeviceGroupProperties)
    {
        fixed (int* pPhysicalDeviceGroupCountPtr = &pPhysicalDeviceGroupCount)
        fixed (VkPhysicalDeviceGroupProperties* pPhysicalDeviceGroupPropertiesPtr = pPhysicalDeviceGroupProperties)
            return ((delegate* unmanaged<VkInstance, int*, VkPhysicalDeviceGroupProperties*, VkResult>)handle.Functions.vkEnumeratePhysicalDeviceGroups.Invoke)(handle.Handle, pPhysicalDeviceGroupCountPtr, pPhysicalDeviceGroupPropertiesPtr);
    }

    /// <summary>
    /// Only the head structure is pinned here. The driver also writes any structures linked through
    /// its pNext, so those must live in memory that cannot move during the call, such as stack
    /// locals or native allocations, and each needs its sType set.
    /// </summary>
    public static void GetFeatures2(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref VkPhysicalDeviceFeatures2 pFeatures)
    {
        fixed (VkPhysicalDeviceFeatures2* pFeaturesPtr = &pFeatures)
            ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceFeatures2*, void>)handle.Functions.vkGetPhysicalDeviceFeatures2.Invoke)(handle.Handle, pFeaturesPtr);
    }

    /// <summary>
    /// Same chaining rule as GetFeatures2: the driver fills the structures on pProperties.pNext as
    /// well as the head, and they must not move during the call.
    /// </summary>
    public static void GetProperties2(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref VkPhysicalDeviceProperties2 pProperties)
    {
        fixed (VkPhysicalDeviceProperties2* pPropertiesPtr = &pProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceProperties2*, void>)handle.Functions.vkGetPhysicalDeviceProperties2.Invoke)(handle.Handle, pPropertiesPtr);
    }

    /// <summary>
    /// Extended form of GetFormatProperties. Extra format data comes through pNext structures on
    /// pFormatProperties, under the same pinning and sType rules.
    /// </summary>
    public static void GetFormatProperties2(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkFormat format, ref VkFormatProperties2 pFormatProperties)
    {
        fixed (VkFormatProperties2* pFormatPropertiesPtr = &pFormatProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkFormat, VkFormatProperties2*, void>)handle.Functions.vkGetPhysicalDeviceFormatProperties2.Invoke)(handle.Handle, format, pFormatPropertiesPtr);
    }

    /// <summary>
    /// The in parameter is pinned at the caller's storage and only read. Impossible combinations
    /// give the same not-supported result as GetImageFormatProperties, so read the output only on
    /// success.
    /// </summary>
    public static VkResult GetImageFormatProperties2(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceImageFormatInfo2 pImageFormatInfo, ref VkImageFormatProperties2 pImageFormatProperties)
    {
        // The input and output pins are both held for the one native call and released together
        // when it returns.
        fixed (VkPhysicalDeviceImageFormatInfo2* pImageFormatInfoPtr = &pImageFormatInfo)
        fixed (VkImageFormatProperties2* pImageFormatPropertiesPtr = &pImageFormatProperties)
            return ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceImageFormatInfo2*, VkImageFormatProperties2*, VkResult>)handle.Functions.vkGetPhysicalDeviceImageFormatProperties2.Invoke)(handle.Handle, pImageFormatInfoPtr, pImageFormatPropertiesPtr);
    }

    /// <summary>
    /// Two-call pattern with no result code, like GetQueueFamilyProperties. Each element in the
    /// span needs its sType set before the filling call, because the driver follows each element's
    /// pNext chain.
    /// </summary>
    public static void GetQueueFamilyProperties2(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref int pQueueFamilyPropertyCount, ReadOnlySpan<VkQueueFamilyProperties2> pQueueFamilyProperties)
    {
        fixed (int* pQueueFamilyPropertyCountPtr = &pQueueFamilyPropertyCount)
        fixed (VkQueueFamilyProperties2* pQueueFamilyPropertiesPtr = pQueueFamilyProperties)
            ((delegate* unmanaged<VkPhysicalDevice, int*, VkQueueFamilyProperties2*, void>)handle.Functions.vkGetPhysicalDeviceQueueFamilyProperties2.Invoke)(handle.Handle, pQueueFamilyPropertyCountPtr, pQueueFamilyPropertiesPtr);
    }

    /// <summary>
    /// Same shape as GetMemoryProperties with a pNext chain on the output; structures chained there
    /// must stay in place for the call.
    /// </summary>
    public static void GetMemoryProperties2(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref VkPhysicalDeviceMemoryProperties2 pMemoryProperties)
    {
        fixed (VkPhysicalDeviceMemoryProperties2* pMemoryPropertiesPtr = &pMemoryProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceMemoryProperties2*, void>)handle.Functions.vkGetPhysicalDeviceMemoryProperties2.Invoke)(handle.Handle, pMemoryPropertiesPtr);
    }

    /// <summary>
    /// Combines an input read through in with the two-call count and span. An unsupported format
    /// combination gives a count of zero rather than an error, since the command has no result
    /// code.
    /// </summary>
    public static void GetSparseImageFormatProperties2(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceSparseImageFormatInfo2 pFormatInfo, ref int pPropertyCount, ReadOnlySpan<VkSparseImageFormatProperties2> pProperties)
    {
        fixed (VkPhysicalDeviceSparseImageFormatInfo2* pFormatInfoPtr = &pFormatInfo)
        fixed (int* pPropertyCountPtr = &pPropertyCount)
        fixed (VkSparseImageFormatProperties2* pPropertiesPtr = pProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceSparseImageFormatInfo2*, int*, VkSparseImageFormatProperties2*, void>)handle.Functions.vkGetPhysicalDeviceSparseImageFormatProperties2.Invoke)(handle.Handle, pFormatInfoPtr, pPropertyCountPtr, pPropertiesPtr);
    }

    /// <summary>
    /// Reports how buffers with the external handle type named in pExternalBufferInfo can be
    /// exported or imported. The input is only read, and the output is filled in place with no
    /// result code.
    /// </summary>
    public static void GetExternalBufferProperties(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceExternalBufferInfo pExternalBufferInfo, ref VkExternalBufferProperties pExternalBufferProperties)
    {
        fixed (VkPhysicalDeviceExternalBufferInfo* pExternalBufferInfoPtr = &pExternalBufferInfo)
        fixed (VkExternalBufferProperties* pExternalBufferPropertiesPtr = &pExternalBufferProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceExternalBufferInfo*, VkExternalBufferProperties*, void>)handle.Functions.vkGetPhysicalDeviceExternalBufferProperties.Invoke)(handle.Handle, pExternalBufferInfoPtr, pExternalBufferPropertiesPtr);
    }

    /// <summary>
    /// Same pattern for fences: one input described by pExternalFenceInfo and one output written in
    /// place, with nothing returned.
    /// </summary>
    public static void GetExternalFenceProperties(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceExternalFenceInfo pExternalFenceInfo, ref VkExternalFenceProperties pExternalFenceProperties)
    {
        fixed (VkPhysicalDeviceExternalFenceInfo* pExternalFenceInfoPtr = &pExternalFenceInfo)
        fixed (VkExternalFenceProperties* pExternalFencePropertiesPtr = &pExternalFenceProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceExternalFenceInfo*, VkExternalFenceProperties*, void>)handle.Functions.vkGetPhysicalDeviceExternalFenceProperties.Invoke)(handle.Handle, pExternalFenceInfoPtr, pExternalFencePropertiesPtr);
    }

    /// <summary>
    /// Same pattern for semaphores; only the pinned structure types differ from the buffer and
    /// fence forms.
    /// </summary>
    public static void GetExternalSemaphoreProperties(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceExternalSemaphoreInfo pExternalSemaphoreInfo, ref VkExternalSemaphoreProperties pExternalSemaphoreProperties)
    {
        fixed (VkPhysicalDeviceExternalSemaphoreInfo* pExternalSemaphoreInfoPtr = &pExternalSemaphoreInfo)
        fixed (VkExternalSemaphoreProperties* pExternalSemaphorePropertiesPtr = &pExternalSemaphoreProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceExternalSemaphoreInfo*, VkExternalSemaphoreProperties*, void>)handle.Functions.vkGetPhysicalDeviceExternalSemaphoreProperties.Invoke)(handle.Handle, pExternalSemaphoreInfoPtr, pExternalSemaphorePropertiesPtr);
    }

    /// <summary>
    /// Two-call enumeration of the tools active on the device, such as validation layers; when none
    /// are active, the count comes back as zero.
    /// </summary>
    public static VkResult GetToolProperties(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref int pToolCount, ReadOnlySpan<VkPhysicalDeviceToolProperties> pToolProperties)
    {
        fixed (int* pToolCountPtr = &pToolCount)
        fixed (VkPhysicalDeviceToolProperties* pToolPropertiesPtr = pToolProperties)
            return ((delegate* unmanaged<VkPhysicalDevice, int*, VkPhysicalDeviceToolProperties*, VkResult>)handle.Functions.vkGetPhysicalDeviceToolProperties.Invoke)(handle.Handle, pToolCountPtr, pToolPropertiesPtr);
    }

    /// <summary>
    /// The surface handle is passed by value. pSurfaceCapabilities holds the current, minimum and
    /// maximum extents and image counts, and it is meaningful only when the result is success.
    /// </summary>
    public static VkResult GetSurfaceCapabilitiesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkSurfaceKHR surface, ref VkSurfaceCapabilitiesKHR pSurfaceCapabilities)
    {
        fixed (VkSurfaceCapabilitiesKHR* pSurfaceCapabilitiesPtr = &pSurfaceCapabilities)
            return ((delegate* unmanaged<VkPhysicalDevice, VkSurfaceKHR, VkSurfaceCapabilitiesKHR*, VkResult>)handle.Functions.vkGetPhysicalDeviceSurfaceCapabilitiesKHR.Invoke)(handle.Handle, surface, pSurfaceCapabilitiesPtr);
    }

    /// <summary>
    /// Two-call query of the format and color-space pairs that the surface accepts; a swapchain's
    /// format must be one of the pairs returned here.
    /// </summary>
    public static VkResult GetSurfaceFormatsKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkSurfaceKHR surface, ref int pSurfaceFormatCount, ReadOnlySpan<VkSurfaceFormatKHR> pSurfaceFormats)
    {
        fixed (int* pSurfaceFormatCountPtr = &pSurfaceFormatCount)
        fixed (VkSurfaceFormatKHR* pSurfaceFormatsPtr = pSurfaceFormats)
            return ((delegate* unmanaged<VkPhysicalDevice, VkSurfaceKHR, int*, VkSurfaceFormatKHR*, VkResult>)handle.Functions.vkGetPhysicalDeviceSurfaceFormatsKHR.Invoke)(handle.Handle, surface, pSurfaceFormatCountPtr, pSurfaceFormatsPtr);
    }

    /// <summary>
    /// Two-call query of the present modes for the surface; each element is a VkPresentModeKHR
    /// value written directly into the span's memory.
    /// </summary>
    public static VkResult GetSurfacePresentModesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkSurfaceKHR surface, ref int pPresentModeCount, ReadOnlySpan<VkPresentModeKHR> pPresentModes)
    {
        fixed (int* pPresentModeCountPtr = &pPresentModeCount)
        fixed (VkPresentModeKHR* pPresentModesPtr = pPresentModes)
            return ((delegate* unmanaged<VkPhysicalDevice, VkSurfaceKHR, int*, VkPresentModeKHR*, VkResult>)handle.Functions.vkGetPhysicalDeviceSurfacePresentModesKHR.Invoke)(handle.Handle, surface, pPresentModeCountPtr, pPresentModesPtr);
    }

    /// <summary>
    /// Two-call query of the areas of the surface that this device presents to, which matters when
    /// several devices in a group share one surface.
    /// </summary>
    public static VkResult GetPresentRectanglesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkSurfaceKHR surface, ref int pRectCount, ReadOnlySpan<VkRect2D> pRects)
    {
        fixed (int* pRectCountPtr = &pRectCount)
        fixed (VkRect2D* pRectsPtr = pRects)
            return ((delegate* unmanaged<VkPhysicalDevice, VkSurfaceKHR, int*, VkRect2D*, VkResult>)handle.Functions.vkGetPhysicalDevicePresentRectanglesKHR.Invoke)(handle.Handle, surface, pRectCountPtr, pRectsPtr);
    }

    /// <summary>
    /// Two-call query of the displays attached to the device; the VkDisplayKHR handles inside the
    /// results are what GetDisplayModePropertiesKHR expects.
    /// </summary>
    public static VkResult GetDisplayPropertiesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref int pPropertyCount, ReadOnlySpan<VkDisplayPropertiesKHR> pProperties)
    {
        fixed (int* pPropertyCountPtr = &pPropertyCount)
        fixed (VkDisplayPropertiesKHR* pPropertiesPtr = pProperties)
            return ((delegate* unmanaged<VkPhysicalDevice, int*, VkDisplayPropertiesKHR*, VkResult>)handle.Functions.vkGetPhysicalDeviceDisplayPropertiesKHR.Invoke)(handle.Handle, pPropertyCountPtr, pPropertiesPtr);
    }

    /// <summary>
    /// Two-call query of display planes; a plane's position in this list is the planeIndex that the
    /// plane-specific calls below expect.
    /// </summary>
    public static VkResult GetDisplayPlanePropertiesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref int pPropertyCount, ReadOnlySpan<VkDisplayPlanePropertiesKHR> pProperties)
    {
        fixed (int* pPropertyCountPtr = &pPropertyCount)
        fixed (VkDisplayPlanePropertiesKHR* pPropertiesPtr = pProperties)
            return ((delegate* unmanaged<VkPhysicalDevice, int*, VkDisplayPlanePropertiesKHR*, VkResult>)handle.Functions.vkGetPhysicalDeviceDisplayPlanePropertiesKHR.Invoke)(handle.Handle, pPropertyCountPtr, pPropertiesPtr);
    }

    /// <summary>
    /// planeIndex must be below the plane count from GetDisplayPlanePropertiesKHR. Through the
    /// two-call pattern, the span receives the displays that the plane can show on.
    /// </summary>
    public static VkResult GetDisplayPlaneSupportedDisplaysKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, int planeIndex, ref int pDisplayCount, ReadOnlySpan<VkDisplayKHR> pDisplays)
    {
        fixed (int* pDisplayCountPtr = &pDisplayCount)
        fixed (VkDisplayKHR* pDisplaysPtr = pDisplays)
            return ((delegate* unmanaged<VkPhysicalDevice, int, int*, VkDisplayKHR*, VkResult>)handle.Functions.vkGetDisplayPlaneSupportedDisplaysKHR.Invoke)(handle.Handle, planeIndex, pDisplayCountPtr, pDisplaysPtr);
    }

    /// <summary>
    /// Two-call query of the modes of one display; the display must come from this device's own
    /// display queries.
    /// </summary>
    public static VkResult GetDisplayModePropertiesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkDisplayKHR display, ref int pPropertyCount, ReadOnlySpan<VkDisplayModePropertiesKHR> pProperties)
    {
        fixed (int* pPropertyCountPtr = &pPropertyCount)
        fixed (VkDisplayModePropertiesKHR* pPropertiesPtr = pProperties)
            return ((delegate* unmanaged<VkPhysicalDevice, VkDisplayKHR, int*, VkDisplayModePropertiesKHR*, VkResult>)handle.Functions.vkGetDisplayModePropertiesKHR.Invoke)(handle.Handle, display, pPropertyCountPtr, pPropertiesPtr);
    }

    /// <summary>
    /// Takes a mode handle and a plane index by value, and fills in the plane's position and extent
    /// limits for that mode, with a result code.
    /// </summary>
    public static VkResult GetDisplayPlaneCapabilitiesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkDisplayModeKHR mode, int planeIndex, ref VkDisplayPlaneCapabilitiesKHR pCapabilities)
    {
        fixed (VkDisplayPlaneCapabilitiesKHR* pCapabilitiesPtr = &pCapabilities)
            return ((delegate* unmanaged<VkPhysicalDevice, VkDisplayModeKHR, int, VkDisplayPlaneCapabilitiesKHR*, VkResult>)handle.Functions.vkGetDisplayPlaneCapabilitiesKHR.Invoke)(handle.Handle, mode, planeIndex, pCapabilitiesPtr);
    }

    /// <summary>
    /// pVideoProfile arrives as a raw pointer and is passed on without pinning, so the caller must
    /// keep it fixed for the call; only the output is pinned here.
    /// </summary>
    public static VkResult GetVideoCapabilitiesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkVideoProfileInfoKHR* pVideoProfile, ref VkVideoCapabilitiesKHR pCapabilities)
    {
        fixed (VkVideoCapabilitiesKHR* pCapabilitiesPtr = &pCapabilities)
            return ((delegate* unmanaged<VkPhysicalDevice, VkVideoProfileInfoKHR*, VkVideoCapabilitiesKHR*, VkResult>)handle.Functions.vkGetPhysicalDeviceVideoCapabilitiesKHR.Invoke)(handle.Handle, pVideoProfile, pCapabilitiesPtr);
    }

    /// <summary>
    /// The input is pinned from in, followed by the usual two-call count and span for the video
    /// formats that fit it.
    /// </summary>
    public static VkResult GetVideoFormatPropertiesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceVideoFormatInfoKHR pVideoFormatInfo, ref int pVideoFormatPropertyCount, ReadOnlySpan<VkVideoFormatPropertiesKHR> pVideoFormatProperties)
    {
        fixed (VkPhysicalDeviceVideoFormatInfoKHR* pVideoFormatInfoPtr = &pVideoFormatInfo)
        fixed (int* pVideoFormatPropertyCountPtr = &pVideoFormatPropertyCount)
        fixed (VkVideoFormatPropertiesKHR* pVideoFormatPropertiesPtr = pVideoFormatProperties)
            return ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceVideoFormatInfoKHR*, int*, VkVideoFormatPropertiesKHR*, VkResult>)handle.Functions.vkGetPhysicalDeviceVideoFormatPropertiesKHR.Invoke)(handle.Handle, pVideoFormatInfoPtr, pVideoFormatPropertyCountPtr, pVideoFormatPropertiesPtr);
    }

    /// <summary>
    /// Same shape as GetFeatures2, but it calls through the vkGetPhysicalDeviceFeatures2KHR entry
    /// of the table rather than the core entry.
    /// </summary>
    public static void GetFeatures2KHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref VkPhysicalDeviceFeatures2 pFeatures)
    {
        fixed (VkPhysicalDeviceFeatures2* pFeaturesPtr = &pFeatures)
            ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceFeatures2*, void>)handle.Functions.vkGetPhysicalDeviceFeatures2KHR.Invoke)(handle.Handle, pFeaturesPtr);
    }

    /// <summary>
    /// Calls through the KHR entry instead of the one GetProperties2 uses, with the same pNext
    /// pinning rule.
    /// </summary>
    public static void GetProperties2KHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref VkPhysicalDeviceProperties2 pProperties)
    {
        fixed (VkPhysicalDeviceProperties2* pPropertiesPtr = &pProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceProperties2*, void>)handle.Functions.vkGetPhysicalDeviceProperties2KHR.Invoke)(handle.Handle, pPropertiesPtr);
    }

    /// <summary>
    /// Calls through the KHR entry instead of the one GetFormatProperties2 uses; the arguments and
    /// output are identical.
    /// </summary>
    public static void GetFormatProperties2KHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkFormat format, ref VkFormatProperties2 pFormatProperties)
    {
        fixed (VkFormatProperties2* pFormatPropertiesPtr = &pFormatProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkFormat, VkFormatProperties2*, void>)handle.Functions.vkGetPhysicalDeviceFormatProperties2KHR.Invoke)(handle.Handle, format, pFormatPropertiesPtr);
    }

    /// <summary>
    /// Unlike GetQueueFamilyProperties2, the count arrives as a raw pointer that is passed on
    /// unpinned, and the output is a reference to one element. The driver writes up to the count's
    /// value of elements starting at that reference. With a count of 3, pQueueFamilyProperties must
    /// therefore be the first of at least three contiguous, non-moving elements.
    /// </summary>
    public static void GetQueueFamilyProperties2KHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, int* pQueueFamilyPropertyCount, ref VkQueueFamilyProperties2 pQueueFamilyProperties)
    {
        // Only the output reference is pinned; the count pointer is the caller's to keep valid.
        fixed (VkQueueFamilyProperties2* pQueueFamilyPropertiesPtr = &pQueueFamilyProperties)
            ((delegate* unmanaged<VkPhysicalDevice, int*, VkQueueFamilyProperties2*, void>)handle.Functions.vkGetPhysicalDeviceQueueFamilyProperties2KHR.Invoke)(handle.Handle, pQueueFamilyPropertyCount, pQueueFamilyPropertiesPtr);
    }

    /// <summary>
    /// Calls through the KHR entry instead of the one GetMemoryProperties2 uses; the output chain
    /// follows the same pinning rule.
    /// </summary>
    public static void GetMemoryProperties2KHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref VkPhysicalDeviceMemoryProperties2 pMemoryProperties)
    {
        fixed (VkPhysicalDeviceMemoryProperties2* pMemoryPropertiesPtr = &pMemoryProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceMemoryProperties2*, void>)handle.Functions.vkGetPhysicalDeviceMemoryProperties2KHR.Invoke)(handle.Handle, pMemoryPropertiesPtr);
    }

    /// <summary>
    /// Raw count pointer and a reference to the first output element, as in
    /// GetQueueFamilyProperties2KHR; the memory behind pProperties must hold as many elements as
    /// the count says.
    /// </summary>
    public static void GetSparseImageFormatProperties2KHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceSparseImageFormatInfo2 pFormatInfo, int* pPropertyCount, ref VkSparseImageFormatProperties2 pProperties)
    {
        fixed (VkPhysicalDeviceSparseImageFormatInfo2* pFormatInfoPtr = &pFormatInfo)
        fixed (VkSparseImageFormatProperties2* pPropertiesPtr = &pProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceSparseImageFormatInfo2*, int*, VkSparseImageFormatProperties2*, void>)handle.Functions.vkGetPhysicalDeviceSparseImageFormatProperties2KHR.Invoke)(handle.Handle, pFormatInfoPtr, pPropertyCount, pPropertiesPtr);
    }

    /// <summary>
    /// Calls through the KHR entry instead of the one GetExternalBufferProperties uses, with the
    /// same input and output.
    /// </summary>
    public static void GetExternalBufferPropertiesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceExternalBufferInfo pExternalBufferInfo, ref VkExternalBufferProperties pExternalBufferProperties)
    {
        fixed (VkPhysicalDeviceExternalBufferInfo* pExternalBufferInfoPtr = &pExternalBufferInfo)
        fixed (VkExternalBufferProperties* pExternalBufferPropertiesPtr = &pExternalBufferProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceExternalBufferInfo*, VkExternalBufferProperties*, void>)handle.Functions.vkGetPhysicalDeviceExternalBufferPropertiesKHR.Invoke)(handle.Handle, pExternalBufferInfoPtr, pExternalBufferPropertiesPtr);
    }

    /// <summary>
    /// Calls through the KHR entry for the semaphore query; same in-and-ref shape and no result
    /// code.
    /// </summary>
    public static void GetExternalSemaphorePropertiesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceExternalSemaphoreInfo pExternalSemaphoreInfo, ref VkExternalSemaphoreProperties pExternalSemaphoreProperties)
    {
        fixed (VkPhysicalDeviceExternalSemaphoreInfo* pExternalSemaphoreInfoPtr = &pExternalSemaphoreInfo)
        fixed (VkExternalSemaphoreProperties* pExternalSemaphorePropertiesPtr = &pExternalSemaphoreProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceExternalSemaphoreInfo*, VkExternalSemaphoreProperties*, void>)handle.Functions.vkGetPhysicalDeviceExternalSemaphorePropertiesKHR.Invoke)(handle.Handle, pExternalSemaphoreInfoPtr, pExternalSemaphorePropertiesPtr);
    }

    /// <summary>
    /// Calls through the KHR entry for the fence query; same in-and-ref shape and no result code.
    /// </summary>
    public static void GetExternalFencePropertiesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceExternalFenceInfo pExternalFenceInfo, ref VkExternalFenceProperties pExternalFenceProperties)
    {
        fixed (VkPhysicalDeviceExternalFenceInfo* pExternalFenceInfoPtr = &pExternalFenceInfo)
        fixed (VkExternalFenceProperties* pExternalFencePropertiesPtr = &pExternalFenceProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceExternalFenceInfo*, VkExternalFenceProperties*, void>)handle.Functions.vkGetPhysicalDeviceExternalFencePropertiesKHR.Invoke)(handle.Handle, pExternalFenceInfoPtr, pExternalFencePropertiesPtr);
    }

    /// <summary>
    /// Two output spans share one count. On the filling call both must hold at least that many
    /// elements, because the driver writes counter i and its description i at the same position. On
    /// the counting call both spans are empty and pass null.
    /// </summary>
    public static VkResult EnumeratePhysicalDeviceQueueFamilyPerformanceQueryCountersKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, int queueFamilyIndex, ref int pCounterCount, ReadOnlySpan<VkPerformanceCounterKHR> pCounters, ReadOnlySpan<VkPerformanceCounterDescriptionKHR> pCounterDescriptions)
    {
        fixed (int* pCounterCountPtr = &pCounterCount)
        fixed (VkPerformanceCounterKHR* pCountersPtr = pCounters)
        fixed (VkPerformanceCounterDescriptionKHR* pCounterDescriptionsPtr = pCounterDescriptions)
            return ((delegate* unmanaged<VkPhysicalDevice, int, int*, VkPerformanceCounterKHR*, VkPerformanceCounterDescriptionKHR*, VkResult>)handle.Functions.vkEnumeratePhysicalDeviceQueueFamilyPerformanceQueryCountersKHR.Invoke)(handle.Handle, queueFamilyIndex, pCounterCountPtr, pCountersPtr, pCounterDescriptionsPtr);
    }

    /// <summary>
    /// The surface is named inside pSurfaceInfo rather than passed by value as in
    /// GetSurfaceCapabilitiesKHR; extra output structures hang off pSurfaceCapabilities.pNext.
    /// </summary>
    public static VkResult GetSurfaceCapabilities2KHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceSurfaceInfo2KHR pSurfaceInfo, ref VkSurfaceCapabilities2KHR pSurfaceCapabilities)
    {
        fixed (VkPhysicalDeviceSurfaceInfo2KHR* pSurfaceInfoPtr = &pSurfaceInfo)
        fixed (VkSurfaceCapabilities2KHR* pSurfaceCapabilitiesPtr = &pSurfaceCapabilities)
            return ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceSurfaceInfo2KHR*, VkSurfaceCapabilities2KHR*, VkResult>)handle.Functions.vkGetPhysicalDeviceSurfaceCapabilities2KHR.Invoke)(handle.Handle, pSurfaceInfoPtr, pSurfaceCapabilitiesPtr);
    }

    /// <summary>
    /// Two-call form of GetSurfaceFormatsKHR that takes the surface through pSurfaceInfo; each
    /// output element needs its sType set before the filling call.
    /// </summary>
    public static VkResult GetSurfaceFormats2KHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceSurfaceInfo2KHR pSurfaceInfo, ref int pSurfaceFormatCount, ReadOnlySpan<VkSurfaceFormat2KHR> pSurfaceFormats)
    {
        fixed (VkPhysicalDeviceSurfaceInfo2KHR* pSurfaceInfoPtr = &pSurfaceInfo)
        fixed (int* pSurfaceFormatCountPtr = &pSurfaceFormatCount)
        fixed (VkSurfaceFormat2KHR* pSurfaceFormatsPtr = pSurfaceFormats)
            return ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceSurfaceInfo2KHR*, int*, VkSurfaceFormat2KHR*, VkResult>)handle.Functions.vkGetPhysicalDeviceSurfaceFormats2KHR.Invoke)(handle.Handle, pSurfaceInfoPtr, pSurfaceFormatCountPtr, pSurfaceFormatsPtr);
    }

    /// <summary>
    /// Two-call display query that returns the chainable form of the display properties; sType must
    /// be set in each element of the span.
    /// </summary>
    public static VkResult GetDisplayProperties2KHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref int pPropertyCount, ReadOnlySpan<VkDisplayProperties2KHR> pProperties)
    {
        fixed (int* pPropertyCountPtr = &pPropertyCount)
        fixed (VkDisplayProperties2KHR* pPropertiesPtr = pProperties)
            return ((delegate* unmanaged<VkPhysicalDevice, int*, VkDisplayProperties2KHR*, VkResult>)handle.Functions.vkGetPhysicalDeviceDisplayProperties2KHR.Invoke)(handle.Handle, pPropertyCountPtr, pPropertiesPtr);
    }

    /// <summary>
    /// Chainable form of GetDisplayPlanePropertiesKHR, with the same two-call count and per-element
    /// sType rule.
    /// </summary>
    public static VkResult GetDisplayPlaneProperties2KHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref int pPropertyCount, ReadOnlySpan<VkDisplayPlaneProperties2KHR> pProperties)
    {
        fixed (int* pPropertyCountPtr = &pPropertyCount)
        fixed (VkDisplayPlaneProperties2KHR* pPropertiesPtr = pProperties)
            return ((delegate* unmanaged<VkPhysicalDevice, int*, VkDisplayPlaneProperties2KHR*, VkResult>)handle.Functions.vkGetPhysicalDeviceDisplayPlaneProperties2KHR.Invoke)(handle.Handle, pPropertyCountPtr, pPropertiesPtr);
    }

    /// <summary>
    /// Chainable form of GetDisplayModePropertiesKHR for the one display passed by value.
    /// </summary>
    public static VkResult GetDisplayModeProperties2KHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkDisplayKHR display, ref int pPropertyCount, ReadOnlySpan<VkDisplayModeProperties2KHR> pProperties)
    {
        fixed (int* pPropertyCountPtr = &pPropertyCount)
        fixed (VkDisplayModeProperties2KHR* pPropertiesPtr = pProperties)
            return ((delegate* unmanaged<VkPhysicalDevice, VkDisplayKHR, int*, VkDisplayModeProperties2KHR*, VkResult>)handle.Functions.vkGetDisplayModeProperties2KHR.Invoke)(handle.Handle, display, pPropertyCountPtr, pPropertiesPtr);
    }

    /// <summary>
    /// The mode and plane index travel inside pDisplayPlaneInfo instead of as separate arguments as
    /// in GetDisplayPlaneCapabilitiesKHR.
    /// </summary>
    public static VkResult GetDisplayPlaneCapabilities2KHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkDisplayPlaneInfo2KHR pDisplayPlaneInfo, ref VkDisplayPlaneCapabilities2KHR pCapabilities)
    {
        fixed (VkDisplayPlaneInfo2KHR* pDisplayPlaneInfoPtr = &pDisplayPlaneInfo)
        fixed (VkDisplayPlaneCapabilities2KHR* pCapabilitiesPtr = &pCapabilities)
            return ((delegate* unmanaged<VkPhysicalDevice, VkDisplayPlaneInfo2KHR*, VkDisplayPlaneCapabilities2KHR*, VkResult>)handle.Functions.vkGetDisplayPlaneCapabilities2KHR.Invoke)(handle.Handle, pDisplayPlaneInfoPtr, pCapabilitiesPtr);
    }

    /// <summary>
    /// Two-call query of the fragment shading rates the device supports, each listed with the
    /// sample counts it allows.
    /// </summary>
    public static VkResult GetFragmentShadingRatesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref int pFragmentShadingRateCount, ReadOnlySpan<VkPhysicalDeviceFragmentShadingRateKHR> pFragmentShadingRates)
    {
        fixed (int* pFragmentShadingRateCountPtr = &pFragmentShadingRateCount)
        fixed (VkPhysicalDeviceFragmentShadingRateKHR* pFragmentShadingRatesPtr = pFragmentShadingRates)
            return ((delegate* unmanaged<VkPhysicalDevice, int*, VkPhysicalDeviceFragmentShadingRateKHR*, VkResult>)handle.Functions.vkGetPhysicalDeviceFragmentShadingRatesKHR.Invoke)(handle.Handle, pFragmentShadingRateCountPtr, pFragmentShadingRatesPtr);
    }

    /// <summary>
    /// The input selects a video profile and a quality level; the output is filled in place and
    /// should be read only on success.
    /// </summary>
    public static VkResult GetVideoEncodeQualityLevelPropertiesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceVideoEncodeQualityLevelInfoKHR pQualityLevelInfo, ref VkVideoEncodeQualityLevelPropertiesKHR pQualityLevelProperties)
    {
        fixed (VkPhysicalDeviceVideoEncodeQualityLevelInfoKHR* pQualityLevelInfoPtr = &pQualityLevelInfo)
        fixed (VkVideoEncodeQualityLevelPropertiesKHR* pQualityLevelPropertiesPtr = &pQualityLevelProperties)
            return ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceVideoEncodeQualityLevelInfoKHR*, VkVideoEncodeQualityLevelPropertiesKHR*, VkResult>)handle.Functions.vkGetPhysicalDeviceVideoEncodeQualityLevelPropertiesKHR.Invoke)(handle.Handle, pQualityLevelInfoPtr, pQualityLevelPropertiesPtr);
    }

    /// <summary>
    /// Two-call query of the cooperative matrix sizes and component types the device supports.
    /// </summary>
    public static VkResult GetCooperativeMatrixPropertiesKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref int pPropertyCount, ReadOnlySpan<VkCooperativeMatrixPropertiesKHR> pProperties)
    {
        fixed (int* pPropertyCountPtr = &pPropertyCount)
        fixed (VkCooperativeMatrixPropertiesKHR* pPropertiesPtr = pProperties)
            return ((delegate* unmanaged<VkPhysicalDevice, int*, VkCooperativeMatrixPropertiesKHR*, VkResult>)handle.Functions.vkGetPhysicalDeviceCooperativeMatrixPropertiesKHR.Invoke)(handle.Handle, pPropertyCountPtr, pPropertiesPtr);
    }

    /// <summary>
    /// Two-call query of the time domains usable for calibrated timestamps; each element is one
    /// VkTimeDomainKHR value.
    /// </summary>
    public static VkResult GetCalibrateableTimeDomainsKHR(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref int pTimeDomainCount, ReadOnlySpan<VkTimeDomainKHR> pTimeDomains)
    {
        fixed (int* pTimeDomainCountPtr = &pTimeDomainCount)
        fixed (VkTimeDomainKHR* pTimeDomainsPtr = pTimeDomains)
            return ((delegate* unmanaged<VkPhysicalDevice, int*, VkTimeDomainKHR*, VkResult>)handle.Functions.vkGetPhysicalDeviceCalibrateableTimeDomainsKHR.Invoke)(handle.Handle, pTimeDomainCountPtr, pTimeDomainsPtr);
    }

    /// <summary>
    /// Same argument order as GetImageFormatProperties, with externalHandleType added just before
    /// the output pointer.
    /// </summary>
    public static VkResult GetExternalImageFormatPropertiesNV(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkFormat format, VkImageType type, VkImageTiling tiling, VkImageUsageFlags usage, VkImageCreateFlags flags, VkExternalMemoryHandleTypeFlagsNV externalHandleType, ref VkExternalImageFormatPropertiesNV pExternalImageFormatProperties)
    {
        fixed (VkExternalImageFormatPropertiesNV* pExternalImageFormatPropertiesPtr = &pExternalImageFormatProperties)
            return ((delegate* unmanaged<VkPhysicalDevice, VkFormat, VkImageType, VkImageTiling, VkImageUsageFlags, VkImageCreateFlags, VkExternalMemoryHandleTypeFlagsNV, VkExternalImageFormatPropertiesNV*, VkResult>)handle.Functions.vkGetPhysicalDeviceExternalImageFormatPropertiesNV.Invoke)(handle.Handle, format, type, tiling, usage, flags, externalHandleType, pExternalImageFormatPropertiesPtr);
    }

    /// <summary>
    /// Takes the surface by value like GetSurfaceCapabilitiesKHR, but fills the EXT output
    /// structure instead.
    /// </summary>
    public static VkResult GetSurfaceCapabilities2EXT(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkSurfaceKHR surface, ref VkSurfaceCapabilities2EXT pSurfaceCapabilities)
    {
        fixed (VkSurfaceCapabilities2EXT* pSurfaceCapabilitiesPtr = &pSurfaceCapabilities)
            return ((delegate* unmanaged<VkPhysicalDevice, VkSurfaceKHR, VkSurfaceCapabilities2EXT*, VkResult>)handle.Functions.vkGetPhysicalDeviceSurfaceCapabilities2EXT.Invoke)(handle.Handle, surface, pSurfaceCapabilitiesPtr);
    }

    /// <summary>
    /// samples names a single sample count; the output is written in place and no result code comes
    /// back.
    /// </summary>
    public static void GetMultisamplePropertiesEXT(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, VkSampleCountFlags samples, ref VkMultisamplePropertiesEXT pMultisampleProperties)
    {
        fixed (VkMultisamplePropertiesEXT* pMultisamplePropertiesPtr = &pMultisampleProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkSampleCountFlags, VkMultisamplePropertiesEXT*, void>)handle.Functions.vkGetPhysicalDeviceMultisamplePropertiesEXT.Invoke)(handle.Handle, samples, pMultisamplePropertiesPtr);
    }

    /// <summary>
    /// NV form of the cooperative matrix query, with its own element type and the same two-call
    /// pattern.
    /// </summary>
    public static VkResult GetCooperativeMatrixPropertiesNV(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref int pPropertyCount, ReadOnlySpan<VkCooperativeMatrixPropertiesNV> pProperties)
    {
        fixed (int* pPropertyCountPtr = &pPropertyCount)
        fixed (VkCooperativeMatrixPropertiesNV* pPropertiesPtr = pProperties)
            return ((delegate* unmanaged<VkPhysicalDevice, int*, VkCooperativeMatrixPropertiesNV*, VkResult>)handle.Functions.vkGetPhysicalDeviceCooperativeMatrixPropertiesNV.Invoke)(handle.Handle, pPropertyCountPtr, pPropertiesPtr);
    }

    /// <summary>
    /// Two-call query of the sample-count combinations the device supports for framebuffers with
    /// mixed samples.
    /// </summary>
    public static VkResult GetSupportedFramebufferMixedSamplesCombinationsNV(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref int pCombinationCount, ReadOnlySpan<VkFramebufferMixedSamplesCombinationNV> pCombinations)
    {
        fixed (int* pCombinationCountPtr = &pCombinationCount)
        fixed (VkFramebufferMixedSamplesCombinationNV* pCombinationsPtr = pCombinations)
            return ((delegate* unmanaged<VkPhysicalDevice, int*, VkFramebufferMixedSamplesCombinationNV*, VkResult>)handle.Functions.vkGetPhysicalDeviceSupportedFramebufferMixedSamplesCombinationsNV.Invoke)(handle.Handle, pCombinationCountPtr, pCombinationsPtr);
    }

    /// <summary>
    /// Same in-and-ref shape as the other external-property queries, applied to tensors; no result
    /// code.
    /// </summary>
    public static void GetExternalTensorPropertiesARM(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceExternalTensorInfoARM pExternalTensorInfo, ref VkExternalTensorPropertiesARM pExternalTensorProperties)
    {
        fixed (VkPhysicalDeviceExternalTensorInfoARM* pExternalTensorInfoPtr = &pExternalTensorInfo)
        fixed (VkExternalTensorPropertiesARM* pExternalTensorPropertiesPtr = &pExternalTensorProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceExternalTensorInfoARM*, VkExternalTensorPropertiesARM*, void>)handle.Functions.vkGetPhysicalDeviceExternalTensorPropertiesARM.Invoke)(handle.Handle, pExternalTensorInfoPtr, pExternalTensorPropertiesPtr);
    }

    /// <summary>
    /// The input describes the optical flow usage; the count and span then follow the two-call
    /// pattern for matching formats.
    /// </summary>
    public static VkResult GetOpticalFlowImageFormatsNV(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkOpticalFlowImageFormatInfoNV pOpticalFlowImageFormatInfo, ref int pFormatCount, ReadOnlySpan<VkOpticalFlowImageFormatPropertiesNV> pImageFormatProperties)
    {
        fixed (VkOpticalFlowImageFormatInfoNV* pOpticalFlowImageFormatInfoPtr = &pOpticalFlowImageFormatInfo)
        fixed (int* pFormatCountPtr = &pFormatCount)
        fixed (VkOpticalFlowImageFormatPropertiesNV* pImageFormatPropertiesPtr = pImageFormatProperties)
            return ((delegate* unmanaged<VkPhysicalDevice, VkOpticalFlowImageFormatInfoNV*, int*, VkOpticalFlowImageFormatPropertiesNV*, VkResult>)handle.Functions.vkGetPhysicalDeviceOpticalFlowImageFormatsNV.Invoke)(handle.Handle, pOpticalFlowImageFormatInfoPtr, pFormatCountPtr, pImageFormatPropertiesPtr);
    }

    /// <summary>
    /// Two-call query of cooperative vector properties, with a span of the matching element type.
    /// </summary>
    public static VkResult GetCooperativeVectorPropertiesNV(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref int pPropertyCount, ReadOnlySpan<VkCooperativeVectorPropertiesNV> pProperties)
    {
        fixed (int* pPropertyCountPtr = &pPropertyCount)
        fixed (VkCooperativeVectorPropertiesNV* pPropertiesPtr = pProperties)
            return ((delegate* unmanaged<VkPhysicalDevice, int*, VkCooperativeVectorPropertiesNV*, VkResult>)handle.Functions.vkGetPhysicalDeviceCooperativeVectorPropertiesNV.Invoke)(handle.Handle, pPropertyCountPtr, pPropertiesPtr);
    }

    /// <summary>
    /// queueFamilyIndex selects one family; the count and span then follow the two-call pattern for
    /// that family only.
    /// </summary>
    public static VkResult GetQueueFamilyDataGraphPropertiesARM(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, int queueFamilyIndex, ref int pQueueFamilyDataGraphPropertyCount, ReadOnlySpan<VkQueueFamilyDataGraphPropertiesARM> pQueueFamilyDataGraphProperties)
    {
        fixed (int* pQueueFamilyDataGraphPropertyCountPtr = &pQueueFamilyDataGraphPropertyCount)
        fixed (VkQueueFamilyDataGraphPropertiesARM* pQueueFamilyDataGraphPropertiesPtr = pQueueFamilyDataGraphProperties)
            return ((delegate* unmanaged<VkPhysicalDevice, int, int*, VkQueueFamilyDataGraphPropertiesARM*, VkResult>)handle.Functions.vkGetPhysicalDeviceQueueFamilyDataGraphPropertiesARM.Invoke)(handle.Handle, queueFamilyIndex, pQueueFamilyDataGraphPropertyCountPtr, pQueueFamilyDataGraphPropertiesPtr);
    }

    /// <summary>
    /// The input and output are each pinned from the caller's variables for the single call;
    /// nothing is returned.
    /// </summary>
    public static void GetQueueFamilyDataGraphProcessingEnginePropertiesARM(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, in VkPhysicalDeviceQueueFamilyDataGraphProcessingEngineInfoARM pQueueFamilyDataGraphProcessingEngineInfo, ref VkQueueFamilyDataGraphProcessingEnginePropertiesARM pQueueFamilyDataGraphProcessingEngineProperties)
    {
        fixed (VkPhysicalDeviceQueueFamilyDataGraphProcessingEngineInfoARM* pQueueFamilyDataGraphProcessingEngineInfoPtr = &pQueueFamilyDataGraphProcessingEngineInfo)
        fixed (VkQueueFamilyDataGraphProcessingEnginePropertiesARM* pQueueFamilyDataGraphProcessingEnginePropertiesPtr = &pQueueFamilyDataGraphProcessingEngineProperties)
            ((delegate* unmanaged<VkPhysicalDevice, VkPhysicalDeviceQueueFamilyDataGraphProcessingEngineInfoARM*, VkQueueFamilyDataGraphProcessingEnginePropertiesARM*, void>)handle.Functions.vkGetPhysicalDeviceQueueFamilyDataGraphProcessingEnginePropertiesARM.Invoke)(handle.Handle, pQueueFamilyDataGraphProcessingEngineInfoPtr, pQueueFamilyDataGraphProcessingEnginePropertiesPtr);
    }

    /// <summary>
    /// Two-call query of cooperative matrix properties for flexible dimensions.
    /// </summary>
    public static VkResult GetCooperativeMatrixFlexibleDimensionsPropertiesNV(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, ref int pPropertyCount, ReadOnlySpan<VkCooperativeMatrixFlexibleDimensionsPropertiesNV> pProperties)
    {
        fixed (int* pPropertyCountPtr = &pPropertyCount)
        fixed (VkCooperativeMatrixFlexibleDimensionsPropertiesNV* pPropertiesPtr = pProperties)
            return ((delegate* unmanaged<VkPhysicalDevice, int*, VkCooperativeMatrixFlexibleDimensionsPropertiesNV*, VkResult>)handle.Functions.vkGetPhysicalDeviceCooperativeMatrixFlexibleDimensionsPropertiesNV.Invoke)(handle.Handle, pPropertyCountPtr, pPropertiesPtr);
    }

    /// <summary>
    /// Same shape of two spans sharing one count as the KHR performance counter query, for the ARM
    /// counters of one queue family; on the filling call both spans must cover the count.
    /// </summary>
    public static VkResult EnumeratePhysicalDeviceQueueFamilyPerformanceCountersByRegionARM(this VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable> handle, int queueFamilyIndex, ref int pCounterCount, ReadOnlySpan<VkPerformanceCounterARM> pCounters, ReadOnlySpan<VkPerformanceCounterDescriptionARM> pCounterDescriptions)
    {
        fixed (int* pCounterCountPtr = &pCounterCount)
        fixed (VkPerformanceCounterARM* pCountersPtr = pCounters)
        fixed (VkPerformanceCounterDescriptionARM* pCounterDescriptionsPtr = pCounterDescriptions)
            return ((delegate* unmanaged<VkPhysicalDevice, int, int*, VkPerformanceCounterARM*, VkPerformanceCounterDescriptionARM*, VkResult>)handle.Functions.vkEnumeratePhysicalDeviceQueueFamilyPerformanceCountersByRegionARM.Invoke)(handle.Handle, queueFamilyIndex, pCounterCountPtr, pCountersPtr, pCounterDescriptionsPtr);
    }
}
