/*
 * Gives device-level and queue-level handle wrappers query helpers that return results by value,
 * built on the wrapper's ref-based calls. Single-result queries start from a zeroed local struct,
 * pass it by ref to the wrapper method of the same name, and hand back whatever that call wrote.
 * List and byte-blob queries are split into a _Count method and a _Write method. _Count sends a
 * zero count with an empty span, so only the size comes back. _Write sends the length of a span
 * the caller supplies, so a caller sizes that span from the _Count result before calling _Write.
 * No state is kept between calls; every value lives in method locals.
 */
using System;

namespace Ellatix.VulkanApi
{
    public static partial class VkDeviceExtensions
    {
        /// <summary>
        /// The result comes from a local that starts as all zeros and is filled by the wrapper
        /// call, so any field the call leaves alone reads as zero in the returned copy.
        /// </summary>
        public static VkMemoryRequirements GetBufferMemoryRequirements(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkBuffer buffer
        )
        {
            var pMemoryRequirements = default(VkMemoryRequirements);

            // This resolves to the wrapper's own two-argument method rather than back to this
            // extension. The call passes a ref argument this extension does not take, and instance
            // methods take priority over extension methods.
            handle.GetBufferMemoryRequirements(buffer, ref pMemoryRequirements);

            return pMemoryRequirements;
        }

        /// <summary>
        /// Same zero-fill-and-return flow as the buffer query, keyed by an image handle instead of
        /// a buffer.
        /// </summary>
        public static VkMemoryRequirements GetImageMemoryRequirements(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkImage image
        )
        {
            var pMemoryRequirements = default(VkMemoryRequirements);

            handle.GetImageMemoryRequirements(image, ref pMemoryRequirements);

            return pMemoryRequirements;
        }

        /// <summary>
        /// First half of the sparse-requirements pair. It never supplies storage, so the only
        /// output is the count left in the local. If the call reports 3, the caller allocates 3
        /// elements and passes them to the matching _Write.
        /// </summary>
        public static int GetImageSparseMemoryRequirements_Count(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkImage image
        )
        {
            int pSparseMemoryRequirementCount = 0;

            // default(ReadOnlySpan<T>) is an empty span of length 0, which matches the zero count
            // sent alongside it.
            handle.GetImageSparseMemoryRequirements(image, ref pSparseMemoryRequirementCount, default(ReadOnlySpan<VkSparseImageMemoryRequirements>));

            return pSparseMemoryRequirementCount;
        }

        /// <summary>
        /// Second half of the pair. The count sent is the span length, so a 3-element span sends 3.
        /// Any count the call writes back stays in the local and is not returned, so the caller
        /// only has the length it chose.
        /// </summary>
        public static void GetImageSparseMemoryRequirements_Write(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkImage image,
            ReadOnlySpan<VkSparseImageMemoryRequirements> pSparseMemoryRequirements
        )
        {
            int pSparseMemoryRequirementCount = pSparseMemoryRequirements.Length;

            handle.GetImageSparseMemoryRequirements(image, ref pSparseMemoryRequirementCount, pSparseMemoryRequirements);
        }

        /// <summary>
        /// Marked unsafe because pSubresource is a raw pointer forwarded untouched. Only the
        /// address crosses into the call, so it has to point at a live VkImageSubresource until the
        /// call returns.
        /// </summary>
        public static unsafe VkSubresourceLayout GetImageSubresourceLayout(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkImage image,
            VkImageSubresource* pSubresource
        )
        {
            var pLayout = default(VkSubresourceLayout);

            handle.GetImageSubresourceLayout(image, pSubresource, ref pLayout);

            return pLayout;
        }

        /// <summary>
        /// Byte-size counterpart of the count queries, using nuint for a native-width size. The
        /// same wrapper call returns a VkResult in the _Write method, and that status is discarded
        /// here. If the call writes nothing, the caller sees 0.
        /// </summary>
        public static nuint GetPipelineCacheData_Count(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkPipelineCache pipelineCache
        )
        {
            nuint pDataSize = 0;

            handle.GetPipelineCacheData(pipelineCache, ref pDataSize, default(ReadOnlySpan<byte>));

            return pDataSize;
        }

        /// <summary>
        /// Returns the status of the fill call, unlike the void _Write methods in this class. A
        /// 4096-byte span is announced as a size of 4096.
        /// </summary>
        public static VkResult GetPipelineCacheData_Write(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkPipelineCache pipelineCache,
            ReadOnlySpan<byte> pData
        )
        {
            // Span lengths are never negative, so widening the int length to nuint keeps its value
            // exactly.
            nuint pDataSize = (nuint)pData.Length;

            return handle.GetPipelineCacheData(pipelineCache, ref pDataSize, pData);
        }

        /// <summary>
        /// Zero-fill-and-return query that yields a VkExtent2D for a render pass.
        /// </summary>
        public static VkExtent2D GetRenderAreaGranularity(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkRenderPass renderPass
        )
        {
            var pGranularity = default(VkExtent2D);

            handle.GetRenderAreaGranularity(renderPass, ref pGranularity);

            return pGranularity;
        }

        /// <summary>
        /// The request struct is taken with in, so it is passed as a read-only reference rather
        /// than copied into this method, and it is forwarded the same way.
        /// </summary>
        public static VkMemoryRequirements2 GetImageMemoryRequirements2(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkImageMemoryRequirementsInfo2 pInfo
        )
        {
            var pMemoryRequirements = default(VkMemoryRequirements2);

            handle.GetImageMemoryRequirements2(in pInfo, ref pMemoryRequirements);

            return pMemoryRequirements;
        }

        /// <summary>
        /// Buffer counterpart of the query above, following the same in-forward, zero-fill and
        /// return steps.
        /// </summary>
        public static VkMemoryRequirements2 GetBufferMemoryRequirements2(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkBufferMemoryRequirementsInfo2 pInfo
        )
        {
            var pMemoryRequirements = default(VkMemoryRequirements2);

            handle.GetBufferMemoryRequirements2(in pInfo, ref pMemoryRequirements);

            return pMemoryRequirements;
        }

        /// <summary>
        /// Count half for the info-struct sparse query. Elements here are
        /// VkSparseImageMemoryRequirements2, so the span later given to _Write must use that type.
        /// </summary>
        public static int GetImageSparseMemoryRequirements2_Count(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkImageSparseMemoryRequirementsInfo2 pInfo
        )
        {
            int pSparseMemoryRequirementCount = 0;

            handle.GetImageSparseMemoryRequirements2(in pInfo, ref pSparseMemoryRequirementCount, default(ReadOnlySpan<VkSparseImageMemoryRequirements2>));

            return pSparseMemoryRequirementCount;
        }

        /// <summary>
        /// Write half matching the count above. The same pInfo has to be passed again, because
        /// nothing from the count call is stored between the two calls.
        /// </summary>
        public static void GetImageSparseMemoryRequirements2_Write(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkImageSparseMemoryRequirementsInfo2 pInfo,
            ReadOnlySpan<VkSparseImageMemoryRequirements2> pSparseMemoryRequirements
        )
        {
            int pSparseMemoryRequirementCount = pSparseMemoryRequirements.Length;

            handle.GetImageSparseMemoryRequirements2(in pInfo, ref pSparseMemoryRequirementCount, pSparseMemoryRequirements);
        }

        /// <summary>
        /// Zero-fill-and-return query that takes a layout create description by read-only
        /// reference.
        /// </summary>
        public static VkDescriptorSetLayoutSupport GetDescriptorSetLayoutSupport(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkDescriptorSetLayoutCreateInfo pCreateInfo
        )
        {
            var pSupport = default(VkDescriptorSetLayoutSupport);

            handle.GetDescriptorSetLayoutSupport(in pCreateInfo, ref pSupport);

            return pSupport;
        }

        /// <summary>
        /// Overload of GetBufferMemoryRequirements that the compiler picks when the argument is a
        /// VkDeviceBufferMemoryRequirements rather than a VkBuffer. It returns the
        /// VkMemoryRequirements2 form instead of VkMemoryRequirements.
        /// </summary>
        public static VkMemoryRequirements2 GetBufferMemoryRequirements(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkDeviceBufferMemoryRequirements pInfo
        )
        {
            var pMemoryRequirements = default(VkMemoryRequirements2);

            handle.GetBufferMemoryRequirements(in pInfo, ref pMemoryRequirements);

            return pMemoryRequirements;
        }

        /// <summary>
        /// Image overload chosen by the VkDeviceImageMemoryRequirements parameter type. Like the
        /// buffer one, it returns the VkMemoryRequirements2 form.
        /// </summary>
        public static VkMemoryRequirements2 GetImageMemoryRequirements(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkDeviceImageMemoryRequirements pInfo
        )
        {
            var pMemoryRequirements = default(VkMemoryRequirements2);

            handle.GetImageMemoryRequirements(in pInfo, ref pMemoryRequirements);

            return pMemoryRequirements;
        }

        /// <summary>
        /// Overload of the sparse count query told apart by its in VkDeviceImageMemoryRequirements
        /// parameter. Its element type is VkSparseImageMemoryRequirements2, not the one-form type
        /// used by the image-handle overload.
        /// </summary>
        public static int GetImageSparseMemoryRequirements_Count(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkDeviceImageMemoryRequirements pInfo
        )
        {
            int pSparseMemoryRequirementCount = 0;

            handle.GetImageSparseMemoryRequirements(in pInfo, ref pSparseMemoryRequirementCount, default(ReadOnlySpan<VkSparseImageMemoryRequirements2>));

            return pSparseMemoryRequirementCount;
        }

        /// <summary>
        /// Write half paired with the overload above. The span length is sent as the count, and any
        /// count written back is dropped.
        /// </summary>
        public static void GetImageSparseMemoryRequirements_Write(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkDeviceImageMemoryRequirements pInfo,
            ReadOnlySpan<VkSparseImageMemoryRequirements2> pSparseMemoryRequirements
        )
        {
            int pSparseMemoryRequirementCount = pSparseMemoryRequirements.Length;

            handle.GetImageSparseMemoryRequirements(in pInfo, ref pSparseMemoryRequirementCount, pSparseMemoryRequirements);
        }

        /// <summary>
        /// This overload takes an info struct instead of an image and a pointer, so it needs no
        /// unsafe context. It returns VkSubresourceLayout2.
        /// </summary>
        public static VkSubresourceLayout2 GetImageSubresourceLayout(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkDeviceImageSubresourceInfo pInfo
        )
        {
            var pLayout = default(VkSubresourceLayout2);

            handle.GetImageSubresourceLayout(in pInfo, ref pLayout);

            return pLayout;
        }

        /// <summary>
        /// Same pointer pass-through as the first layout query, but with the 2-form subresource and
        /// layout types.
        /// </summary>
        public static unsafe VkSubresourceLayout2 GetImageSubresourceLayout2(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkImage image,
            VkImageSubresource2* pSubresource
        )
        {
            var pLayout = default(VkSubresourceLayout2);

            handle.GetImageSubresourceLayout2(image, pSubresource, ref pLayout);

            return pLayout;
        }

        /// <summary>
        /// Takes its input by read-only reference and returns the extent the call writes.
        /// </summary>
        public static VkExtent2D GetRenderingAreaGranularity(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkRenderingAreaInfo pRenderingAreaInfo
        )
        {
            var pGranularity = default(VkExtent2D);

            handle.GetRenderingAreaGranularity(in pRenderingAreaInfo, ref pGranularity);

            return pGranularity;
        }

        /// <summary>
        /// Count half for swapchain images. The VkResult of the call, which _Write returns, is
        /// discarded here, so only the count is visible.
        /// </summary>
        public static int GetSwapchainImagesKHR_Count(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkSwapchainKHR swapchain
        )
        {
            int pSwapchainImageCount = 0;

            handle.GetSwapchainImagesKHR(swapchain, ref pSwapchainImageCount, default(ReadOnlySpan<VkImage>));

            return pSwapchainImageCount;
        }

        /// <summary>
        /// Fills the caller's span and returns the call's status. A span of 3 images announces a
        /// capacity of 3.
        /// </summary>
        public static VkResult GetSwapchainImagesKHR_Write(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkSwapchainKHR swapchain,
            ReadOnlySpan<VkImage> pSwapchainImages
        )
        {
            int pSwapchainImageCount = pSwapchainImages.Length;

            return handle.GetSwapchainImagesKHR(swapchain, ref pSwapchainImageCount, pSwapchainImages);
        }

        /// <summary>
        /// This query takes nothing beyond the wrapper itself, so the zeroed struct is the only
        /// argument forwarded.
        /// </summary>
        public static VkDeviceGroupPresentCapabilitiesKHR GetGroupPresentCapabilitiesKHR(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle
        )
        {
            var pDeviceGroupPresentCapabilities = default(VkDeviceGroupPresentCapabilitiesKHR);

            handle.GetGroupPresentCapabilitiesKHR(ref pDeviceGroupPresentCapabilities);

            return pDeviceGroupPresentCapabilities;
        }

        /// <summary>
        /// Count half for video session memory requirements. Its status is discarded, and the count
        /// starts at 0.
        /// </summary>
        public static int GetVideoSessionMemoryRequirementsKHR_Count(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkVideoSessionKHR videoSession
        )
        {
            int pMemoryRequirementsCount = 0;

            handle.GetVideoSessionMemoryRequirementsKHR(videoSession, ref pMemoryRequirementsCount, default(ReadOnlySpan<VkVideoSessionMemoryRequirementsKHR>));

            return pMemoryRequirementsCount;
        }

        /// <summary>
        /// Write half that returns the status. The count sent equals the span length.
        /// </summary>
        public static VkResult GetVideoSessionMemoryRequirementsKHR_Write(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkVideoSessionKHR videoSession,
            ReadOnlySpan<VkVideoSessionMemoryRequirementsKHR> pMemoryRequirements
        )
        {
            // The count starts at the span length, so an empty span sends 0 and gives the call no
            // room to write elements.
            int pMemoryRequirementsCount = pMemoryRequirements.Length;

            return handle.GetVideoSessionMemoryRequirementsKHR(videoSession, ref pMemoryRequirementsCount, pMemoryRequirements);
        }

        /// <summary>
        /// The handle type and the int descriptor are forwarded unchanged, and the properties come
        /// back in a zero-initialised struct.
        /// </summary>
        public static VkMemoryFdPropertiesKHR GetMemoryFdPropertiesKHR(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkExternalMemoryHandleTypeFlags handleType,
            int fd
        )
        {
            var pMemoryFdProperties = default(VkMemoryFdPropertiesKHR);

            handle.GetMemoryFdPropertiesKHR(handleType, fd, ref pMemoryFdProperties);

            return pMemoryFdProperties;
        }

        /// <summary>
        /// KHR-named twin of GetImageMemoryRequirements2. It is routed to the wrapper's KHR entry
        /// point and otherwise uses identical steps.
        /// </summary>
        public static VkMemoryRequirements2 GetImageMemoryRequirements2KHR(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkImageMemoryRequirementsInfo2 pInfo
        )
        {
            var pMemoryRequirements = default(VkMemoryRequirements2);

            handle.GetImageMemoryRequirements2KHR(in pInfo, ref pMemoryRequirements);

            return pMemoryRequirements;
        }

        /// <summary>
        /// KHR-named twin of the buffer 2-form query, with the same in-forward and zero-fill flow.
        /// </summary>
        public static VkMemoryRequirements2 GetBufferMemoryRequirements2KHR(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkBufferMemoryRequirementsInfo2 pInfo
        )
        {
            var pMemoryRequirements = default(VkMemoryRequirements2);

            handle.GetBufferMemoryRequirements2KHR(in pInfo, ref pMemoryRequirements);

            return pMemoryRequirements;
        }

        /// <summary>
        /// Unlike the other sparse queries, this has no _Count/_Write split. The caller's count
        /// pointer is forwarded as given, and the result storage is a single local struct, so at
        /// most one element is received and returned.
        /// </summary>
        public static unsafe VkSparseImageMemoryRequirements2 GetImageSparseMemoryRequirements2KHR(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkImageSparseMemoryRequirementsInfo2 pInfo,
            int* pSparseMemoryRequirementCount
        )
        {
            var pSparseMemoryRequirements = default(VkSparseImageMemoryRequirements2);

            handle.GetImageSparseMemoryRequirements2KHR(in pInfo, pSparseMemoryRequirementCount, ref pSparseMemoryRequirements);

            return pSparseMemoryRequirements;
        }

        /// <summary>
        /// KHR-named twin of the descriptor set layout support query.
        /// </summary>
        public static VkDescriptorSetLayoutSupport GetDescriptorSetLayoutSupportKHR(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkDescriptorSetLayoutCreateInfo pCreateInfo
        )
        {
            var pSupport = default(VkDescriptorSetLayoutSupport);

            handle.GetDescriptorSetLayoutSupportKHR(in pCreateInfo, ref pSupport);

            return pSupport;
        }

        /// <summary>
        /// Count half for pipeline executable properties. The status from the call is not returned.
        /// </summary>
        public static int GetPipelineExecutablePropertiesKHR_Count(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkPipelineInfoKHR pPipelineInfo
        )
        {
            int pExecutableCount = 0;

            handle.GetPipelineExecutablePropertiesKHR(in pPipelineInfo, ref pExecutableCount, default(ReadOnlySpan<VkPipelineExecutablePropertiesKHR>));

            return pExecutableCount;
        }

        /// <summary>
        /// Write half that fills the span and returns the call's status.
        /// </summary>
        public static VkResult GetPipelineExecutablePropertiesKHR_Write(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkPipelineInfoKHR pPipelineInfo,
            ReadOnlySpan<VkPipelineExecutablePropertiesKHR> pProperties
        )
        {
            int pExecutableCount = pProperties.Length;

            return handle.GetPipelineExecutablePropertiesKHR(in pPipelineInfo, ref pExecutableCount, pProperties);
        }

        /// <summary>
        /// Count half for the statistics of one pipeline executable, which is selected by
        /// pExecutableInfo.
        /// </summary>
        public static int GetPipelineExecutableStatisticsKHR_Count(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkPipelineExecutableInfoKHR pExecutableInfo
        )
        {
            int pStatisticCount = 0;

            handle.GetPipelineExecutableStatisticsKHR(in pExecutableInfo, ref pStatisticCount, default(ReadOnlySpan<VkPipelineExecutableStatisticKHR>));

            return pStatisticCount;
        }

        /// <summary>
        /// Write half for the statistics. The same pExecutableInfo has to be passed as in the count
        /// call, because no state links the two calls.
        /// </summary>
        public static VkResult GetPipelineExecutableStatisticsKHR_Write(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkPipelineExecutableInfoKHR pExecutableInfo,
            ReadOnlySpan<VkPipelineExecutableStatisticKHR> pStatistics
        )
        {
            int pStatisticCount = pStatistics.Length;

            return handle.GetPipelineExecutableStatisticsKHR(in pExecutableInfo, ref pStatisticCount, pStatistics);
        }

        /// <summary>
        /// Count half for internal representations, with a starting count of 0 and an empty span.
        /// </summary>
        public static int GetPipelineExecutableInternalRepresentationsKHR_Count(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkPipelineExecutableInfoKHR pExecutableInfo
        )
        {
            int pInternalRepresentationCount = 0;

            handle.GetPipelineExecutableInternalRepresentationsKHR(in pExecutableInfo, ref pInternalRepresentationCount, default(ReadOnlySpan<VkPipelineExecutableInternalRepresentationKHR>));

            return pInternalRepresentationCount;
        }

        /// <summary>
        /// Write half for internal representations. A 2-element span announces a capacity of 2, and
        /// the count written back is not surfaced.
        /// </summary>
        public static VkResult GetPipelineExecutableInternalRepresentationsKHR_Write(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkPipelineExecutableInfoKHR pExecutableInfo,
            ReadOnlySpan<VkPipelineExecutableInternalRepresentationKHR> pInternalRepresentations
        )
        {
            int pInternalRepresentationCount = pInternalRepresentations.Length;

            return handle.GetPipelineExecutableInternalRepresentationsKHR(in pExecutableInfo, ref pInternalRepresentationCount, pInternalRepresentations);
        }

        /// <summary>
        /// Both input structs are forwarded unchanged, and the byte size is read back as nuint.
        /// _Write takes the same pair of inputs, so the buffer sized from this result is used with
        /// them.
        /// </summary>
        public static nuint GetEncodedVideoSessionParametersKHR_Count(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkVideoEncodeSessionParametersGetInfoKHR pVideoSessionParametersInfo,
            in VkVideoEncodeSessionParametersFeedbackInfoKHR pFeedbackInfo
        )
        {
            nuint pDataSize = 0;

            handle.GetEncodedVideoSessionParametersKHR(in pVideoSessionParametersInfo, in pFeedbackInfo, ref pDataSize, default(ReadOnlySpan<byte>));

            return pDataSize;
        }

        /// <summary>
        /// Fills the byte span and returns the status. A 128-byte span is announced as a size of
        /// 128.
        /// </summary>
        public static VkResult GetEncodedVideoSessionParametersKHR_Write(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkVideoEncodeSessionParametersGetInfoKHR pVideoSessionParametersInfo,
            in VkVideoEncodeSessionParametersFeedbackInfoKHR pFeedbackInfo,
            ReadOnlySpan<byte> pData
        )
        {
            nuint pDataSize = (nuint)pData.Length;

            return handle.GetEncodedVideoSessionParametersKHR(in pVideoSessionParametersInfo, in pFeedbackInfo, ref pDataSize, pData);
        }

        /// <summary>
        /// KHR-named twin of the VkDeviceBufferMemoryRequirements overload, calling the wrapper's
        /// KHR method.
        /// </summary>
        public static VkMemoryRequirements2 GetBufferMemoryRequirementsKHR(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkDeviceBufferMemoryRequirements pInfo
        )
        {
            var pMemoryRequirements = default(VkMemoryRequirements2);

            handle.GetBufferMemoryRequirementsKHR(in pInfo, ref pMemoryRequirements);

            return pMemoryRequirements;
        }

        /// <summary>
        /// KHR-named twin of the VkDeviceImageMemoryRequirements overload.
        /// </summary>
        public static VkMemoryRequirements2 GetImageMemoryRequirementsKHR(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkDeviceImageMemoryRequirements pInfo
        )
        {
            var pMemoryRequirements = default(VkMemoryRequirements2);

            handle.GetImageMemoryRequirementsKHR(in pInfo, ref pMemoryRequirements);

            return pMemoryRequirements;
        }

        /// <summary>
        /// Like GetImageSparseMemoryRequirements2KHR, the count pointer is forwarded as given and
        /// only one element's storage is supplied, so at most one result comes back.
        /// </summary>
        public static unsafe VkSparseImageMemoryRequirements2 GetImageSparseMemoryRequirementsKHR(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkDeviceImageMemoryRequirements pInfo,
            int* pSparseMemoryRequirementCount
        )
        {
            var pSparseMemoryRequirements = default(VkSparseImageMemoryRequirements2);

            handle.GetImageSparseMemoryRequirementsKHR(in pInfo, pSparseMemoryRequirementCount, ref pSparseMemoryRequirements);

            return pSparseMemoryRequirements;
        }

        /// <summary>
        /// KHR-named twin of GetRenderingAreaGranularity.
        /// </summary>
        public static VkExtent2D GetRenderingAreaGranularityKHR(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkRenderingAreaInfo pRenderingAreaInfo
        )
        {
            var pGranularity = default(VkExtent2D);

            handle.GetRenderingAreaGranularityKHR(in pRenderingAreaInfo, ref pGranularity);

            return pGranularity;
        }

        /// <summary>
        /// KHR-named twin of the info-struct layout query. It needs no pointers and no unsafe
        /// context.
        /// </summary>
        public static VkSubresourceLayout2 GetImageSubresourceLayoutKHR(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkDeviceImageSubresourceInfo pInfo
        )
        {
            var pLayout = default(VkSubresourceLayout2);

            handle.GetImageSubresourceLayoutKHR(in pInfo, ref pLayout);

            return pLayout;
        }

        /// <summary>
        /// KHR-named pointer pass-through layout query. pSubresource has to stay valid for the
        /// duration of the call.
        /// </summary>
        public static unsafe VkSubresourceLayout2 GetImageSubresourceLayout2KHR(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkImage image,
            VkImageSubresource2* pSubresource
        )
        {
            var pLayout = default(VkSubresourceLayout2);

            handle.GetImageSubresourceLayout2KHR(image, pSubresource, ref pLayout);

            return pLayout;
        }

        /// <summary>
        /// Returns the key struct the call writes for a pipeline create description. The key starts
        /// zeroed.
        /// </summary>
        public static VkPipelineBinaryKeyKHR GetPipelineKeyKHR(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkPipelineCreateInfoKHR pPipelineCreateInfo
        )
        {
            var pPipelineKey = default(VkPipelineBinaryKeyKHR);

            handle.GetPipelineKeyKHR(in pPipelineCreateInfo, ref pPipelineKey);

            return pPipelineKey;
        }

        /// <summary>
        /// Count half for pipeline binary data. The key pointer is forwarded untouched alongside
        /// pInfo, and the size comes back as nuint.
        /// </summary>
        public static unsafe nuint GetPipelineBinaryDataKHR_Count(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkPipelineBinaryDataInfoKHR pInfo,
            VkPipelineBinaryKeyKHR* pPipelineBinaryKey
        )
        {
            nuint pPipelineBinaryDataSize = 0;

            handle.GetPipelineBinaryDataKHR(in pInfo, pPipelineBinaryKey, ref pPipelineBinaryDataSize, default(ReadOnlySpan<byte>));

            return pPipelineBinaryDataSize;
        }

        /// <summary>
        /// Write half that returns nothing. The same key pointer and pInfo should be sent as in the
        /// count call, and the span length is announced as the size.
        /// </summary>
        public static unsafe void GetPipelineBinaryDataKHR_Write(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkPipelineBinaryDataInfoKHR pInfo,
            VkPipelineBinaryKeyKHR* pPipelineBinaryKey,
            ReadOnlySpan<byte> pPipelineBinaryData
        )
        {
            nuint pPipelineBinaryDataSize = (nuint)pPipelineBinaryData.Length;

            handle.GetPipelineBinaryDataKHR(in pInfo, pPipelineBinaryKey, ref pPipelineBinaryDataSize, pPipelineBinaryData);
        }

        /// <summary>
        /// Zero-fill-and-return query keyed by an image view.
        /// </summary>
        public static VkImageViewAddressPropertiesNVX GetImageViewAddressNVX(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkImageView imageView
        )
        {
            var pProperties = default(VkImageViewAddressPropertiesNVX);

            handle.GetImageViewAddressNVX(imageView, ref pProperties);

            return pProperties;
        }

        /// <summary>
        /// Count half keyed by three selectors: pipeline, shader stage and info kind. The status is
        /// discarded, and the size starts at 0.
        /// </summary>
        public static nuint GetShaderInfoAMD_Count(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkPipeline pipeline,
            VkShaderStageFlags shaderStage,
            VkShaderInfoTypeAMD infoType
        )
        {
            nuint pInfoSize = 0;

            handle.GetShaderInfoAMD(pipeline, shaderStage, infoType, ref pInfoSize, default(ReadOnlySpan<byte>));

            return pInfoSize;
        }

        /// <summary>
        /// Write half that sends the same three selectors plus the span length as the size, and
        /// returns the call's status.
        /// </summary>
        public static VkResult GetShaderInfoAMD_Write(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkPipeline pipeline,
            VkShaderStageFlags shaderStage,
            VkShaderInfoTypeAMD infoType,
            ReadOnlySpan<byte> pInfo
        )
        {
            nuint pInfoSize = (nuint)pInfo.Length;

            return handle.GetShaderInfoAMD(pipeline, shaderStage, infoType, ref pInfoSize, pInfo);
        }

        /// <summary>
        /// Returns the struct the call writes for the swapchain. Any field the call does not set
        /// stays zero.
        /// </summary>
        public static VkRefreshCycleDurationGOOGLE GetRefreshCycleDurationGOOGLE(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkSwapchainKHR swapchain
        )
        {
            var pDisplayTimingProperties = default(VkRefreshCycleDurationGOOGLE);

            handle.GetRefreshCycleDurationGOOGLE(swapchain, ref pDisplayTimingProperties);

            return pDisplayTimingProperties;
        }

        /// <summary>
        /// Count half for past presentation timings on a swapchain.
        /// </summary>
        public static int GetPastPresentationTimingGOOGLE_Count(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkSwapchainKHR swapchain
        )
        {
            int pPresentationTimingCount = 0;

            handle.GetPastPresentationTimingGOOGLE(swapchain, ref pPresentationTimingCount, default(ReadOnlySpan<VkPastPresentationTimingGOOGLE>));

            return pPresentationTimingCount;
        }

        /// <summary>
        /// Write half that returns the status. Any count written back is not passed on to the
        /// caller.
        /// </summary>
        public static VkResult GetPastPresentationTimingGOOGLE_Write(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkSwapchainKHR swapchain,
            ReadOnlySpan<VkPastPresentationTimingGOOGLE> pPresentationTimings
        )
        {
            int pPresentationTimingCount = pPresentationTimings.Length;

            return handle.GetPastPresentationTimingGOOGLE(swapchain, ref pPresentationTimingCount, pPresentationTimings);
        }

        /// <summary>
        /// Zero-fill-and-return query keyed by an image handle.
        /// </summary>
        public static VkImageDrmFormatModifierPropertiesEXT GetImageDrmFormatModifierPropertiesEXT(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkImage image
        )
        {
            var pProperties = default(VkImageDrmFormatModifierPropertiesEXT);

            handle.GetImageDrmFormatModifierPropertiesEXT(image, ref pProperties);

            return pProperties;
        }

        /// <summary>
        /// Byte-size count half for validation cache data. The status is discarded.
        /// </summary>
        public static nuint GetValidationCacheDataEXT_Count(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkValidationCacheEXT validationCache
        )
        {
            nuint pDataSize = 0;

            handle.GetValidationCacheDataEXT(validationCache, ref pDataSize, default(ReadOnlySpan<byte>));

            return pDataSize;
        }

        /// <summary>
        /// Fills the byte span and returns the status. The int length is widened to nuint without
        /// loss.
        /// </summary>
        public static VkResult GetValidationCacheDataEXT_Write(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkValidationCacheEXT validationCache,
            ReadOnlySpan<byte> pData
        )
        {
            nuint pDataSize = (nuint)pData.Length;

            return handle.GetValidationCacheDataEXT(validationCache, ref pDataSize, pData);
        }

        /// <summary>
        /// Takes its input by read-only reference and returns a VkMemoryRequirements2 filled by the
        /// call.
        /// </summary>
        public static VkMemoryRequirements2 GetAccelerationStructureMemoryRequirementsNV(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkAccelerationStructureMemoryRequirementsInfoNV pInfo
        )
        {
            var pMemoryRequirements = default(VkMemoryRequirements2);

            handle.GetAccelerationStructureMemoryRequirementsNV(in pInfo, ref pMemoryRequirements);

            return pMemoryRequirements;
        }

        /// <summary>
        /// Marked unsafe because the host pointer is forwarded as a bare address. This method never
        /// reads or writes through it.
        /// </summary>
        public static unsafe VkMemoryHostPointerPropertiesEXT GetMemoryHostPointerPropertiesEXT(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkExternalMemoryHandleTypeFlags handleType,
            void* pHostPointer
        )
        {
            var pMemoryHostPointerProperties = default(VkMemoryHostPointerPropertiesEXT);

            handle.GetMemoryHostPointerPropertiesEXT(handleType, pHostPointer, ref pMemoryHostPointerProperties);

            return pMemoryHostPointerProperties;
        }

        /// <summary>
        /// Extends a queue wrapper that carries the device function table, so it is called on a
        /// queue rather than on a device. Otherwise it is the usual count half.
        /// </summary>
        public static int GetCheckpointDataNV_Count(
            this VulkanHandleWrapper<VkQueue, VkDevice.FunctionTable> handle
        )
        {
            int pCheckpointDataCount = 0;

            handle.GetCheckpointDataNV(ref pCheckpointDataCount, default(ReadOnlySpan<VkCheckpointDataNV>));

            return pCheckpointDataCount;
        }

        /// <summary>
        /// Queue-side write half. The count sent is the span length.
        /// </summary>
        public static void GetCheckpointDataNV_Write(
            this VulkanHandleWrapper<VkQueue, VkDevice.FunctionTable> handle,
            ReadOnlySpan<VkCheckpointDataNV> pCheckpointData
        )
        {
            int pCheckpointDataCount = pCheckpointData.Length;

            handle.GetCheckpointDataNV(ref pCheckpointDataCount, pCheckpointData);
        }

        /// <summary>
        /// Queue-side count half for the 2-form checkpoint entries.
        /// </summary>
        public static int GetCheckpointData2NV_Count(
            this VulkanHandleWrapper<VkQueue, VkDevice.FunctionTable> handle
        )
        {
            int pCheckpointDataCount = 0;

            handle.GetCheckpointData2NV(ref pCheckpointDataCount, default(ReadOnlySpan<VkCheckpointData2NV>));

            return pCheckpointDataCount;
        }

        /// <summary>
        /// Queue-side write half for the 2-form entries. The span must hold VkCheckpointData2NV
        /// elements to match the count above.
        /// </summary>
        public static void GetCheckpointData2NV_Write(
            this VulkanHandleWrapper<VkQueue, VkDevice.FunctionTable> handle,
            ReadOnlySpan<VkCheckpointData2NV> pCheckpointData
        )
        {
            int pCheckpointDataCount = pCheckpointData.Length;

            handle.GetCheckpointData2NV(ref pCheckpointDataCount, pCheckpointData);
        }

        /// <summary>
        /// Zero-fill-and-return query selected by a parameter kind value.
        /// </summary>
        public static VkPerformanceValueINTEL GetPerformanceParameterINTEL(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkPerformanceParameterTypeINTEL parameter
        )
        {
            var pValue = default(VkPerformanceValueINTEL);

            handle.GetPerformanceParameterINTEL(parameter, ref pValue);

            return pValue;
        }

        /// <summary>
        /// Pointer pass-through layout query routed to the EXT-named entry point.
        /// </summary>
        public static unsafe VkSubresourceLayout2 GetImageSubresourceLayout2EXT(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkImage image,
            VkImageSubresource2* pSubresource
        )
        {
            var pLayout = default(VkSubresourceLayout2);

            handle.GetImageSubresourceLayout2EXT(image, pSubresource, ref pLayout);

            return pLayout;
        }

        /// <summary>
        /// Takes its request by read-only reference and returns the 2-form requirements the call
        /// writes.
        /// </summary>
        public static VkMemoryRequirements2 GetGeneratedCommandsMemoryRequirementsNV(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkGeneratedCommandsMemoryRequirementsInfoNV pInfo
        )
        {
            var pMemoryRequirements = default(VkMemoryRequirements2);

            handle.GetGeneratedCommandsMemoryRequirementsNV(in pInfo, ref pMemoryRequirements);

            return pMemoryRequirements;
        }

        /// <summary>
        /// Returns a bare VkBaseOutStructure rather than a specific properties type. It starts
        /// zeroed and holds only what the call writes into it.
        /// </summary>
        public static VkBaseOutStructure GetPipelinePropertiesEXT(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkPipelineInfoKHR pPipelineInfo
        )
        {
            var pPipelineProperties = default(VkBaseOutStructure);

            handle.GetPipelinePropertiesEXT(in pPipelineInfo, ref pPipelineProperties);

            return pPipelineProperties;
        }

        /// <summary>
        /// Marked unsafe for the binding-reference pointer, which is forwarded as given. The
        /// mapping info comes back in a zeroed struct.
        /// </summary>
        public static unsafe VkDescriptorSetLayoutHostMappingInfoVALVE GetDescriptorSetLayoutHostMappingInfoVALVE(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkDescriptorSetBindingReferenceVALVE* pBindingReference
        )
        {
            var pHostMapping = default(VkDescriptorSetLayoutHostMappingInfoVALVE);

            handle.GetDescriptorSetLayoutHostMappingInfoVALVE(pBindingReference, ref pHostMapping);

            return pHostMapping;
        }

        /// <summary>
        /// Takes a compute pipeline create description by read-only reference and returns the
        /// 2-form requirements.
        /// </summary>
        public static VkMemoryRequirements2 GetPipelineIndirectMemoryRequirementsNV(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkComputePipelineCreateInfo pCreateInfo
        )
        {
            var pMemoryRequirements = default(VkMemoryRequirements2);

            handle.GetPipelineIndirectMemoryRequirementsNV(in pCreateInfo, ref pMemoryRequirements);

            return pMemoryRequirements;
        }

        /// <summary>
        /// Tensor memory requirements query built on an existing-tensor info struct.
        /// </summary>
        public static VkMemoryRequirements2 GetTensorMemoryRequirementsARM(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkTensorMemoryRequirementsInfoARM pInfo
        )
        {
            var pMemoryRequirements = default(VkMemoryRequirements2);

            handle.GetTensorMemoryRequirementsARM(in pInfo, ref pMemoryRequirements);

            return pMemoryRequirements;
        }

        /// <summary>
        /// Overload of the tensor query chosen by its VkDeviceTensorMemoryRequirementsARM parameter
        /// type. It follows the same zero-fill-and-return steps.
        /// </summary>
        public static VkMemoryRequirements2 GetTensorMemoryRequirementsARM(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkDeviceTensorMemoryRequirementsARM pInfo
        )
        {
            var pMemoryRequirements = default(VkMemoryRequirements2);

            handle.GetTensorMemoryRequirementsARM(in pInfo, ref pMemoryRequirements);

            return pMemoryRequirements;
        }

        /// <summary>
        /// Returns the identifier struct the call writes for a shader module handle.
        /// </summary>
        public static VkShaderModuleIdentifierEXT GetShaderModuleIdentifierEXT(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkShaderModule shaderModule
        )
        {
            var pIdentifier = default(VkShaderModuleIdentifierEXT);

            handle.GetShaderModuleIdentifierEXT(shaderModule, ref pIdentifier);

            return pIdentifier;
        }

        /// <summary>
        /// Identifier query built on a create description instead of a module handle. The
        /// description is passed by read-only reference.
        /// </summary>
        public static VkShaderModuleIdentifierEXT GetShaderModuleCreateInfoIdentifierEXT(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkShaderModuleCreateInfo pCreateInfo
        )
        {
            var pIdentifier = default(VkShaderModuleIdentifierEXT);

            handle.GetShaderModuleCreateInfoIdentifierEXT(in pCreateInfo, ref pIdentifier);

            return pIdentifier;
        }

        /// <summary>
        /// Byte-size count half for a shader object's binary data. The status is discarded.
        /// </summary>
        public static nuint GetShaderBinaryDataEXT_Count(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkShaderEXT shader
        )
        {
            nuint pDataSize = 0;

            handle.GetShaderBinaryDataEXT(shader, ref pDataSize, default(ReadOnlySpan<byte>));

            return pDataSize;
        }

        /// <summary>
        /// Fills the byte span and returns the status. A 512-byte span is announced as a size of
        /// 512.
        /// </summary>
        public static VkResult GetShaderBinaryDataEXT_Write(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkShaderEXT shader,
            ReadOnlySpan<byte> pData
        )
        {
            nuint pDataSize = (nuint)pData.Length;

            return handle.GetShaderBinaryDataEXT(shader, ref pDataSize, pData);
        }

        /// <summary>
        /// Count half for tile properties of a framebuffer.
        /// </summary>
        public static int GetFramebufferTilePropertiesQCOM_Count(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkFramebuffer framebuffer
        )
        {
            int pPropertiesCount = 0;

            handle.GetFramebufferTilePropertiesQCOM(framebuffer, ref pPropertiesCount, default(ReadOnlySpan<VkTilePropertiesQCOM>));

            return pPropertiesCount;
        }

        /// <summary>
        /// Write half for the tile properties. It returns the status and does not return the count
        /// written back.
        /// </summary>
        public static VkResult GetFramebufferTilePropertiesQCOM_Write(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            VkFramebuffer framebuffer,
            ReadOnlySpan<VkTilePropertiesQCOM> pProperties
        )
        {
            int pPropertiesCount = pProperties.Length;

            return handle.GetFramebufferTilePropertiesQCOM(framebuffer, ref pPropertiesCount, pProperties);
        }

        /// <summary>
        /// Single-result query that returns one VkTilePropertiesQCOM. It differs from the
        /// framebuffer form above by having no count and no span.
        /// </summary>
        public static VkTilePropertiesQCOM GetDynamicRenderingTilePropertiesQCOM(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkRenderingInfo pRenderingInfo
        )
        {
            var pProperties = default(VkTilePropertiesQCOM);

            handle.GetDynamicRenderingTilePropertiesQCOM(in pRenderingInfo, ref pProperties);

            return pProperties;
        }

        /// <summary>
        /// Count half for bind point requirements. It starts at 0 and supplies no storage.
        /// </summary>
        public static int GetDataGraphPipelineSessionBindPointRequirementsARM_Count(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkDataGraphPipelineSessionBindPointRequirementsInfoARM pInfo
        )
        {
            int pBindPointRequirementCount = 0;

            handle.GetDataGraphPipelineSessionBindPointRequirementsARM(in pInfo, ref pBindPointRequirementCount, default(ReadOnlySpan<VkDataGraphPipelineSessionBindPointRequirementARM>));

            return pBindPointRequirementCount;
        }

        /// <summary>
        /// Write half for bind point requirements. The span length is sent as the capacity, and the
        /// status is returned.
        /// </summary>
        public static VkResult GetDataGraphPipelineSessionBindPointRequirementsARM_Write(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkDataGraphPipelineSessionBindPointRequirementsInfoARM pInfo,
            ReadOnlySpan<VkDataGraphPipelineSessionBindPointRequirementARM> pBindPointRequirements
        )
        {
            int pBindPointRequirementCount = pBindPointRequirements.Length;

            return handle.GetDataGraphPipelineSessionBindPointRequirementsARM(in pInfo, ref pBindPointRequirementCount, pBindPointRequirements);
        }

        /// <summary>
        /// Returns the 2-form memory requirements for a session described by pInfo.
        /// </summary>
        public static VkMemoryRequirements2 GetDataGraphPipelineSessionMemoryRequirementsARM(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkDataGraphPipelineSessionMemoryRequirementsInfoARM pInfo
        )
        {
            var pMemoryRequirements = default(VkMemoryRequirements2);

            handle.GetDataGraphPipelineSessionMemoryRequirementsARM(in pInfo, ref pMemoryRequirements);

            return pMemoryRequirements;
        }

        /// <summary>
        /// Count half for available data graph pipeline properties.
        /// </summary>
        public static int GetDataGraphPipelineAvailablePropertiesARM_Count(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkDataGraphPipelineInfoARM pPipelineInfo
        )
        {
            int pPropertiesCount = 0;

            handle.GetDataGraphPipelineAvailablePropertiesARM(in pPipelineInfo, ref pPropertiesCount, default(ReadOnlySpan<VkDataGraphPipelinePropertyARM>));

            return pPropertiesCount;
        }

        /// <summary>
        /// Write half for those properties. The pPipelineInfo passed here should be the same one
        /// given to the count half.
        /// </summary>
        public static VkResult GetDataGraphPipelineAvailablePropertiesARM_Write(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkDataGraphPipelineInfoARM pPipelineInfo,
            ReadOnlySpan<VkDataGraphPipelinePropertyARM> pProperties
        )
        {
            int pPropertiesCount = pProperties.Length;

            return handle.GetDataGraphPipelineAvailablePropertiesARM(in pPipelineInfo, ref pPropertiesCount, pProperties);
        }

        /// <summary>
        /// Takes its request by read-only reference and returns the 2-form memory requirements the
        /// call writes.
        /// </summary>
        public static VkMemoryRequirements2 GetGeneratedCommandsMemoryRequirementsEXT(
            this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle,
            in VkGeneratedCommandsMemoryRequirementsInfoEXT pInfo
        )
        {
            var pMemoryRequirements = default(VkMemoryRequirements2);

            handle.GetGeneratedCommandsMemoryRequirementsEXT(in pInfo, ref pMemoryRequirements);

            return pMemoryRequirements;
        }
    }
}
