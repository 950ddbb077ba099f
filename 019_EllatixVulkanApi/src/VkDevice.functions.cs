/*
 * Wraps the device query commands, the ones that fill caller-supplied output instead of creating
 * objects, as extension methods over the device's function table. Each method pins its in inputs
 * and ref outputs with fixed, casts the matching table entry to an unmanaged function pointer, and
 * passes the raw handle first. The pinned pointers live only for that one call. Check never runs
 * here: void commands report nothing, and the others return the driver's VkResult unchanged,
 * Incomplete and negative codes included. Arrays use a ref count plus a span, and blobs use a ref
 * byte size plus a byte span. Suffixed variants read their own table entries but keep the same
 * shapes.
 */
namespace Ellatix.VulkanApi;

public static unsafe partial class VkDeviceExtensions
{
    /// <summary>
    /// Writes the size, alignment and allowed memory type bits into the caller's struct. Read these
    /// before AllocateMemory and BindBufferMemory, because the bind offset must respect the
    /// alignment. For example, with an alignment of 256, offset 512 is valid but 300 is not.
    /// </summary>
    public static void GetBufferMemoryRequirements(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkBuffer buffer, ref VkMemoryRequirements pMemoryRequirements)
    {
        fixed (VkMemoryRequirements* pMemoryRequirementsPtr = &pMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkBuffer, VkMemoryRequirements*, void>)handle.Functions.vkGetBufferMemoryRequirements.Invoke)(handle.Handle, buffer, pMemoryRequirementsPtr);
    }

    /// <summary>
    /// Image counterpart of the buffer query. It fills the same struct, and is called after the
    /// image is created and before its memory is allocated and bound.
    /// </summary>
    public static void GetImageMemoryRequirements(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkImage image, ref VkMemoryRequirements pMemoryRequirements)
    {
        fixed (VkMemoryRequirements* pMemoryRequirementsPtr = &pMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkImage, VkMemoryRequirements*, void>)handle.Functions.vkGetImageMemoryRequirements.Invoke)(handle.Handle, image, pMemoryRequirementsPtr);
    }

    /// <summary>
    /// Count-then-fill. First call with an empty span: it pins to a null pointer, so the driver
    /// writes only the element count. Then call again with a span of that many elements and the
    /// count set to its length. For example, a first call that yields 2 is followed by a call with
    /// a 2-element span.
    /// </summary>
    public static void GetImageSparseMemoryRequirements(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkImage image, ref int pSparseMemoryRequirementCount, ReadOnlySpan<VkSparseImageMemoryRequirements> pSparseMemoryRequirements)
    {
        fixed (int* pSparseMemoryRequirementCountPtr = &pSparseMemoryRequirementCount)
        fixed (VkSparseImageMemoryRequirements* pSparseMemoryRequirementsPtr = pSparseMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkImage, int*, VkSparseImageMemoryRequirements*, void>)handle.Functions.vkGetImageSparseMemoryRequirements.Invoke)(handle.Handle, image, pSparseMemoryRequirementCountPtr, pSparseMemoryRequirementsPtr);
    }

    /// <summary>
    /// pSubresource is a raw pointer passed through unpinned, so the caller keeps its target valid
    /// for the call. The offset, size and pitches of that subresource land in pLayout.
    /// </summary>
    public static void GetImageSubresourceLayout(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkImage image, VkImageSubresource* pSubresource, ref VkSubresourceLayout pLayout)
    {
        fixed (VkSubresourceLayout* pLayoutPtr = &pLayout)
            ((delegate* unmanaged<VkDevice, VkImage, VkImageSubresource*, VkSubresourceLayout*, void>)handle.Functions.vkGetImageSubresourceLayout.Invoke)(handle.Handle, image, pSubresource, pLayoutPtr);
    }

    /// <summary>
    /// Blob pattern. With an empty span the driver writes only the needed byte count to pDataSize.
    /// With a buffer, pDataSize carries the buffer length in and the bytes written out. If the
    /// buffer is too small the result is the Incomplete success code, returned as-is.
    /// </summary>
    public static VkResult GetPipelineCacheData(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkPipelineCache pipelineCache, ref nuint pDataSize, ReadOnlySpan<byte> pData)
    {
        fixed (nuint* pDataSizePtr = &pDataSize)
        fixed (byte* pDataPtr = pData)
            return ((delegate* unmanaged<VkDevice, VkPipelineCache, nuint*, byte*, VkResult>)handle.Functions.vkGetPipelineCacheData.Invoke)(handle.Handle, pipelineCache, pDataSizePtr, pDataPtr);
    }

    /// <summary>
    /// Writes the render area granularity for the given render pass into pGranularity. The command
    /// has no result code, so nothing signals failure.
    /// </summary>
    public static void GetRenderAreaGranularity(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkRenderPass renderPass, ref VkExtent2D pGranularity)
    {
        fixed (VkExtent2D* pGranularityPtr = &pGranularity)
            ((delegate* unmanaged<VkDevice, VkRenderPass, VkExtent2D*, void>)handle.Functions.vkGetRenderAreaGranularity.Invoke)(handle.Handle, renderPass, pGranularityPtr);
    }

    /// <summary>
    /// VkMemoryRequirements2 is an extensible output. Before the call, set its structure type and
    /// any chained pNext structs, because the driver reads them to decide what to write.
    /// </summary>
    public static void GetImageMemoryRequirements2(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkImageMemoryRequirementsInfo2 pInfo, ref VkMemoryRequirements2 pMemoryRequirements)
    {
        fixed (VkImageMemoryRequirementsInfo2* pInfoPtr = &pInfo)
        fixed (VkMemoryRequirements2* pMemoryRequirementsPtr = &pMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkImageMemoryRequirementsInfo2*, VkMemoryRequirements2*, void>)handle.Functions.vkGetImageMemoryRequirements2.Invoke)(handle.Handle, pInfoPtr, pMemoryRequirementsPtr);
    }

    /// <summary>
    /// Buffer form of the extensible requirements query. Its info struct names the buffer and is
    /// pinned only while the command runs.
    /// </summary>
    public static void GetBufferMemoryRequirements2(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkBufferMemoryRequirementsInfo2 pInfo, ref VkMemoryRequirements2 pMemoryRequirements)
    {
        fixed (VkBufferMemoryRequirementsInfo2* pInfoPtr = &pInfo)
        fixed (VkMemoryRequirements2* pMemoryRequirementsPtr = &pMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkBufferMemoryRequirementsInfo2*, VkMemoryRequirements2*, void>)handle.Functions.vkGetBufferMemoryRequirements2.Invoke)(handle.Handle, pInfoPtr, pMemoryRequirementsPtr);
    }

    /// <summary>
    /// Same count-then-fill flow as the older sparse query, but with the extensible element type.
    /// Before the filling call, each span element also needs its structure type set.
    /// </summary>
    public static void GetImageSparseMemoryRequirements2(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkImageSparseMemoryRequirementsInfo2 pInfo, ref int pSparseMemoryRequirementCount, ReadOnlySpan<VkSparseImageMemoryRequirements2> pSparseMemoryRequirements)
    {
        fixed (VkImageSparseMemoryRequirementsInfo2* pInfoPtr = &pInfo)
        fixed (int* pSparseMemoryRequirementCountPtr = &pSparseMemoryRequirementCount)
        fixed (VkSparseImageMemoryRequirements2* pSparseMemoryRequirementsPtr = pSparseMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkImageSparseMemoryRequirementsInfo2*, int*, VkSparseImageMemoryRequirements2*, void>)handle.Functions.vkGetImageSparseMemoryRequirements2.Invoke)(handle.Handle, pInfoPtr, pSparseMemoryRequirementCountPtr, pSparseMemoryRequirementsPtr);
    }

    /// <summary>
    /// Asks whether a descriptor set layout described by pCreateInfo could be created, without
    /// creating it. The answer lands in pSupport, whose structure type the caller sets first.
    /// </summary>
    public static void GetDescriptorSetLayoutSupport(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkDescriptorSetLayoutCreateInfo pCreateInfo, ref VkDescriptorSetLayoutSupport pSupport)
    {
        fixed (VkDescriptorSetLayoutCreateInfo* pCreateInfoPtr = &pCreateInfo)
        fixed (VkDescriptorSetLayoutSupport* pSupportPtr = &pSupport)
            ((delegate* unmanaged<VkDevice, VkDescriptorSetLayoutCreateInfo*, VkDescriptorSetLayoutSupport*, void>)handle.Functions.vkGetDescriptorSetLayoutSupport.Invoke)(handle.Handle, pCreateInfoPtr, pSupportPtr);
    }

    /// <summary>
    /// This overload is picked by the info type. It describes a buffer through a create info, so
    /// requirements come back before any buffer exists. It calls a different table entry from the
    /// handle-based overload of the same name.
    /// </summary>
    public static void GetBufferMemoryRequirements(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkDeviceBufferMemoryRequirements pInfo, ref VkMemoryRequirements2 pMemoryRequirements)
    {
        fixed (VkDeviceBufferMemoryRequirements* pInfoPtr = &pInfo)
        fixed (VkMemoryRequirements2* pMemoryRequirementsPtr = &pMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkDeviceBufferMemoryRequirements*, VkMemoryRequirements2*, void>)handle.Functions.vkGetDeviceBufferMemoryRequirements.Invoke)(handle.Handle, pInfoPtr, pMemoryRequirementsPtr);
    }

    /// <summary>
    /// Image equivalent of the create-info buffer query. It shares its name with the handle-based
    /// overload and is told apart only by the type of its in parameter.
    /// </summary>
    public static void GetImageMemoryRequirements(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkDeviceImageMemoryRequirements pInfo, ref VkMemoryRequirements2 pMemoryRequirements)
    {
        fixed (VkDeviceImageMemoryRequirements* pInfoPtr = &pInfo)
        fixed (VkMemoryRequirements2* pMemoryRequirementsPtr = &pMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkDeviceImageMemoryRequirements*, VkMemoryRequirements2*, void>)handle.Functions.vkGetDeviceImageMemoryRequirements.Invoke)(handle.Handle, pInfoPtr, pMemoryRequirementsPtr);
    }

    /// <summary>
    /// Sparse requirements from an image description instead of an image handle. Uses the same
    /// count-then-fill flow as the handle-based sparse queries.
    /// </summary>
    public static void GetImageSparseMemoryRequirements(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkDeviceImageMemoryRequirements pInfo, ref int pSparseMemoryRequirementCount, ReadOnlySpan<VkSparseImageMemoryRequirements2> pSparseMemoryRequirements)
    {
        fixed (VkDeviceImageMemoryRequirements* pInfoPtr = &pInfo)
        fixed (int* pSparseMemoryRequirementCountPtr = &pSparseMemoryRequirementCount)
        fixed (VkSparseImageMemoryRequirements2* pSparseMemoryRequirementsPtr = pSparseMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkDeviceImageMemoryRequirements*, int*, VkSparseImageMemoryRequirements2*, void>)handle.Functions.vkGetDeviceImageSparseMemoryRequirements.Invoke)(handle.Handle, pInfoPtr, pSparseMemoryRequirementCountPtr, pSparseMemoryRequirementsPtr);
    }

    /// <summary>
    /// Subresource layout from an image description, with no image created. pLayout is the
    /// extensible layout struct, so set its structure type before the call.
    /// </summary>
    public static void GetImageSubresourceLayout(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkDeviceImageSubresourceInfo pInfo, ref VkSubresourceLayout2 pLayout)
    {
        fixed (VkDeviceImageSubresourceInfo* pInfoPtr = &pInfo)
        fixed (VkSubresourceLayout2* pLayoutPtr = &pLayout)
            ((delegate* unmanaged<VkDevice, VkDeviceImageSubresourceInfo*, VkSubresourceLayout2*, void>)handle.Functions.vkGetDeviceImageSubresourceLayout.Invoke)(handle.Handle, pInfoPtr, pLayoutPtr);
    }

    /// <summary>
    /// Handle-based form that takes the extensible subresource as a raw, unpinned pointer. The
    /// caller keeps it valid across the call.
    /// </summary>
    public static void GetImageSubresourceLayout2(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkImage image, VkImageSubresource2* pSubresource, ref VkSubresourceLayout2 pLayout)
    {
        fixed (VkSubresourceLayout2* pLayoutPtr = &pLayout)
            ((delegate* unmanaged<VkDevice, VkImage, VkImageSubresource2*, VkSubresourceLayout2*, void>)handle.Functions.vkGetImageSubresourceLayout2.Invoke)(handle.Handle, image, pSubresource, pLayoutPtr);
    }

    /// <summary>
    /// Granularity for dynamic rendering, described by pRenderingAreaInfo instead of a render pass
    /// handle.
    /// </summary>
    public static void GetRenderingAreaGranularity(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkRenderingAreaInfo pRenderingAreaInfo, ref VkExtent2D pGranularity)
    {
        fixed (VkRenderingAreaInfo* pRenderingAreaInfoPtr = &pRenderingAreaInfo)
        fixed (VkExtent2D* pGranularityPtr = &pGranularity)
            ((delegate* unmanaged<VkDevice, VkRenderingAreaInfo*, VkExtent2D*, void>)handle.Functions.vkGetRenderingAreaGranularity.Invoke)(handle.Handle, pRenderingAreaInfoPtr, pGranularityPtr);
    }

    /// <summary>
    /// Count-then-fill with a result code. An empty span reports how many swapchain images exist. A
    /// shorter span gets what fits, plus Incomplete, which the caller must read since no exception
    /// is thrown. For example, 3 images and a 2-element span give a count of 2 and Incomplete.
    /// </summary>
    public static VkResult GetSwapchainImagesKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkSwapchainKHR swapchain, ref int pSwapchainImageCount, ReadOnlySpan<VkImage> pSwapchainImages)
    {
        fixed (int* pSwapchainImageCountPtr = &pSwapchainImageCount)
        fixed (VkImage* pSwapchainImagesPtr = pSwapchainImages)
            return ((delegate* unmanaged<VkDevice, VkSwapchainKHR, int*, VkImage*, VkResult>)handle.Functions.vkGetSwapchainImagesKHR.Invoke)(handle.Handle, swapchain, pSwapchainImageCountPtr, pSwapchainImagesPtr);
    }

    /// <summary>
    /// Fills a single output struct and returns the raw result, so a negative code reaches the
    /// caller without an exception.
    /// </summary>
    public static VkResult GetGroupPresentCapabilitiesKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, ref VkDeviceGroupPresentCapabilitiesKHR pDeviceGroupPresentCapabilities)
    {
        fixed (VkDeviceGroupPresentCapabilitiesKHR* pDeviceGroupPresentCapabilitiesPtr = &pDeviceGroupPresentCapabilities)
            return ((delegate* unmanaged<VkDevice, VkDeviceGroupPresentCapabilitiesKHR*, VkResult>)handle.Functions.vkGetDeviceGroupPresentCapabilitiesKHR.Invoke)(handle.Handle, pDeviceGroupPresentCapabilitiesPtr);
    }

    /// <summary>
    /// Count-then-fill over the memory bindings a video session needs. Incomplete is returned when
    /// the span is shorter than the driver's count, so callers size it from the first call.
    /// </summary>
    public static VkResult GetVideoSessionMemoryRequirementsKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkVideoSessionKHR videoSession, ref int pMemoryRequirementsCount, ReadOnlySpan<VkVideoSessionMemoryRequirementsKHR> pMemoryRequirements)
    {
        fixed (int* pMemoryRequirementsCountPtr = &pMemoryRequirementsCount)
        fixed (VkVideoSessionMemoryRequirementsKHR* pMemoryRequirementsPtr = pMemoryRequirements)
            return ((delegate* unmanaged<VkDevice, VkVideoSessionKHR, int*, VkVideoSessionMemoryRequirementsKHR*, VkResult>)handle.Functions.vkGetVideoSessionMemoryRequirementsKHR.Invoke)(handle.Handle, videoSession, pMemoryRequirementsCountPtr, pMemoryRequirementsPtr);
    }

    /// <summary>
    /// fd goes to the command as a plain int, and the properties are written into the ref struct.
    /// Failure shows only in the returned code, and the struct is not reset here.
    /// </summary>
    public static VkResult GetMemoryFdPropertiesKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkExternalMemoryHandleTypeFlags handleType, int fd, ref VkMemoryFdPropertiesKHR pMemoryFdProperties)
    {
        fixed (VkMemoryFdPropertiesKHR* pMemoryFdPropertiesPtr = &pMemoryFdProperties)
            return ((delegate* unmanaged<VkDevice, VkExternalMemoryHandleTypeFlags, int, VkMemoryFdPropertiesKHR*, VkResult>)handle.Functions.vkGetMemoryFdPropertiesKHR.Invoke)(handle.Handle, handleType, fd, pMemoryFdPropertiesPtr);
    }

    /// <summary>
    /// Extension-named entry with the same shape as the core image requirements query. It reads its
    /// own table slot, not the core one.
    /// </summary>
    public static void GetImageMemoryRequirements2KHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkImageMemoryRequirementsInfo2 pInfo, ref VkMemoryRequirements2 pMemoryRequirements)
    {
        fixed (VkImageMemoryRequirementsInfo2* pInfoPtr = &pInfo)
        fixed (VkMemoryRequirements2* pMemoryRequirementsPtr = &pMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkImageMemoryRequirementsInfo2*, VkMemoryRequirements2*, void>)handle.Functions.vkGetImageMemoryRequirements2KHR.Invoke)(handle.Handle, pInfoPtr, pMemoryRequirementsPtr);
    }

    /// <summary>
    /// Buffer variant of the extension-named requirements query. It pins its input and output the
    /// same way as the core form.
    /// </summary>
    public static void GetBufferMemoryRequirements2KHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkBufferMemoryRequirementsInfo2 pInfo, ref VkMemoryRequirements2 pMemoryRequirements)
    {
        fixed (VkBufferMemoryRequirementsInfo2* pInfoPtr = &pInfo)
        fixed (VkMemoryRequirements2* pMemoryRequirementsPtr = &pMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkBufferMemoryRequirementsInfo2*, VkMemoryRequirements2*, void>)handle.Functions.vkGetBufferMemoryRequirements2KHR.Invoke)(handle.Handle, pInfoPtr, pMemoryRequirementsPtr);
    }

    /// <summary>
    /// Unlike the core sparse query, the count is a raw pointer passed through unpinned, and the
    /// output is a ref to one element whose address the driver fills from. The caller keeps the
    /// count valid and matches it to the storage behind that element.
    /// </summary>
    public static void GetImageSparseMemoryRequirements2KHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkImageSparseMemoryRequirementsInfo2 pInfo, int* pSparseMemoryRequirementCount, ref VkSparseImageMemoryRequirements2 pSparseMemoryRequirements)
    {
        fixed (VkImageSparseMemoryRequirementsInfo2* pInfoPtr = &pInfo)
        fixed (VkSparseImageMemoryRequirements2* pSparseMemoryRequirementsPtr = &pSparseMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkImageSparseMemoryRequirementsInfo2*, int*, VkSparseImageMemoryRequirements2*, void>)handle.Functions.vkGetImageSparseMemoryRequirements2KHR.Invoke)(handle.Handle, pInfoPtr, pSparseMemoryRequirementCount, pSparseMemoryRequirementsPtr);
    }

    /// <summary>
    /// Extension-named layout support query. Its input, output and structure type rule match the
    /// core form.
    /// </summary>
    public static void GetDescriptorSetLayoutSupportKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkDescriptorSetLayoutCreateInfo pCreateInfo, ref VkDescriptorSetLayoutSupport pSupport)
    {
        fixed (VkDescriptorSetLayoutCreateInfo* pCreateInfoPtr = &pCreateInfo)
        fixed (VkDescriptorSetLayoutSupport* pSupportPtr = &pSupport)
            ((delegate* unmanaged<VkDevice, VkDescriptorSetLayoutCreateInfo*, VkDescriptorSetLayoutSupport*, void>)handle.Functions.vkGetDescriptorSetLayoutSupportKHR.Invoke)(handle.Handle, pCreateInfoPtr, pSupportPtr);
    }

    /// <summary>
    /// Count-then-fill over the executables of a pipeline. A short span returns Incomplete, and an
    /// empty span reports only the count.
    /// </summary>
    public static VkResult GetPipelineExecutablePropertiesKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkPipelineInfoKHR pPipelineInfo, ref int pExecutableCount, ReadOnlySpan<VkPipelineExecutablePropertiesKHR> pProperties)
    {
        fixed (VkPipelineInfoKHR* pPipelineInfoPtr = &pPipelineInfo)
        fixed (int* pExecutableCountPtr = &pExecutableCount)
        fixed (VkPipelineExecutablePropertiesKHR* pPropertiesPtr = pProperties)
            return ((delegate* unmanaged<VkDevice, VkPipelineInfoKHR*, int*, VkPipelineExecutablePropertiesKHR*, VkResult>)handle.Functions.vkGetPipelineExecutablePropertiesKHR.Invoke)(handle.Handle, pPipelineInfoPtr, pExecutableCountPtr, pPropertiesPtr);
    }

    /// <summary>
    /// Statistics for one executable, whose index travels inside pExecutableInfo. The list uses
    /// count-then-fill, and Incomplete marks a short span.
    /// </summary>
    public static VkResult GetPipelineExecutableStatisticsKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkPipelineExecutableInfoKHR pExecutableInfo, ref int pStatisticCount, ReadOnlySpan<VkPipelineExecutableStatisticKHR> pStatistics)
    {
        fixed (VkPipelineExecutableInfoKHR* pExecutableInfoPtr = &pExecutableInfo)
        fixed (int* pStatisticCountPtr = &pStatisticCount)
        fixed (VkPipelineExecutableStatisticKHR* pStatisticsPtr = pStatistics)
            return ((delegate* unmanaged<VkDevice, VkPipelineExecutableInfoKHR*, int*, VkPipelineExecutableStatisticKHR*, VkResult>)handle.Functions.vkGetPipelineExecutableStatisticsKHR.Invoke)(handle.Handle, pExecutableInfoPtr, pStatisticCountPtr, pStatisticsPtr);
    }

    /// <summary>
    /// Same count-then-fill pattern as the statistics query, over internal representation elements.
    /// The result code is returned unchecked.
    /// </summary>
    public static VkResult GetPipelineExecutableInternalRepresentationsKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkPipelineExecutableInfoKHR pExecutableInfo, ref int pInternalRepresentationCount, ReadOnlySpan<VkPipelineExecutableInternalRepresentationKHR> pInternalRepresentations)
    {
        fixed (VkPipelineExecutableInfoKHR* pExecutableInfoPtr = &pExecutableInfo)
        fixed (int* pInternalRepresentationCountPtr = &pInternalRepresentationCount)
        fixed (VkPipelineExecutableInternalRepresentationKHR* pInternalRepresentationsPtr = pInternalRepresentations)
            return ((delegate* unmanaged<VkDevice, VkPipelineExecutableInfoKHR*, int*, VkPipelineExecutableInternalRepresentationKHR*, VkResult>)handle.Functions.vkGetPipelineExecutableInternalRepresentationsKHR.Invoke)(handle.Handle, pExecutableInfoPtr, pInternalRepresentationCountPtr, pInternalRepresentationsPtr);
    }

    /// <summary>
    /// Blob pattern with two pinned input structs. A sizing call with an empty span reports the
    /// byte count, and a call with a span of that length receives the encoded parameter data.
    /// </summary>
    public static VkResult GetEncodedVideoSessionParametersKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkVideoEncodeSessionParametersGetInfoKHR pVideoSessionParametersInfo, in VkVideoEncodeSessionParametersFeedbackInfoKHR pFeedbackInfo, ref nuint pDataSize, ReadOnlySpan<byte> pData)
    {
        fixed (VkVideoEncodeSessionParametersGetInfoKHR* pVideoSessionParametersInfoPtr = &pVideoSessionParametersInfo)
        fixed (VkVideoEncodeSessionParametersFeedbackInfoKHR* pFeedbackInfoPtr = &pFeedbackInfo)
        fixed (nuint* pDataSizePtr = &pDataSize)
        fixed (byte* pDataPtr = pData)
            return ((delegate* unmanaged<VkDevice, VkVideoEncodeSessionParametersGetInfoKHR*, VkVideoEncodeSessionParametersFeedbackInfoKHR*, nuint*, byte*, VkResult>)handle.Functions.vkGetEncodedVideoSessionParametersKHR.Invoke)(handle.Handle, pVideoSessionParametersInfoPtr, pFeedbackInfoPtr, pDataSizePtr, pDataPtr);
    }

    /// <summary>
    /// Extension-named create-info buffer query. Its shape matches the core overload, but it reads
    /// a separate table entry.
    /// </summary>
    public static void GetBufferMemoryRequirementsKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkDeviceBufferMemoryRequirements pInfo, ref VkMemoryRequirements2 pMemoryRequirements)
    {
        fixed (VkDeviceBufferMemoryRequirements* pInfoPtr = &pInfo)
        fixed (VkMemoryRequirements2* pMemoryRequirementsPtr = &pMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkDeviceBufferMemoryRequirements*, VkMemoryRequirements2*, void>)handle.Functions.vkGetDeviceBufferMemoryRequirementsKHR.Invoke)(handle.Handle, pInfoPtr, pMemoryRequirementsPtr);
    }

    /// <summary>
    /// Image equivalent of the extension-named create-info query, again through its own table slot.
    /// </summary>
    public static void GetImageMemoryRequirementsKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkDeviceImageMemoryRequirements pInfo, ref VkMemoryRequirements2 pMemoryRequirements)
    {
        fixed (VkDeviceImageMemoryRequirements* pInfoPtr = &pInfo)
        fixed (VkMemoryRequirements2* pMemoryRequirementsPtr = &pMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkDeviceImageMemoryRequirements*, VkMemoryRequirements2*, void>)handle.Functions.vkGetDeviceImageMemoryRequirementsKHR.Invoke)(handle.Handle, pInfoPtr, pMemoryRequirementsPtr);
    }

    /// <summary>
    /// Like the other extension-named sparse query, it takes the count as an unpinned raw pointer
    /// and the output as a ref to one element. The caller owns both for the duration of the call.
    /// </summary>
    public static void GetImageSparseMemoryRequirementsKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkDeviceImageMemoryRequirements pInfo, int* pSparseMemoryRequirementCount, ref VkSparseImageMemoryRequirements2 pSparseMemoryRequirements)
    {
        fixed (VkDeviceImageMemoryRequirements* pInfoPtr = &pInfo)
        fixed (VkSparseImageMemoryRequirements2* pSparseMemoryRequirementsPtr = &pSparseMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkDeviceImageMemoryRequirements*, int*, VkSparseImageMemoryRequirements2*, void>)handle.Functions.vkGetDeviceImageSparseMemoryRequirementsKHR.Invoke)(handle.Handle, pInfoPtr, pSparseMemoryRequirementCount, pSparseMemoryRequirementsPtr);
    }

    /// <summary>
    /// Extension-named dynamic rendering granularity query. Its shape is identical to the core
    /// form.
    /// </summary>
    public static void GetRenderingAreaGranularityKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkRenderingAreaInfo pRenderingAreaInfo, ref VkExtent2D pGranularity)
    {
        fixed (VkRenderingAreaInfo* pRenderingAreaInfoPtr = &pRenderingAreaInfo)
        fixed (VkExtent2D* pGranularityPtr = &pGranularity)
            ((delegate* unmanaged<VkDevice, VkRenderingAreaInfo*, VkExtent2D*, void>)handle.Functions.vkGetRenderingAreaGranularityKHR.Invoke)(handle.Handle, pRenderingAreaInfoPtr, pGranularityPtr);
    }

    /// <summary>
    /// Extension-named subresource layout query from an image description, writing the extensible
    /// layout struct.
    /// </summary>
    public static void GetImageSubresourceLayoutKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkDeviceImageSubresourceInfo pInfo, ref VkSubresourceLayout2 pLayout)
    {
        fixed (VkDeviceImageSubresourceInfo* pInfoPtr = &pInfo)
        fixed (VkSubresourceLayout2* pLayoutPtr = &pLayout)
            ((delegate* unmanaged<VkDevice, VkDeviceImageSubresourceInfo*, VkSubresourceLayout2*, void>)handle.Functions.vkGetDeviceImageSubresourceLayoutKHR.Invoke)(handle.Handle, pInfoPtr, pLayoutPtr);
    }

    /// <summary>
    /// Handle-based extension form. The subresource is again a raw pointer that stays unpinned.
    /// </summary>
    public static void GetImageSubresourceLayout2KHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkImage image, VkImageSubresource2* pSubresource, ref VkSubresourceLayout2 pLayout)
    {
        fixed (VkSubresourceLayout2* pLayoutPtr = &pLayout)
            ((delegate* unmanaged<VkDevice, VkImage, VkImageSubresource2*, VkSubresourceLayout2*, void>)handle.Functions.vkGetImageSubresourceLayout2KHR.Invoke)(handle.Handle, image, pSubresource, pLayoutPtr);
    }

    /// <summary>
    /// Writes a pipeline key derived from the create info into pPipelineKey. The raw result comes
    /// back, so a negative code leaves the key unusable without throwing.
    /// </summary>
    public static VkResult GetPipelineKeyKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkPipelineCreateInfoKHR pPipelineCreateInfo, ref VkPipelineBinaryKeyKHR pPipelineKey)
    {
        fixed (VkPipelineCreateInfoKHR* pPipelineCreateInfoPtr = &pPipelineCreateInfo)
        fixed (VkPipelineBinaryKeyKHR* pPipelineKeyPtr = &pPipelineKey)
            return ((delegate* unmanaged<VkDevice, VkPipelineCreateInfoKHR*, VkPipelineBinaryKeyKHR*, VkResult>)handle.Functions.vkGetPipelineKeyKHR.Invoke)(handle.Handle, pPipelineCreateInfoPtr, pPipelineKeyPtr);
    }

    /// <summary>
    /// pPipelineBinaryKey is passed as an unpinned raw pointer. The data follows the blob pattern:
    /// pPipelineBinaryDataSize carries the buffer length in and the needed or written size out.
    /// </summary>
    public static VkResult GetPipelineBinaryDataKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkPipelineBinaryDataInfoKHR pInfo, VkPipelineBinaryKeyKHR* pPipelineBinaryKey, ref nuint pPipelineBinaryDataSize, ReadOnlySpan<byte> pPipelineBinaryData)
    {
        fixed (VkPipelineBinaryDataInfoKHR* pInfoPtr = &pInfo)
        fixed (nuint* pPipelineBinaryDataSizePtr = &pPipelineBinaryDataSize)
        fixed (byte* pPipelineBinaryDataPtr = pPipelineBinaryData)
            return ((delegate* unmanaged<VkDevice, VkPipelineBinaryDataInfoKHR*, VkPipelineBinaryKeyKHR*, nuint*, byte*, VkResult>)handle.Functions.vkGetPipelineBinaryDataKHR.Invoke)(handle.Handle, pInfoPtr, pPipelineBinaryKey, pPipelineBinaryDataSizePtr, pPipelineBinaryDataPtr);
    }

    /// <summary>
    /// Single output struct, with the raw result returned.
    /// </summary>
    public static VkResult GetImageViewAddressNVX(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkImageView imageView, ref VkImageViewAddressPropertiesNVX pProperties)
    {
        fixed (VkImageViewAddressPropertiesNVX* pPropertiesPtr = &pProperties)
            return ((delegate* unmanaged<VkDevice, VkImageView, VkImageViewAddressPropertiesNVX*, VkResult>)handle.Functions.vkGetImageViewAddressNVX.Invoke)(handle.Handle, imageView, pPropertiesPtr);
    }

    /// <summary>
    /// Blob pattern, with the content chosen by shader stage and info type. An empty span reports
    /// the size, and a span of that length receives the bytes.
    /// </summary>
    public static VkResult GetShaderInfoAMD(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkPipeline pipeline, VkShaderStageFlags shaderStage, VkShaderInfoTypeAMD infoType, ref nuint pInfoSize, ReadOnlySpan<byte> pInfo)
    {
        fixed (nuint* pInfoSizePtr = &pInfoSize)
        fixed (byte* pInfoPtr = pInfo)
            return ((delegate* unmanaged<VkDevice, VkPipeline, VkShaderStageFlags, VkShaderInfoTypeAMD, nuint*, byte*, VkResult>)handle.Functions.vkGetShaderInfoAMD.Invoke)(handle.Handle, pipeline, shaderStage, infoType, pInfoSizePtr, pInfoPtr);
    }

    /// <summary>
    /// Single-struct timing query for a swapchain, returning the raw result.
    /// </summary>
    public static VkResult GetRefreshCycleDurationGOOGLE(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkSwapchainKHR swapchain, ref VkRefreshCycleDurationGOOGLE pDisplayTimingProperties)
    {
        fixed (VkRefreshCycleDurationGOOGLE* pDisplayTimingPropertiesPtr = &pDisplayTimingProperties)
            return ((delegate* unmanaged<VkDevice, VkSwapchainKHR, VkRefreshCycleDurationGOOGLE*, VkResult>)handle.Functions.vkGetRefreshCycleDurationGOOGLE.Invoke)(handle.Handle, swapchain, pDisplayTimingPropertiesPtr);
    }

    /// <summary>
    /// Count-then-fill over past presentation timings. Incomplete is returned when the span holds
    /// fewer entries than the driver has ready.
    /// </summary>
    public static VkResult GetPastPresentationTimingGOOGLE(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkSwapchainKHR swapchain, ref int pPresentationTimingCount, ReadOnlySpan<VkPastPresentationTimingGOOGLE> pPresentationTimings)
    {
        fixed (int* pPresentationTimingCountPtr = &pPresentationTimingCount)
        fixed (VkPastPresentationTimingGOOGLE* pPresentationTimingsPtr = pPresentationTimings)
            return ((delegate* unmanaged<VkDevice, VkSwapchainKHR, int*, VkPastPresentationTimingGOOGLE*, VkResult>)handle.Functions.vkGetPastPresentationTimingGOOGLE.Invoke)(handle.Handle, swapchain, pPresentationTimingCountPtr, pPresentationTimingsPtr);
    }

    /// <summary>
    /// Single-struct query for an image, with the raw result returned.
    /// </summary>
    public static VkResult GetImageDrmFormatModifierPropertiesEXT(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkImage image, ref VkImageDrmFormatModifierPropertiesEXT pProperties)
    {
        fixed (VkImageDrmFormatModifierPropertiesEXT* pPropertiesPtr = &pProperties)
            return ((delegate* unmanaged<VkDevice, VkImage, VkImageDrmFormatModifierPropertiesEXT*, VkResult>)handle.Functions.vkGetImageDrmFormatModifierPropertiesEXT.Invoke)(handle.Handle, image, pPropertiesPtr);
    }

    /// <summary>
    /// Blob pattern for validation cache data. pDataSize follows the same size-in, size-out rule as
    /// the pipeline cache query.
    /// </summary>
    public static VkResult GetValidationCacheDataEXT(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkValidationCacheEXT validationCache, ref nuint pDataSize, ReadOnlySpan<byte> pData)
    {
        fixed (nuint* pDataSizePtr = &pDataSize)
        fixed (byte* pDataPtr = pData)
            return ((delegate* unmanaged<VkDevice, VkValidationCacheEXT, nuint*, byte*, VkResult>)handle.Functions.vkGetValidationCacheDataEXT.Invoke)(handle.Handle, validationCache, pDataSizePtr, pDataPtr);
    }

    /// <summary>
    /// Extensible requirements output, so set its structure type before the call.
    /// </summary>
    public static void GetAccelerationStructureMemoryRequirementsNV(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkAccelerationStructureMemoryRequirementsInfoNV pInfo, ref VkMemoryRequirements2 pMemoryRequirements)
    {
        fixed (VkAccelerationStructureMemoryRequirementsInfoNV* pInfoPtr = &pInfo)
        fixed (VkMemoryRequirements2* pMemoryRequirementsPtr = &pMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkAccelerationStructureMemoryRequirementsInfoNV*, VkMemoryRequirements2*, void>)handle.Functions.vkGetAccelerationStructureMemoryRequirementsNV.Invoke)(handle.Handle, pInfoPtr, pMemoryRequirementsPtr);
    }

    /// <summary>
    /// pHostPointer goes through unpinned, exactly as given. The caller keeps that host allocation
    /// alive across the call.
    /// </summary>
    public static VkResult GetMemoryHostPointerPropertiesEXT(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkExternalMemoryHandleTypeFlags handleType, void* pHostPointer, ref VkMemoryHostPointerPropertiesEXT pMemoryHostPointerProperties)
    {
        fixed (VkMemoryHostPointerPropertiesEXT* pMemoryHostPointerPropertiesPtr = &pMemoryHostPointerProperties)
            return ((delegate* unmanaged<VkDevice, VkExternalMemoryHandleTypeFlags, void*, VkMemoryHostPointerPropertiesEXT*, VkResult>)handle.Functions.vkGetMemoryHostPointerPropertiesEXT.Invoke)(handle.Handle, handleType, pHostPointer, pMemoryHostPointerPropertiesPtr);
    }

    /// <summary>
    /// Extends the queue wrapper, but calls through the device's function table. Count-then-fill
    /// applies, and since the command returns void, a short span gives no Incomplete signal.
    /// </summary>
    public static void GetCheckpointDataNV(this VulkanHandleWrapper<VkQueue, VkDevice.FunctionTable> handle, ref int pCheckpointDataCount, ReadOnlySpan<VkCheckpointDataNV> pCheckpointData)
    {
        fixed (int* pCheckpointDataCountPtr = &pCheckpointDataCount)
        fixed (VkCheckpointDataNV* pCheckpointDataPtr = pCheckpointData)
            ((delegate* unmanaged<VkQueue, int*, VkCheckpointDataNV*, void>)handle.Functions.vkGetQueueCheckpointDataNV.Invoke)(handle.Handle, pCheckpointDataCountPtr, pCheckpointDataPtr);
    }

    /// <summary>
    /// Second checkpoint query. Same count-then-fill flow, with the newer element type.
    /// </summary>
    public static void GetCheckpointData2NV(this VulkanHandleWrapper<VkQueue, VkDevice.FunctionTable> handle, ref int pCheckpointDataCount, ReadOnlySpan<VkCheckpointData2NV> pCheckpointData)
    {
        fixed (int* pCheckpointDataCountPtr = &pCheckpointDataCount)
        fixed (VkCheckpointData2NV* pCheckpointDataPtr = pCheckpointData)
            ((delegate* unmanaged<VkQueue, int*, VkCheckpointData2NV*, void>)handle.Functions.vkGetQueueCheckpointData2NV.Invoke)(handle.Handle, pCheckpointDataCountPtr, pCheckpointDataPtr);
    }

    /// <summary>
    /// Writes a single value for the requested parameter and returns the raw result.
    /// </summary>
    public static VkResult GetPerformanceParameterINTEL(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkPerformanceParameterTypeINTEL parameter, ref VkPerformanceValueINTEL pValue)
    {
        fixed (VkPerformanceValueINTEL* pValuePtr = &pValue)
            return ((delegate* unmanaged<VkDevice, VkPerformanceParameterTypeINTEL, VkPerformanceValueINTEL*, VkResult>)handle.Functions.vkGetPerformanceParameterINTEL.Invoke)(handle.Handle, parameter, pValuePtr);
    }

    /// <summary>
    /// Third table slot for the handle-based extensible layout query. The parameters and the
    /// unpinned subresource pointer are the same as the other two.
    /// </summary>
    public static void GetImageSubresourceLayout2EXT(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkImage image, VkImageSubresource2* pSubresource, ref VkSubresourceLayout2 pLayout)
    {
        fixed (VkSubresourceLayout2* pLayoutPtr = &pLayout)
            ((delegate* unmanaged<VkDevice, VkImage, VkImageSubresource2*, VkSubresourceLayout2*, void>)handle.Functions.vkGetImageSubresourceLayout2EXT.Invoke)(handle.Handle, image, pSubresource, pLayoutPtr);
    }

    /// <summary>
    /// Extensible requirements output for generated commands. Set the structure type first.
    /// </summary>
    public static void GetGeneratedCommandsMemoryRequirementsNV(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkGeneratedCommandsMemoryRequirementsInfoNV pInfo, ref VkMemoryRequirements2 pMemoryRequirements)
    {
        fixed (VkGeneratedCommandsMemoryRequirementsInfoNV* pInfoPtr = &pInfo)
        fixed (VkMemoryRequirements2* pMemoryRequirementsPtr = &pMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkGeneratedCommandsMemoryRequirementsInfoNV*, VkMemoryRequirements2*, void>)handle.Functions.vkGetGeneratedCommandsMemoryRequirementsNV.Invoke)(handle.Handle, pInfoPtr, pMemoryRequirementsPtr);
    }

    /// <summary>
    /// The output is typed as the generic base-out header. The driver reads its structure type to
    /// decide what to write, so the ref must be the start of a struct of that type, large enough to
    /// receive it.
    /// </summary>
    public static VkResult GetPipelinePropertiesEXT(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkPipelineInfoKHR pPipelineInfo, ref VkBaseOutStructure pPipelineProperties)
    {
        fixed (VkPipelineInfoKHR* pPipelineInfoPtr = &pPipelineInfo)
        fixed (VkBaseOutStructure* pPipelinePropertiesPtr = &pPipelineProperties)
            return ((delegate* unmanaged<VkDevice, VkPipelineInfoKHR*, VkBaseOutStructure*, VkResult>)handle.Functions.vkGetPipelinePropertiesEXT.Invoke)(handle.Handle, pPipelineInfoPtr, pPipelinePropertiesPtr);
    }

    /// <summary>
    /// pBindingReference is passed unpinned, and the mapping info comes back through pHostMapping.
    /// The command is void, so nothing reports failure.
    /// </summary>
    public static void GetDescriptorSetLayoutHostMappingInfoVALVE(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkDescriptorSetBindingReferenceVALVE* pBindingReference, ref VkDescriptorSetLayoutHostMappingInfoVALVE pHostMapping)
    {
        fixed (VkDescriptorSetLayoutHostMappingInfoVALVE* pHostMappingPtr = &pHostMapping)
            ((delegate* unmanaged<VkDevice, VkDescriptorSetBindingReferenceVALVE*, VkDescriptorSetLayoutHostMappingInfoVALVE*, void>)handle.Functions.vkGetDescriptorSetLayoutHostMappingInfoVALVE.Invoke)(handle.Handle, pBindingReference, pHostMappingPtr);
    }

    /// <summary>
    /// Takes a compute pipeline create info instead of a pipeline, so the requirements are known
    /// before creation.
    /// </summary>
    public static void GetPipelineIndirectMemoryRequirementsNV(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkComputePipelineCreateInfo pCreateInfo, ref VkMemoryRequirements2 pMemoryRequirements)
    {
        fixed (VkComputePipelineCreateInfo* pCreateInfoPtr = &pCreateInfo)
        fixed (VkMemoryRequirements2* pMemoryRequirementsPtr = &pMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkComputePipelineCreateInfo*, VkMemoryRequirements2*, void>)handle.Functions.vkGetPipelineIndirectMemoryRequirementsNV.Invoke)(handle.Handle, pCreateInfoPtr, pMemoryRequirementsPtr);
    }

    /// <summary>
    /// Requirements from the info struct. The overload below takes a device-level description
    /// instead and calls a different table entry.
    /// </summary>
    public static void GetTensorMemoryRequirementsARM(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkTensorMemoryRequirementsInfoARM pInfo, ref VkMemoryRequirements2 pMemoryRequirements)
    {
        fixed (VkTensorMemoryRequirementsInfoARM* pInfoPtr = &pInfo)
        fixed (VkMemoryRequirements2* pMemoryRequirementsPtr = &pMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkTensorMemoryRequirementsInfoARM*, VkMemoryRequirements2*, void>)handle.Functions.vkGetTensorMemoryRequirementsARM.Invoke)(handle.Handle, pInfoPtr, pMemoryRequirementsPtr);
    }

    /// <summary>
    /// Overload selected only by the type of its in parameter. It yields requirements without an
    /// existing object.
    /// </summary>
    public static void GetTensorMemoryRequirementsARM(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkDeviceTensorMemoryRequirementsARM pInfo, ref VkMemoryRequirements2 pMemoryRequirements)
    {
        fixed (VkDeviceTensorMemoryRequirementsARM* pInfoPtr = &pInfo)
        fixed (VkMemoryRequirements2* pMemoryRequirementsPtr = &pMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkDeviceTensorMemoryRequirementsARM*, VkMemoryRequirements2*, void>)handle.Functions.vkGetDeviceTensorMemoryRequirementsARM.Invoke)(handle.Handle, pInfoPtr, pMemoryRequirementsPtr);
    }

    /// <summary>
    /// Writes the identifier of an existing shader module into pIdentifier.
    /// </summary>
    public static void GetShaderModuleIdentifierEXT(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkShaderModule shaderModule, ref VkShaderModuleIdentifierEXT pIdentifier)
    {
        fixed (VkShaderModuleIdentifierEXT* pIdentifierPtr = &pIdentifier)
            ((delegate* unmanaged<VkDevice, VkShaderModule, VkShaderModuleIdentifierEXT*, void>)handle.Functions.vkGetShaderModuleIdentifierEXT.Invoke)(handle.Handle, shaderModule, pIdentifierPtr);
    }

    /// <summary>
    /// Computes the identifier from a create info, so no module is created.
    /// </summary>
    public static void GetShaderModuleCreateInfoIdentifierEXT(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkShaderModuleCreateInfo pCreateInfo, ref VkShaderModuleIdentifierEXT pIdentifier)
    {
        fixed (VkShaderModuleCreateInfo* pCreateInfoPtr = &pCreateInfo)
        fixed (VkShaderModuleIdentifierEXT* pIdentifierPtr = &pIdentifier)
            ((delegate* unmanaged<VkDevice, VkShaderModuleCreateInfo*, VkShaderModuleIdentifierEXT*, void>)handle.Functions.vkGetShaderModuleCreateInfoIdentifierEXT.Invoke)(handle.Handle, pCreateInfoPtr, pIdentifierPtr);
    }

    /// <summary>
    /// Blob pattern for a shader object's binary: first a sizing call with an empty span, then a
    /// filling call with a span of that size.
    /// </summary>
    public static VkResult GetShaderBinaryDataEXT(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkShaderEXT shader, ref nuint pDataSize, ReadOnlySpan<byte> pData)
    {
        fixed (nuint* pDataSizePtr = &pDataSize)
        fixed (byte* pDataPtr = pData)
            return ((delegate* unmanaged<VkDevice, VkShaderEXT, nuint*, byte*, VkResult>)handle.Functions.vkGetShaderBinaryDataEXT.Invoke)(handle.Handle, shader, pDataSizePtr, pDataPtr);
    }

    /// <summary>
    /// Count-then-fill over the tile properties of a framebuffer, with the raw result returned.
    /// </summary>
    public static VkResult GetFramebufferTilePropertiesQCOM(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkFramebuffer framebuffer, ref int pPropertiesCount, ReadOnlySpan<VkTilePropertiesQCOM> pProperties)
    {
        fixed (int* pPropertiesCountPtr = &pPropertiesCount)
        fixed (VkTilePropertiesQCOM* pPropertiesPtr = pProperties)
            return ((delegate* unmanaged<VkDevice, VkFramebuffer, int*, VkTilePropertiesQCOM*, VkResult>)handle.Functions.vkGetFramebufferTilePropertiesQCOM.Invoke)(handle.Handle, framebuffer, pPropertiesCountPtr, pPropertiesPtr);
    }

    /// <summary>
    /// Single tile-properties output for a dynamic rendering description, with the raw result
    /// returned.
    /// </summary>
    public static VkResult GetDynamicRenderingTilePropertiesQCOM(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkRenderingInfo pRenderingInfo, ref VkTilePropertiesQCOM pProperties)
    {
        fixed (VkRenderingInfo* pRenderingInfoPtr = &pRenderingInfo)
        fixed (VkTilePropertiesQCOM* pPropertiesPtr = &pProperties)
            return ((delegate* unmanaged<VkDevice, VkRenderingInfo*, VkTilePropertiesQCOM*, VkResult>)handle.Functions.vkGetDynamicRenderingTilePropertiesQCOM.Invoke)(handle.Handle, pRenderingInfoPtr, pPropertiesPtr);
    }

    /// <summary>
    /// Count-then-fill over bind point requirements. Incomplete comes back on a short span.
    /// </summary>
    public static VkResult GetDataGraphPipelineSessionBindPointRequirementsARM(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkDataGraphPipelineSessionBindPointRequirementsInfoARM pInfo, ref int pBindPointRequirementCount, ReadOnlySpan<VkDataGraphPipelineSessionBindPointRequirementARM> pBindPointRequirements)
    {
        fixed (VkDataGraphPipelineSessionBindPointRequirementsInfoARM* pInfoPtr = &pInfo)
        fixed (int* pBindPointRequirementCountPtr = &pBindPointRequirementCount)
        fixed (VkDataGraphPipelineSessionBindPointRequirementARM* pBindPointRequirementsPtr = pBindPointRequirements)
            return ((delegate* unmanaged<VkDevice, VkDataGraphPipelineSessionBindPointRequirementsInfoARM*, int*, VkDataGraphPipelineSessionBindPointRequirementARM*, VkResult>)handle.Functions.vkGetDataGraphPipelineSessionBindPointRequirementsARM.Invoke)(handle.Handle, pInfoPtr, pBindPointRequirementCountPtr, pBindPointRequirementsPtr);
    }

    /// <summary>
    /// Extensible memory requirements for a session. Set the structure type before the call.
    /// </summary>
    public static void GetDataGraphPipelineSessionMemoryRequirementsARM(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkDataGraphPipelineSessionMemoryRequirementsInfoARM pInfo, ref VkMemoryRequirements2 pMemoryRequirements)
    {
        fixed (VkDataGraphPipelineSessionMemoryRequirementsInfoARM* pInfoPtr = &pInfo)
        fixed (VkMemoryRequirements2* pMemoryRequirementsPtr = &pMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkDataGraphPipelineSessionMemoryRequirementsInfoARM*, VkMemoryRequirements2*, void>)handle.Functions.vkGetDataGraphPipelineSessionMemoryRequirementsARM.Invoke)(handle.Handle, pInfoPtr, pMemoryRequirementsPtr);
    }

    /// <summary>
    /// Count-then-fill over the properties available for a pipeline, returning the raw result.
    /// </summary>
    public static VkResult GetDataGraphPipelineAvailablePropertiesARM(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkDataGraphPipelineInfoARM pPipelineInfo, ref int pPropertiesCount, ReadOnlySpan<VkDataGraphPipelinePropertyARM> pProperties)
    {
        fixed (VkDataGraphPipelineInfoARM* pPipelineInfoPtr = &pPipelineInfo)
        fixed (int* pPropertiesCountPtr = &pPropertiesCount)
        fixed (VkDataGraphPipelinePropertyARM* pPropertiesPtr = pProperties)
            return ((delegate* unmanaged<VkDevice, VkDataGraphPipelineInfoARM*, int*, VkDataGraphPipelinePropertyARM*, VkResult>)handle.Functions.vkGetDataGraphPipelineAvailablePropertiesARM.Invoke)(handle.Handle, pPipelineInfoPtr, pPropertiesCountPtr, pPropertiesPtr);
    }

    /// <summary>
    /// Extensible requirements output, the same form as the other generated-commands query but with
    /// its own info type and table entry.
    /// </summary>
    public static void GetGeneratedCommandsMemoryRequirementsEXT(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkGeneratedCommandsMemoryRequirementsInfoEXT pInfo, ref VkMemoryRequirements2 pMemoryRequirements)
    {
        fixed (VkGeneratedCommandsMemoryRequirementsInfoEXT* pInfoPtr = &pInfo)
        fixed (VkMemoryRequirements2* pMemoryRequirementsPtr = &pMemoryRequirements)
            ((delegate* unmanaged<VkDevice, VkGeneratedCommandsMemoryRequirementsInfoEXT*, VkMemoryRequirements2*, void>)handle.Functions.vkGetGeneratedCommandsMemoryRequirementsEXT.Invoke)(handle.Handle, pInfoPtr, pMemoryRequirementsPtr);
    }
}
