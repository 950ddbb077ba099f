/*
 * Wraps a native Vulkan device handle as an immutable value and nests a table with one slot per
 * device-level command. The handle is a single nint, and zero marks the null device: NullHandle is
 * never assigned, so it holds that zero, as does default(VkDevice), and IsNull tests for it.
 * VkObjectType reports Device whatever value is stored. FunctionTable shares no state with the
 * handle. It is a separate mutable struct whose fields keep their default values until something
 * assigns them, so copying it copies every slot, and a copy filled later leaves the original
 * unchanged.
 */
namespace Ellatix.VulkanApi;

/// <summary>
/// Handle to a VkDevice.
/// <para> It is a wrapper for native Vulkan type VkDevice.</para>
/// </summary>
public readonly struct VkDevice : IVulkanHandle, INullable
{
    /// <summary>
    /// A handle with null value. Can be used for equality comparisons or resetting a handle to null.
    /// </summary>
    public static VkDevice NullHandle;

    /// <summary>
    /// The object type of the handle.
    /// </summary>
    public VkObjectType VkObjectType => VkObjectType.Device;

    /// <summary>
    /// The underlying value of the handle.
    /// </summary>
    public nint VkHandle { get; }

    /// <summary>
    /// Constructs a new handle with the given value.
    /// </summary>
    public VkDevice(nint handle)
    {
        // No check is made on the value, so any nint is accepted. Passing 0 yields a handle with
        // the same content as NullHandle and default(VkDevice), for which IsNull returns true.
        // Because the struct is readonly and VkHandle has only a getter, this constructor is the
        // only place in the type where a non-zero value can be stored.
        VkHandle = handle;
    }

    /// <summary>
    /// Returns true if the handle is null.
    /// </summary>
    public bool IsNull() => VkHandle == 0;


    /// <summary>
    /// Function pointer table.
    /// </summary>
    public struct FunctionTable
    {
        /// <summary>
        /// Under Vulkan this command resolves a device-level command name to an entry point for one
        /// device. It returns NULL for names that the device, its API version or its enabled
        /// extensions do not provide, so a caller must expect a missing entry for any optional
        /// command in this table.
        /// </summary>
        public VkGetDeviceProcAddr vkGetDeviceProcAddr;
        /// <summary>
        /// Vulkan requires every object created from the device to be destroyed first, with no work
        /// still pending on it; vkDeviceWaitIdle, three slots below, is the usual way to reach that
        /// state. After this call, no entry point loaded for the device may be called with it
        /// again.
        /// </summary>
        public VkDestroyDevice vkDestroyDevice;
        /// <summary>
        /// Queues are retrieved, not created, and no destroy command exists for them. The family
        /// and index must match a queue requested when the device was created, so asking for index
        /// 1 of a family created with one queue is invalid.
        /// </summary>
        public VkGetDeviceQueue vkGetDeviceQueue;
        /// <summary>
        /// The optional fence is signalled once all batches in this submission finish, which is how
        /// the host learns that the command buffers and resources used here may be reused or freed.
        /// </summary>
        public VkQueueSubmit vkQueueSubmit;
        public VkQueueWaitIdle vkQueueWaitIdle;
        /// <summary>
        /// Blocks the host until every queue of the device is idle. It is coarser than waiting on a
        /// fence, and it is the usual step before vkDestroyDevice or before recreating a swapchain.
        /// </summary>
        public VkDeviceWaitIdle vkDeviceWaitIdle;
        /// <summary>
        /// Each allocation counts against maxMemoryAllocationCount, which Vulkan guarantees only to
        /// be at least 4096. This is why code usually sub-allocates buffers and images from large
        /// blocks instead of making one allocation per resource.
        /// </summary>
        public VkAllocateMemory vkAllocateMemory;
        public VkFreeMemory vkFreeMemory;
        /// <summary>
        /// A memory object may be mapped only once at a time, and mapping it again before
        /// vkUnmapMemory is invalid. Whatever code maps a block must therefore also own the
        /// matching unmap.
        /// </summary>
        public VkMapMemory vkMapMemory;
        public VkUnmapMemory vkUnmapMemory;
        /// <summary>
        /// Flushing is needed only for memory types without HOST_COHERENT: host writes reach the
        /// device after a flush, and device writes reach the host after the invalidate in the next
        /// slot. Range offsets must be multiples of nonCoherentAtomSize, so with an atom of 64, a
        /// write at offset 100 needs a range that starts at 64.
        /// </summary>
        public VkFlushMappedMemoryRanges vkFlushMappedMemoryRanges;
        public VkInvalidateMappedMemoryRanges vkInvalidateMappedMemoryRanges;
        public VkGetDeviceMemoryCommitment vkGetDeviceMemoryCommitment;
        /// <summary>
        /// A buffer can be bound to memory only once, and the offset must meet the alignment
        /// reported by vkGetBufferMemoryRequirements. With an alignment of 256 and a previous
        /// sub-allocation ending at byte 300, the next valid offset is 512.
        /// </summary>
        public VkBindBufferMemory vkBindBufferMemory;
        public VkBindImageMemory vkBindImageMemory;
        /// <summary>
        /// Reports the size, the alignment and a bitmask of allowed memory type indices. Bit i set
        /// means memory type i may back the buffer, so a mask of 0b0110 allows types 1 and 2 only.
        /// </summary>
        public VkGetBufferMemoryRequirements vkGetBufferMemoryRequirements;
        public VkGetImageMemoryRequirements vkGetImageMemoryRequirements;
        public VkGetImageSparseMemoryRequirements vkGetImageSparseMemoryRequirements;
        public VkQueueBindSparse vkQueueBindSparse;
        /// <summary>
        /// A fence created with the SIGNALED flag starts out signalled. This lets a frame loop wait
        /// on it before its first submission without hanging.
        /// </summary>
        public VkCreateFence vkCreateFence;
        public VkDestroyFence vkDestroyFence;
        /// <summary>
        /// A fence must be unsignalled again before it is passed to a new submission. Resetting a
        /// fence that is still tied to pending work is invalid.
        /// </summary>
        public VkResetFences vkResetFences;
        public VkGetFenceStatus vkGetFenceStatus;
        /// <summary>
        /// The timeout is in nanoseconds: 0 only polls and returns VK_TIMEOUT if the fences are not
        /// ready, 1000000 waits at most one millisecond, and UINT64_MAX waits without limit. The
        /// waitAll argument chooses between waiting for every fence and waiting for any one of
        /// them.
        /// </summary>
        public VkWaitForFences vkWaitForFences;
        /// <summary>
        /// Binary semaphores order work between queue operations and cannot be waited on by the
        /// host. Timeline semaphores, created through the same command, add the counter that
        /// vkGetSemaphoreCounterValue and vkWaitSemaphores work with further down.
        /// </summary>
        public VkCreateSemaphore vkCreateSemaphore;
        public VkDestroySemaphore vkDestroySemaphore;
        public VkCreateQueryPool vkCreateQueryPool;
        public VkDestroyQueryPool vkDestroyQueryPool;
        /// <summary>
        /// Results are written stride bytes apart, so three queries with a stride of 16 land at
        /// bytes 0, 16 and 32. The 64_BIT flag selects 8-byte values instead of 4-byte ones, and
        /// without the WAIT flag, queries that have not finished give VK_NOT_READY.
        /// </summary>
        public VkGetQueryPoolResults vkGetQueryPoolResults;
        /// <summary>
        /// Creating a buffer allocates no memory. The buffer stays unusable until memory is bound
        /// through vkBindBufferMemory or vkBindBufferMemory2.
        /// </summary>
        public VkCreateBuffer vkCreateBuffer;
        public VkDestroyBuffer vkDestroyBuffer;
        public VkCreateImage vkCreateImage;
        public VkDestroyImage vkDestroyImage;
        public VkGetImageSubresourceLayout vkGetImageSubresourceLayout;
        public VkCreateImageView vkCreateImageView;
        public VkDestroyImageView vkDestroyImageView;
        /// <summary>
        /// Command pools, and every buffer allocated from them, need external synchronization: only
        /// one thread at a time may record into buffers from a given pool. This is why pools are
        /// commonly created per thread.
        /// </summary>
        public VkCreateCommandPool vkCreateCommandPool;
        public VkDestroyCommandPool vkDestroyCommandPool;
        public VkResetCommandPool vkResetCommandPool;
        public VkAllocateCommandBuffers vkAllocateCommandBuffers;
        public VkFreeCommandBuffers vkFreeCommandBuffers;
        /// <summary>
        /// Recording runs from this begin, through a sequence of vkCmd calls, to
        /// vkEndCommandBuffer. The vkCmd slots only record work; nothing executes until the buffer
        /// is submitted through vkQueueSubmit or vkQueueSubmit2.
        /// </summary>
        public VkBeginCommandBuffer vkBeginCommandBuffer;
        public VkEndCommandBuffer vkEndCommandBuffer;
        public VkResetCommandBuffer vkResetCommandBuffer;
        public VkCmdCopyBuffer vkCmdCopyBuffer;
        public VkCmdCopyImage vkCmdCopyImage;
        public VkCmdCopyBufferToImage vkCmdCopyBufferToImage;
        public VkCmdCopyImageToBuffer vkCmdCopyImageToBuffer;
        /// <summary>
        /// The inline data is limited to 65536 bytes, and both offset and size must be multiples of
        /// 4, so a 10-byte update has to be padded to 12 bytes. Larger uploads go through a staging
        /// buffer and vkCmdCopyBuffer instead.
        /// </summary>
        public VkCmdUpdateBuffer vkCmdUpdateBuffer;
        /// <summary>
        /// Repeats one 32-bit value across the range. Offset and size must be multiples of 4 unless
        /// size is VK_WHOLE_SIZE, in which case the fill stops at the last whole 4-byte word of the
        /// buffer.
        /// </summary>
        public VkCmdFillBuffer vkCmdFillBuffer;
        /// <summary>
        /// Orders memory accesses between the commands recorded before it and those after it, and
        /// makes the earlier writes visible to the later ones. Image layout transitions are also
        /// expressed through its image barriers. vkCmdPipelineBarrier2 and its KHR twin further
        /// down do the same with synchronization-2 structures.
        /// </summary>
        public VkCmdPipelineBarrier vkCmdPipelineBarrier;
        public VkCmdBeginQuery vkCmdBeginQuery;
        public VkCmdEndQuery vkCmdEndQuery;
        public VkCmdResetQueryPool vkCmdResetQueryPool;
        /// <summary>
        /// Timestamps are counted in ticks. Multiplying a difference by the device's
        /// timestampPeriod gives nanoseconds, so 2000 ticks at a period of 1.5 is 3000 ns.
        /// </summary>
        public VkCmdWriteTimestamp vkCmdWriteTimestamp;
        public VkCmdCopyQueryPoolResults vkCmdCopyQueryPoolResults;
        public VkCmdExecuteCommands vkCmdExecuteCommands;
        public VkCreateEvent vkCreateEvent;
        public VkDestroyEvent vkDestroyEvent;
        public VkGetEventStatus vkGetEventStatus;
        public VkSetEvent vkSetEvent;
        public VkResetEvent vkResetEvent;
        public VkCreateBufferView vkCreateBufferView;
        public VkDestroyBufferView vkDestroyBufferView;
        /// <summary>
        /// The code size is given in bytes and must be a multiple of 4, because SPIR-V is a stream
        /// of 32-bit words. A module may be destroyed as soon as the pipelines built from it have
        /// been created.
        /// </summary>
        public VkCreateShaderModule vkCreateShaderModule;
        public VkDestroyShaderModule vkDestroyShaderModule;
        public VkCreatePipelineCache vkCreatePipelineCache;
        public VkDestroyPipelineCache vkDestroyPipelineCache;
        public VkGetPipelineCacheData vkGetPipelineCacheData;
        public VkMergePipelineCaches vkMergePipelineCaches;
        /// <summary>
        /// Creates several pipelines in one call from an array of create infos, optionally through
        /// a pipeline cache. If creation fails, the output array holds VK_NULL_HANDLE for each
        /// pipeline that was not created.
        /// </summary>
        public VkCreateComputePipelines vkCreateComputePipelines;
        public VkDestroyPipeline vkDestroyPipeline;
        public VkCreatePipelineLayout vkCreatePipelineLayout;
        public VkDestroyPipelineLayout vkDestroyPipelineLayout;
        public VkCreateSampler vkCreateSampler;
        public VkDestroySampler vkDestroySampler;
        public VkCreateDescriptorSetLayout vkCreateDescriptorSetLayout;
        public VkDestroyDescriptorSetLayout vkDestroyDescriptorSetLayout;
        /// <summary>
        /// Sets can be freed one by one through vkFreeDescriptorSets only if the pool was created
        /// with the FREE_DESCRIPTOR_SET flag. Otherwise they are reclaimed all together by
        /// vkResetDescriptorPool or by destroying the pool.
        /// </summary>
        public VkCreateDescriptorPool vkCreateDescriptorPool;
        public VkDestroyDescriptorPool vkDestroyDescriptorPool;
        public VkResetDescriptorPool vkResetDescriptorPool;
        public VkAllocateDescriptorSets vkAllocateDescriptorSets;
        public VkFreeDescriptorSets vkFreeDescriptorSets;
        /// <summary>
        /// Writes and copies take effect at once on the host. Unless the update-after-bind flags
        /// are used, a set must not be updated while a command buffer that uses it is pending.
        /// </summary>
        public VkUpdateDescriptorSets vkUpdateDescriptorSets;
        public VkCmdBindPipeline vkCmdBindPipeline;
        public VkCmdBindDescriptorSets vkCmdBindDescriptorSets;
        public VkCmdClearColorImage vkCmdClearColorImage;
        /// <summary>
        /// The three counts are in workgroups, not invocations. To cover a 1920 by 1080 image with
        /// a 16 by 16 local size you need 120 by 68 groups, since 1080 / 16 = 67.5 rounds up, and
        /// the shader must then ignore the invocations that fall outside the image.
        /// </summary>
        public VkCmdDispatch vkCmdDispatch;
        public VkCmdDispatchIndirect vkCmdDispatchIndirect;
        public VkCmdSetEvent vkCmdSetEvent;
        public VkCmdResetEvent vkCmdResetEvent;
        public VkCmdWaitEvents vkCmdWaitEvents;
        /// <summary>
        /// Offset and size must be multiples of 4 and fit within maxPushConstantsSize, which Vulkan
        /// guarantees to be at least 128 bytes. The stage flags must match the push constant ranges
        /// declared in the pipeline layout.
        /// </summary>
        public VkCmdPushConstants vkCmdPushConstants;
        public VkCreateGraphicsPipelines vkCreateGraphicsPipelines;
        public VkCreateFramebuffer vkCreateFramebuffer;
        public VkDestroyFramebuffer vkDestroyFramebuffer;
        public VkCreateRenderPass vkCreateRenderPass;
        public VkDestroyRenderPass vkDestroyRenderPass;
        public VkGetRenderAreaGranularity vkGetRenderAreaGranularity;
        /// <summary>
        /// Takes effect only when the bound pipeline declares viewport as dynamic state. A viewport
        /// with y set to 600 and height set to -600 is the usual way to flip the y axis of a
        /// 600-pixel target.
        /// </summary>
        public VkCmdSetViewport vkCmdSetViewport;
        public VkCmdSetScissor vkCmdSetScissor;
        public VkCmdSetLineWidth vkCmdSetLineWidth;
        public VkCmdSetDepthBias vkCmdSetDepthBias;
        public VkCmdSetBlendConstants vkCmdSetBlendConstants;
        public VkCmdSetDepthBounds vkCmdSetDepthBounds;
        public VkCmdSetStencilCompareMask vkCmdSetStencilCompareMask;
        public VkCmdSetStencilWriteMask vkCmdSetStencilWriteMask;
        public VkCmdSetStencilReference vkCmdSetStencilReference;
        /// <summary>
        /// The offset must be a multiple of the index size, so with UINT32 indices an offset of 6
        /// is invalid and an offset of 8 is valid.
        /// </summary>
        public VkCmdBindIndexBuffer vkCmdBindIndexBuffer;
        public VkCmdBindVertexBuffers vkCmdBindVertexBuffers;
        public VkCmdDraw vkCmdDraw;
        /// <summary>
        /// Each vertex index is the value read from the index buffer plus vertexOffset. With
        /// firstIndex 6, indexCount 3 and vertexOffset 100, the entries at positions 6, 7 and 8 are
        /// read, and 100 is added to each.
        /// </summary>
        public VkCmdDrawIndexed vkCmdDrawIndexed;
        public VkCmdDrawIndirect vkCmdDrawIndirect;
        /// <summary>
        /// Reads drawCount commands, each made of five 32-bit values, spaced stride bytes apart.
        /// When drawCount is above 1, the stride must be a multiple of 4 and at least 20.
        /// </summary>
        public VkCmdDrawIndexedIndirect vkCmdDrawIndexedIndirect;
        public VkCmdBlitImage vkCmdBlitImage;
        public VkCmdClearDepthStencilImage vkCmdClearDepthStencilImage;
        public VkCmdClearAttachments vkCmdClearAttachments;
        public VkCmdResolveImage vkCmdResolveImage;
        /// <summary>
        /// Each begin must be closed by vkCmdEndRenderPass in the same command buffer, with
        /// vkCmdNextSubpass called once for each further subpass. The 2-suffixed commands in Vulkan
        /// 1.2 carry the same sequence using extensible structures.
        /// </summary>
        public VkCmdBeginRenderPass vkCmdBeginRenderPass;
        public VkCmdNextSubpass vkCmdNextSubpass;
        public VkCmdEndRenderPass vkCmdEndRenderPass;
        /// <summary>
        /// Vulkan 1.1 core commands run from this slot through vkDestroySamplerYcbcrConversion.
        /// This one binds memory to many buffers in a single call.
        /// </summary>
        public VkBindBufferMemory2 vkBindBufferMemory2;
        public VkBindImageMemory2 vkBindImageMemory2;
        public VkGetDeviceGroupPeerMemoryFeatures vkGetDeviceGroupPeerMemoryFeatures;
        public VkCmdSetDeviceMask vkCmdSetDeviceMask;
        public VkGetImageMemoryRequirements2 vkGetImageMemoryRequirements2;
        public VkGetBufferMemoryRequirements2 vkGetBufferMemoryRequirements2;
        public VkGetImageSparseMemoryRequirements2 vkGetImageSparseMemoryRequirements2;
        /// <summary>
        /// Returns unused pool memory to the system without resetting anything. Unlike
        /// vkResetCommandPool, it leaves the recorded command buffers intact.
        /// </summary>
        public VkTrimCommandPool vkTrimCommandPool;
        public VkGetDeviceQueue2 vkGetDeviceQueue2;
        public VkCmdDispatchBase vkCmdDispatchBase;
        public VkCreateDescriptorUpdateTemplate vkCreateDescriptorUpdateTemplate;
        public VkDestroyDescriptorUpdateTemplate vkDestroyDescriptorUpdateTemplate;
        public VkUpdateDescriptorSetWithTemplate vkUpdateDescriptorSetWithTemplate;
        public VkGetDescriptorSetLayoutSupport vkGetDescriptorSetLayoutSupport;
        public VkCreateSamplerYcbcrConversion vkCreateSamplerYcbcrConversion;
        public VkDestroySamplerYcbcrConversion vkDestroySamplerYcbcrConversion;
        /// <summary>
        /// Vulkan 1.2 core commands run from here through vkCmdEndRenderPass2. This host-side reset
        /// needs no command buffer, unlike vkCmdResetQueryPool, but it requires the hostQueryReset
        /// feature to be enabled.
        /// </summary>
        public VkResetQueryPool vkResetQueryPool;
        public VkGetSemaphoreCounterValue vkGetSemaphoreCounterValue;
        public VkWaitSemaphores vkWaitSemaphores;
        /// <summary>
        /// Sets a timeline semaphore's counter from the host. The new value must be greater than
        /// the current one, so a counter at 5 can be signalled to 6 or to 10, but not to 5.
        /// </summary>
        public VkSignalSemaphore vkSignalSemaphore;
        /// <summary>
        /// The buffer must have been created with the SHADER_DEVICE_ADDRESS usage bit and bound to
        /// memory allocated with the device-address flag. The returned 64-bit address can then be
        /// handed to shaders as a plain integer.
        /// </summary>
        public VkGetBufferDeviceAddress vkGetBufferDeviceAddress;
        public VkGetBufferOpaqueCaptureAddress vkGetBufferOpaqueCaptureAddress;
        public VkGetDeviceMemoryOpaqueCaptureAddress vkGetDeviceMemoryOpaqueCaptureAddress;
        /// <summary>
        /// The number of draws run is the smaller of the count read from countBuffer and
        /// maxDrawCount. With a stored count of 12 and a maxDrawCount of 8, only 8 draws run.
        /// </summary>
        public VkCmdDrawIndirectCount vkCmdDrawIndirectCount;
        public VkCmdDrawIndexedIndirectCount vkCmdDrawIndexedIndirectCount;
        public VkCreateRenderPass2 vkCreateRenderPass2;
        public VkCmdBeginRenderPass2 vkCmdBeginRenderPass2;
        public VkCmdNextSubpass2 vkCmdNextSubpass2;
        public VkCmdEndRenderPass2 vkCmdEndRenderPass2;
        /// <summary>
        /// Vulkan 1.3 core commands start here. A private data slot lets the application attach one
        /// 64-bit value per object through vkSetPrivateData and read it back with vkGetPrivateData.
        /// </summary>
        public VkCreatePrivateDataSlot vkCreatePrivateDataSlot;
        public VkDestroyPrivateDataSlot vkDestroyPrivateDataSlot;
        public VkSetPrivateData vkSetPrivateData;
        public VkGetPrivateData vkGetPrivateData;
        public VkCmdPipelineBarrier2 vkCmdPipelineBarrier2;
        public VkCmdWriteTimestamp2 vkCmdWriteTimestamp2;
        public VkQueueSubmit2 vkQueueSubmit2;
        public VkCmdCopyBuffer2 vkCmdCopyBuffer2;
        public VkCmdCopyImage2 vkCmdCopyImage2;
        public VkCmdCopyBufferToImage2 vkCmdCopyBufferToImage2;
        public VkCmdCopyImageToBuffer2 vkCmdCopyImageToBuffer2;
        /// <summary>
        /// Reports memory requirements from a create info alone, without creating a buffer. This
        /// allows memory to be sized before any buffer object exists.
        /// </summary>
        public VkGetDeviceBufferMemoryRequirements vkGetDeviceBufferMemoryRequirements;
        public VkGetDeviceImageMemoryRequirements vkGetDeviceImageMemoryRequirements;
        public VkGetDeviceImageSparseMemoryRequirements vkGetDeviceImageSparseMemoryRequirements;
        public VkCmdSetEvent2 vkCmdSetEvent2;
        public VkCmdResetEvent2 vkCmdResetEvent2;
        public VkCmdWaitEvents2 vkCmdWaitEvents2;
        public VkCmdBlitImage2 vkCmdBlitImage2;
        public VkCmdResolveImage2 vkCmdResolveImage2;
        /// <summary>
        /// Dynamic rendering passes the attachments directly at record time, with no render pass or
        /// framebuffer objects. Each call must be paired with vkCmdEndRendering in the same command
        /// buffer.
        /// </summary>
        public VkCmdBeginRendering vkCmdBeginRendering;
        public VkCmdEndRendering vkCmdEndRendering;
        /// <summary>
        /// From here through vkCmdSetPrimitiveRestartEnable are the dynamic state commands that
        /// Vulkan 1.3 made core. Each takes effect only when the bound pipeline lists the matching
        /// state as dynamic.
        /// </summary>
        public VkCmdSetCullMode vkCmdSetCullMode;
        public VkCmdSetFrontFace vkCmdSetFrontFace;
        public VkCmdSetPrimitiveTopology vkCmdSetPrimitiveTopology;
        public VkCmdSetViewportWithCount vkCmdSetViewportWithCount;
        public VkCmdSetScissorWithCount vkCmdSetScissorWithCount;
        public VkCmdBindVertexBuffers2 vkCmdBindVertexBuffers2;
        public VkCmdSetDepthTestEnable vkCmdSetDepthTestEnable;
        public VkCmdSetDepthWriteEnable vkCmdSetDepthWriteEnable;
        public VkCmdSetDepthCompareOp vkCmdSetDepthCompareOp;
        public VkCmdSetDepthBoundsTestEnable vkCmdSetDepthBoundsTestEnable;
        public VkCmdSetStencilTestEnable vkCmdSetStencilTestEnable;
        public VkCmdSetStencilOp vkCmdSetStencilOp;
        public VkCmdSetRasterizerDiscardEnable vkCmdSetRasterizerDiscardEnable;
        public VkCmdSetDepthBiasEnable vkCmdSetDepthBiasEnable;
        public VkCmdSetPrimitiveRestartEnable vkCmdSetPrimitiveRestartEnable;
        /// <summary>
        /// Vulkan 1.4 core commands run from here through vkCmdSetRenderingInputAttachmentIndices.
        /// Several of them appear again later under the KHR or EXT names of the extensions they
        /// came from.
        /// </summary>
        public VkMapMemory2 vkMapMemory2;
        public VkUnmapMemory2 vkUnmapMemory2;
        public VkGetDeviceImageSubresourceLayout vkGetDeviceImageSubresourceLayout;
        public VkGetImageSubresourceLayout2 vkGetImageSubresourceLayout2;
        /// <summary>
        /// Host image copy lets the host write image data directly, with no command buffer or
        /// staging buffer. The image must have been created with the HOST_TRANSFER usage bit and
        /// must be in a layout that allows host copies.
        /// </summary>
        public VkCopyMemoryToImage vkCopyMemoryToImage;
        public VkCopyImageToMemory vkCopyImageToMemory;
        public VkCopyImageToImage vkCopyImageToImage;
        public VkTransitionImageLayout vkTransitionImageLayout;
        /// <summary>
        /// Writes descriptors straight into the command buffer instead of into an allocated set, so
        /// no pool and no vkAllocateDescriptorSets call are needed. The set layout must carry the
        /// push-descriptor flag.
        /// </summary>
        public VkCmdPushDescriptorSet vkCmdPushDescriptorSet;
        public VkCmdPushDescriptorSetWithTemplate vkCmdPushDescriptorSetWithTemplate;
        public VkCmdBindDescriptorSets2 vkCmdBindDescriptorSets2;
        public VkCmdPushConstants2 vkCmdPushConstants2;
        public VkCmdPushDescriptorSet2 vkCmdPushDescriptorSet2;
        public VkCmdPushDescriptorSetWithTemplate2 vkCmdPushDescriptorSetWithTemplate2;
        public VkCmdSetLineStipple vkCmdSetLineStipple;
        public VkCmdBindIndexBuffer2 vkCmdBindIndexBuffer2;
        public VkGetRenderingAreaGranularity vkGetRenderingAreaGranularity;
        public VkCmdSetRenderingAttachmentLocations vkCmdSetRenderingAttachmentLocations;
        public VkCmdSetRenderingInputAttachmentIndices vkCmdSetRenderingInputAttachmentIndices;
        /// <summary>
        /// Extension commands start here. Vulkan provides these entry points only when the matching
        /// extension is enabled on the device, so callers cannot assume that these slots are usable
        /// on every device.
        /// </summary>
        public VkCreateSwapchainKHR vkCreateSwapchainKHR;
        public VkDestroySwapchainKHR vkDestroySwapchainKHR;
        /// <summary>
        /// Follows the two-call pattern: passing a null array returns the count, and a second call
        /// fills the array. If a swapchain has 3 images and the caller passes room for only 2, two
        /// handles are written and VK_INCOMPLETE is returned.
        /// </summary>
        public VkGetSwapchainImagesKHR vkGetSwapchainImagesKHR;
        /// <summary>
        /// Returns the index of the next presentable image. VK_SUBOPTIMAL_KHR still delivers an
        /// image, while VK_ERROR_OUT_OF_DATE_KHR delivers none and means the swapchain has to be
        /// recreated, for example after a window resize.
        /// </summary>
        public VkAcquireNextImageKHR vkAcquireNextImageKHR;
        public VkQueuePresentKHR vkQueuePresentKHR;
        public VkGetDeviceGroupPresentCapabilitiesKHR vkGetDeviceGroupPresentCapabilitiesKHR;
        public VkGetDeviceGroupSurfacePresentModesKHR vkGetDeviceGroupSurfacePresentModesKHR;
        public VkAcquireNextImage2KHR vkAcquireNextImage2KHR;
        public VkCreateSharedSwapchainsKHR vkCreateSharedSwapchainsKHR;
        /// <summary>
        /// A video session holds no memory when it is created. Its memory is queried through
        /// vkGetVideoSessionMemoryRequirementsKHR and bound through vkBindVideoSessionMemoryKHR
        /// before the session is used.
        /// </summary>
        public VkCreateVideoSessionKHR vkCreateVideoSessionKHR;
        public VkDestroyVideoSessionKHR vkDestroyVideoSessionKHR;
        public VkGetVideoSessionMemoryRequirementsKHR vkGetVideoSessionMemoryRequirementsKHR;
        public VkBindVideoSessionMemoryKHR vkBindVideoSessionMemoryKHR;
        public VkCreateVideoSessionParametersKHR vkCreateVideoSessionParametersKHR;
        public VkUpdateVideoSessionParametersKHR vkUpdateVideoSessionParametersKHR;
        public VkDestroyVideoSessionParametersKHR vkDestroyVideoSessionParametersKHR;
        /// <summary>
        /// Decode, encode and control commands must be recorded between this call and
        /// vkCmdEndVideoCodingKHR.
        /// </summary>
        public VkCmdBeginVideoCodingKHR vkCmdBeginVideoCodingKHR;
        public VkCmdEndVideoCodingKHR vkCmdEndVideoCodingKHR;
        public VkCmdControlVideoCodingKHR vkCmdControlVideoCodingKHR;
        public VkCmdDecodeVideoKHR vkCmdDecodeVideoKHR;
        /// <summary>
        /// This is vkCmdBeginRendering under its extension name, with the same arguments. A device
        /// that exposes only the extension provides this name instead of the core one.
        /// </summary>
        public VkCmdBeginRenderingKHR vkCmdBeginRenderingKHR;
        public VkCmdEndRenderingKHR vkCmdEndRenderingKHR;
        public VkGetDeviceGroupPeerMemoryFeaturesKHR vkGetDeviceGroupPeerMemoryFeaturesKHR;
        public VkCmdSetDeviceMaskKHR vkCmdSetDeviceMaskKHR;
        public VkCmdDispatchBaseKHR vkCmdDispatchBaseKHR;
        public VkTrimCommandPoolKHR vkTrimCommandPoolKHR;
        /// <summary>
        /// Exports memory as a POSIX file descriptor, and ownership of the descriptor passes to the
        /// caller. The caller must close it unless it is imported again, because a successful
        /// import takes ownership.
        /// </summary>
        public VkGetMemoryFdKHR vkGetMemoryFdKHR;
        public VkGetMemoryFdPropertiesKHR vkGetMemoryFdPropertiesKHR;
        public VkImportSemaphoreFdKHR vkImportSemaphoreFdKHR;
        public VkGetSemaphoreFdKHR vkGetSemaphoreFdKHR;
        public VkCmdPushDescriptorSetKHR vkCmdPushDescriptorSetKHR;
        public VkCmdPushDescriptorSetWithTemplateKHR vkCmdPushDescriptorSetWithTemplateKHR;
        public VkCreateDescriptorUpdateTemplateKHR vkCreateDescriptorUpdateTemplateKHR;
        public VkDestroyDescriptorUpdateTemplateKHR vkDestroyDescriptorUpdateTemplateKHR;
        public VkUpdateDescriptorSetWithTemplateKHR vkUpdateDescriptorSetWithTemplateKHR;
        public VkCreateRenderPass2KHR vkCreateRenderPass2KHR;
        public VkCmdBeginRenderPass2KHR vkCmdBeginRenderPass2KHR;
        public VkCmdNextSubpass2KHR vkCmdNextSubpass2KHR;
        public VkCmdEndRenderPass2KHR vkCmdEndRenderPass2KHR;
        public VkGetSwapchainStatusKHR vkGetSwapchainStatusKHR;
        public VkImportFenceFdKHR vkImportFenceFdKHR;
        public VkGetFenceFdKHR vkGetFenceFdKHR;
        /// <summary>
        /// Command buffers containing performance queries from the performance query extension must
        /// be recorded while this lock is held. vkReleaseProfilingLockKHR gives the lock back.
        /// </summary>
        public VkAcquireProfilingLockKHR vkAcquireProfilingLockKHR;
        public VkReleaseProfilingLockKHR vkReleaseProfilingLockKHR;
        public VkGetImageMemoryRequirements2KHR vkGetImageMemoryRequirements2KHR;
        public VkGetBufferMemoryRequirements2KHR vkGetBufferMemoryRequirements2KHR;
        public VkGetImageSparseMemoryRequirements2KHR vkGetImageSparseMemoryRequirements2KHR;
        public VkCreateSamplerYcbcrConversionKHR vkCreateSamplerYcbcrConversionKHR;
        public VkDestroySamplerYcbcrConversionKHR vkDestroySamplerYcbcrConversionKHR;
        public VkBindBufferMemory2KHR vkBindBufferMemory2KHR;
        public VkBindImageMemory2KHR vkBindImageMemory2KHR;
        public VkGetDescriptorSetLayoutSupportKHR vkGetDescriptorSetLayoutSupportKHR;
        public VkCmdDrawIndirectCountKHR vkCmdDrawIndirectCountKHR;
        public VkCmdDrawIndexedIndirectCountKHR vkCmdDrawIndexedIndirectCountKHR;
        public VkGetSemaphoreCounterValueKHR vkGetSemaphoreCounterValueKHR;
        public VkWaitSemaphoresKHR vkWaitSemaphoresKHR;
        public VkSignalSemaphoreKHR vkSignalSemaphoreKHR;
        public VkCmdSetFragmentShadingRateKHR vkCmdSetFragmentShadingRateKHR;
        public VkCmdSetRenderingAttachmentLocationsKHR vkCmdSetRenderingAttachmentLocationsKHR;
        public VkCmdSetRenderingInputAttachmentIndicesKHR vkCmdSetRenderingInputAttachmentIndicesKHR;
        /// <summary>
        /// Waits until the presentation tagged with the given present id has completed, or until
        /// the nanosecond timeout passes. The id is the value attached to an earlier
        /// vkQueuePresentKHR.
        /// </summary>
        public VkWaitForPresentKHR vkWaitForPresentKHR;
        public VkGetBufferDeviceAddressKHR vkGetBufferDeviceAddressKHR;
        public VkGetBufferOpaqueCaptureAddressKHR vkGetBufferOpaqueCaptureAddressKHR;
        public VkGetDeviceMemoryOpaqueCaptureAddressKHR vkGetDeviceMemoryOpaqueCaptureAddressKHR;
        /// <summary>
        /// A deferred operation lets a long host-side job, such as vkBuildAccelerationStructuresKHR
        /// or ray tracing pipeline creation, be run by any threads that call
        /// vkDeferredOperationJoinKHR. vkGetDeferredOperationMaxConcurrencyKHR says how many
        /// threads can usefully join.
        /// </summary>
        public VkCreateDeferredOperationKHR vkCreateDeferredOperationKHR;
        public VkDestroyDeferredOperationKHR vkDestroyDeferredOperationKHR;
        public VkGetDeferredOperationMaxConcurrencyKHR vkGetDeferredOperationMaxConcurrencyKHR;
        public VkGetDeferredOperationResultKHR vkGetDeferredOperationResultKHR;
        /// <summary>
        /// Returns VK_SUCCESS when the whole operation is complete, and VK_THREAD_DONE_KHR when
        /// this thread has no more work while other threads are still running. VK_THREAD_IDLE_KHR
        /// means more work may appear later, so the thread can join again.
        /// </summary>
        public VkDeferredOperationJoinKHR vkDeferredOperationJoinKHR;
        public VkGetPipelineExecutablePropertiesKHR vkGetPipelineExecutablePropertiesKHR;
        public VkGetPipelineExecutableStatisticsKHR vkGetPipelineExecutableStatisticsKHR;
        public VkGetPipelineExecutableInternalRepresentationsKHR vkGetPipelineExecutableInternalRepresentationsKHR;
        public VkMapMemory2KHR vkMapMemory2KHR;
        public VkUnmapMemory2KHR vkUnmapMemory2KHR;
        public VkGetEncodedVideoSessionParametersKHR vkGetEncodedVideoSessionParametersKHR;
        public VkCmdEncodeVideoKHR vkCmdEncodeVideoKHR;
        public VkCmdSetEvent2KHR vkCmdSetEvent2KHR;
        public VkCmdResetEvent2KHR vkCmdResetEvent2KHR;
        public VkCmdWaitEvents2KHR vkCmdWaitEvents2KHR;
        public VkCmdPipelineBarrier2KHR vkCmdPipelineBarrier2KHR;
        public VkCmdWriteTimestamp2KHR vkCmdWriteTimestamp2KHR;
        public VkQueueSubmit2KHR vkQueueSubmit2KHR;
        public VkCmdCopyBuffer2KHR vkCmdCopyBuffer2KHR;
        public VkCmdCopyImage2KHR vkCmdCopyImage2KHR;
        public VkCmdCopyBufferToImage2KHR vkCmdCopyBufferToImage2KHR;
        public VkCmdCopyImageToBuffer2KHR vkCmdCopyImageToBuffer2KHR;
        public VkCmdBlitImage2KHR vkCmdBlitImage2KHR;
        public VkCmdResolveImage2KHR vkCmdResolveImage2KHR;
        public VkCmdTraceRaysIndirect2KHR vkCmdTraceRaysIndirect2KHR;
        public VkGetDeviceBufferMemoryRequirementsKHR vkGetDeviceBufferMemoryRequirementsKHR;
        public VkGetDeviceImageMemoryRequirementsKHR vkGetDeviceImageMemoryRequirementsKHR;
        public VkGetDeviceImageSparseMemoryRequirementsKHR vkGetDeviceImageSparseMemoryRequirementsKHR;
        public VkCmdBindIndexBuffer2KHR vkCmdBindIndexBuffer2KHR;
        public VkGetRenderingAreaGranularityKHR vkGetRenderingAreaGranularityKHR;
        public VkGetDeviceImageSubresourceLayoutKHR vkGetDeviceImageSubresourceLayoutKHR;
        public VkGetImageSubresourceLayout2KHR vkGetImageSubresourceLayout2KHR;
        public VkWaitForPresent2KHR vkWaitForPresent2KHR;
        public VkCreatePipelineBinariesKHR vkCreatePipelineBinariesKHR;
        public VkDestroyPipelineBinaryKHR vkDestroyPipelineBinaryKHR;
        public VkGetPipelineKeyKHR vkGetPipelineKeyKHR;
        public VkGetPipelineBinaryDataKHR vkGetPipelineBinaryDataKHR;
        public VkReleaseCapturedPipelineDataKHR vkReleaseCapturedPipelineDataKHR;
        public VkReleaseSwapchainImagesKHR vkReleaseSwapchainImagesKHR;
        public VkCmdSetLineStippleKHR vkCmdSetLineStippleKHR;
        public VkGetCalibratedTimestampsKHR vkGetCalibratedTimestampsKHR;
        public VkCmdBindDescriptorSets2KHR vkCmdBindDescriptorSets2KHR;
        public VkCmdPushConstants2KHR vkCmdPushConstants2KHR;
        public VkCmdPushDescriptorSet2KHR vkCmdPushDescriptorSet2KHR;
        public VkCmdPushDescriptorSetWithTemplate2KHR vkCmdPushDescriptorSetWithTemplate2KHR;
        public VkCmdSetDescriptorBufferOffsets2EXT vkCmdSetDescriptorBufferOffsets2EXT;
        public VkCmdBindDescriptorBufferEmbeddedSamplers2EXT vkCmdBindDescriptorBufferEmbeddedSamplers2EXT;
        public VkCmdCopyMemoryIndirectKHR vkCmdCopyMemoryIndirectKHR;
        public VkCmdCopyMemoryToImageIndirectKHR vkCmdCopyMemoryToImageIndirectKHR;
        public VkCmdEndRendering2KHR vkCmdEndRendering2KHR;
        /// <summary>
        /// The debug marker commands here, and the debug utils commands further down, only annotate
        /// objects and command buffers for tools. They do not change what the device renders.
        /// </summary>
        public VkDebugMarkerSetObjectTagEXT vkDebugMarkerSetObjectTagEXT;
        public VkDebugMarkerSetObjectNameEXT vkDebugMarkerSetObjectNameEXT;
        public VkCmdDebugMarkerBeginEXT vkCmdDebugMarkerBeginEXT;
        public VkCmdDebugMarkerEndEXT vkCmdDebugMarkerEndEXT;
        public VkCmdDebugMarkerInsertEXT vkCmdDebugMarkerInsertEXT;
        /// <summary>
        /// Captures vertex outputs into the bound buffers between vkCmdBeginTransformFeedbackEXT
        /// and vkCmdEndTransformFeedbackEXT, and those calls must be made inside a render pass
        /// instance.
        /// </summary>
        public VkCmdBindTransformFeedbackBuffersEXT vkCmdBindTransformFeedbackBuffersEXT;
        public VkCmdBeginTransformFeedbackEXT vkCmdBeginTransformFeedbackEXT;
        public VkCmdEndTransformFeedbackEXT vkCmdEndTransformFeedbackEXT;
        public VkCmdBeginQueryIndexedEXT vkCmdBeginQueryIndexedEXT;
        public VkCmdEndQueryIndexedEXT vkCmdEndQueryIndexedEXT;
        /// <summary>
        /// Derives the vertex count from a byte counter as (counter - counterOffset) /
        /// vertexStride. A counter of 480 with a stride of 12 and an offset of 0 draws 40 vertices.
        /// </summary>
        public VkCmdDrawIndirectByteCountEXT vkCmdDrawIndirectByteCountEXT;
        public VkCreateCuModuleNVX vkCreateCuModuleNVX;
        public VkCreateCuFunctionNVX vkCreateCuFunctionNVX;
        public VkDestroyCuModuleNVX vkDestroyCuModuleNVX;
        public VkDestroyCuFunctionNVX vkDestroyCuFunctionNVX;
        public VkCmdCuLaunchKernelNVX vkCmdCuLaunchKernelNVX;
        public VkGetImageViewHandleNVX vkGetImageViewHandleNVX;
        public VkGetImageViewHandle64NVX vkGetImageViewHandle64NVX;
        public VkGetImageViewAddressNVX vkGetImageViewAddressNVX;
        /// <summary>
        /// This is vkCmdDrawIndirectCount under the name of the AMD extension it came from, with
        /// the same count rule.
        /// </summary>
        public VkCmdDrawIndirectCountAMD vkCmdDrawIndirectCountAMD;
        public VkCmdDrawIndexedIndirectCountAMD vkCmdDrawIndexedIndirectCountAMD;
        public VkGetShaderInfoAMD vkGetShaderInfoAMD;
        /// <summary>
        /// Commands recorded before vkCmdEndConditionalRenderingEXT are discarded when the 32-bit
        /// value at the given buffer offset is zero. The inverted flag reverses this test.
        /// </summary>
        public VkCmdBeginConditionalRenderingEXT vkCmdBeginConditionalRenderingEXT;
        public VkCmdEndConditionalRenderingEXT vkCmdEndConditionalRenderingEXT;
        public VkCmdSetViewportWScalingNV vkCmdSetViewportWScalingNV;
        public VkDisplayPowerControlEXT vkDisplayPowerControlEXT;
        public VkRegisterDeviceEventEXT vkRegisterDeviceEventEXT;
        public VkRegisterDisplayEventEXT vkRegisterDisplayEventEXT;
        public VkGetSwapchainCounterEXT vkGetSwapchainCounterEXT;
        public VkGetRefreshCycleDurationGOOGLE vkGetRefreshCycleDurationGOOGLE;
        public VkGetPastPresentationTimingGOOGLE vkGetPastPresentationTimingGOOGLE;
        public VkCmdSetDiscardRectangleEXT vkCmdSetDiscardRectangleEXT;
        public VkCmdSetDiscardRectangleEnableEXT vkCmdSetDiscardRectangleEnableEXT;
        public VkCmdSetDiscardRectangleModeEXT vkCmdSetDiscardRectangleModeEXT;
        public VkSetHdrMetadataEXT vkSetHdrMetadataEXT;
        public VkSetDebugUtilsObjectNameEXT vkSetDebugUtilsObjectNameEXT;
        public VkSetDebugUtilsObjectTagEXT vkSetDebugUtilsObjectTagEXT;
        public VkQueueBeginDebugUtilsLabelEXT vkQueueBeginDebugUtilsLabelEXT;
        public VkQueueEndDebugUtilsLabelEXT vkQueueEndDebugUtilsLabelEXT;
        public VkQueueInsertDebugUtilsLabelEXT vkQueueInsertDebugUtilsLabelEXT;
        /// <summary>
        /// Labels nest, and each begin must be matched by an end. Tools show the commands recorded
        /// in between under the label's name.
        /// </summary>
        public VkCmdBeginDebugUtilsLabelEXT vkCmdBeginDebugUtilsLabelEXT;
        public VkCmdEndDebugUtilsLabelEXT vkCmdEndDebugUtilsLabelEXT;
        public VkCmdInsertDebugUtilsLabelEXT vkCmdInsertDebugUtilsLabelEXT;
        public VkCmdSetSampleLocationsEXT vkCmdSetSampleLocationsEXT;
        public VkGetImageDrmFormatModifierPropertiesEXT vkGetImageDrmFormatModifierPropertiesEXT;
        public VkCreateValidationCacheEXT vkCreateValidationCacheEXT;
        public VkDestroyValidationCacheEXT vkDestroyValidationCacheEXT;
        public VkMergeValidationCachesEXT vkMergeValidationCachesEXT;
        public VkGetValidationCacheDataEXT vkGetValidationCacheDataEXT;
        public VkCmdBindShadingRateImageNV vkCmdBindShadingRateImageNV;
        public VkCmdSetViewportShadingRatePaletteNV vkCmdSetViewportShadingRatePaletteNV;
        public VkCmdSetCoarseSampleOrderNV vkCmdSetCoarseSampleOrderNV;
        /// <summary>
        /// These NV-suffixed ray tracing commands belong to the older vendor extension. The KHR ray
        /// tracing commands near the end of the table form a separate interface with different
        /// structures.
        /// </summary>
        public VkCreateAccelerationStructureNV vkCreateAccelerationStructureNV;
        public VkDestroyAccelerationStructureNV vkDestroyAccelerationStructureNV;
        public VkGetAccelerationStructureMemoryRequirementsNV vkGetAccelerationStructureMemoryRequirementsNV;
        public VkBindAccelerationStructureMemoryNV vkBindAccelerationStructureMemoryNV;
        public VkCmdBuildAccelerationStructureNV vkCmdBuildAccelerationStructureNV;
        public VkCmdCopyAccelerationStructureNV vkCmdCopyAccelerationStructureNV;
        public VkCmdTraceRaysNV vkCmdTraceRaysNV;
        public VkCreateRayTracingPipelinesNV vkCreateRayTracingPipelinesNV;
        public VkGetRayTracingShaderGroupHandlesKHR vkGetRayTracingShaderGroupHandlesKHR;
        public VkGetRayTracingShaderGroupHandlesNV vkGetRayTracingShaderGroupHandlesNV;
        public VkGetAccelerationStructureHandleNV vkGetAccelerationStructureHandleNV;
        public VkCmdWriteAccelerationStructuresPropertiesNV vkCmdWriteAccelerationStructuresPropertiesNV;
        public VkCompileDeferredNV vkCompileDeferredNV;
        public VkGetMemoryHostPointerPropertiesEXT vkGetMemoryHostPointerPropertiesEXT;
        /// <summary>
        /// Writes a 32-bit marker into a buffer when the given pipeline stage completes. Reading
        /// the marker after a device loss shows the last point the device reached.
        /// </summary>
        public VkCmdWriteBufferMarkerAMD vkCmdWriteBufferMarkerAMD;
        public VkCmdWriteBufferMarker2AMD vkCmdWriteBufferMarker2AMD;
        /// <summary>
        /// This is vkGetCalibratedTimestampsKHR under its EXT name. It samples several time domains
        /// at once and also reports the maximum deviation between the samples.
        /// </summary>
        public VkGetCalibratedTimestampsEXT vkGetCalibratedTimestampsEXT;
        public VkCmdDrawMeshTasksNV vkCmdDrawMeshTasksNV;
        public VkCmdDrawMeshTasksIndirectNV vkCmdDrawMeshTasksIndirectNV;
        public VkCmdDrawMeshTasksIndirectCountNV vkCmdDrawMeshTasksIndirectCountNV;
        public VkCmdSetExclusiveScissorEnableNV vkCmdSetExclusiveScissorEnableNV;
        public VkCmdSetExclusiveScissorNV vkCmdSetExclusiveScissorNV;
        public VkCmdSetCheckpointNV vkCmdSetCheckpointNV;
        public VkGetQueueCheckpointDataNV vkGetQueueCheckpointDataNV;
        public VkGetQueueCheckpointData2NV vkGetQueueCheckpointData2NV;
        public VkSetSwapchainPresentTimingQueueSizeEXT vkSetSwapchainPresentTimingQueueSizeEXT;
        public VkGetSwapchainTimingPropertiesEXT vkGetSwapchainTimingPropertiesEXT;
        public VkGetSwapchainTimeDomainPropertiesEXT vkGetSwapchainTimeDomainPropertiesEXT;
        public VkGetPastPresentationTimingEXT vkGetPastPresentationTimingEXT;
        public VkInitializePerformanceApiINTEL vkInitializePerformanceApiINTEL;
        public VkUninitializePerformanceApiINTEL vkUninitializePerformanceApiINTEL;
        public VkCmdSetPerformanceMarkerINTEL vkCmdSetPerformanceMarkerINTEL;
        public VkCmdSetPerformanceStreamMarkerINTEL vkCmdSetPerformanceStreamMarkerINTEL;
        public VkCmdSetPerformanceOverrideINTEL vkCmdSetPerformanceOverrideINTEL;
        public VkAcquirePerformanceConfigurationINTEL vkAcquirePerformanceConfigurationINTEL;
        public VkReleasePerformanceConfigurationINTEL vkReleasePerformanceConfigurationINTEL;
        public VkQueueSetPerformanceConfigurationINTEL vkQueueSetPerformanceConfigurationINTEL;
        public VkGetPerformanceParameterINTEL vkGetPerformanceParameterINTEL;
        public VkSetLocalDimmingAMD vkSetLocalDimmingAMD;
        public VkGetBufferDeviceAddressEXT vkGetBufferDeviceAddressEXT;
        public VkCmdSetLineStippleEXT vkCmdSetLineStippleEXT;
        public VkResetQueryPoolEXT vkResetQueryPoolEXT;
        /// <summary>
        /// The EXT dynamic state commands from here through vkCmdSetStencilOpEXT are the extension
        /// names of the Vulkan 1.3 commands near the top of the table, and they take the same
        /// arguments.
        /// </summary>
        public VkCmdSetCullModeEXT vkCmdSetCullModeEXT;
        public VkCmdSetFrontFaceEXT vkCmdSetFrontFaceEXT;
        public VkCmdSetPrimitiveTopologyEXT vkCmdSetPrimitiveTopologyEXT;
        public VkCmdSetViewportWithCountEXT vkCmdSetViewportWithCountEXT;
        public VkCmdSetScissorWithCountEXT vkCmdSetScissorWithCountEXT;
        public VkCmdBindVertexBuffers2EXT vkCmdBindVertexBuffers2EXT;
        public VkCmdSetDepthTestEnableEXT vkCmdSetDepthTestEnableEXT;
        public VkCmdSetDepthWriteEnableEXT vkCmdSetDepthWriteEnableEXT;
        public VkCmdSetDepthCompareOpEXT vkCmdSetDepthCompareOpEXT;
        public VkCmdSetDepthBoundsTestEnableEXT vkCmdSetDepthBoundsTestEnableEXT;
        public VkCmdSetStencilTestEnableEXT vkCmdSetStencilTestEnableEXT;
        public VkCmdSetStencilOpEXT vkCmdSetStencilOpEXT;
        /// <summary>
        /// These are the Vulkan 1.4 host image copy commands under their EXT names, with the same
        /// rules on image usage and layout.
        /// </summary>
        public VkCopyMemoryToImageEXT vkCopyMemoryToImageEXT;
        public VkCopyImageToMemoryEXT vkCopyImageToMemoryEXT;
        public VkCopyImageToImageEXT vkCopyImageToImageEXT;
        public VkTransitionImageLayoutEXT vkTransitionImageLayoutEXT;
        public VkGetImageSubresourceLayout2EXT vkGetImageSubresourceLayout2EXT;
        public VkReleaseSwapchainImagesEXT vkReleaseSwapchainImagesEXT;
        public VkGetGeneratedCommandsMemoryRequirementsNV vkGetGeneratedCommandsMemoryRequirementsNV;
        public VkCmdPreprocessGeneratedCommandsNV vkCmdPreprocessGeneratedCommandsNV;
        public VkCmdExecuteGeneratedCommandsNV vkCmdExecuteGeneratedCommandsNV;
        public VkCmdBindPipelineShaderGroupNV vkCmdBindPipelineShaderGroupNV;
        public VkCreateIndirectCommandsLayoutNV vkCreateIndirectCommandsLayoutNV;
        public VkDestroyIndirectCommandsLayoutNV vkDestroyIndirectCommandsLayoutNV;
        public VkCmdSetDepthBias2EXT vkCmdSetDepthBias2EXT;
        public VkCreatePrivateDataSlotEXT vkCreatePrivateDataSlotEXT;
        public VkDestroyPrivateDataSlotEXT vkDestroyPrivateDataSlotEXT;
        public VkSetPrivateDataEXT vkSetPrivateDataEXT;
        public VkGetPrivateDataEXT vkGetPrivateDataEXT;
        public VkCmdDispatchTileQCOM vkCmdDispatchTileQCOM;
        public VkCmdBeginPerTileExecutionQCOM vkCmdBeginPerTileExecutionQCOM;
        public VkCmdEndPerTileExecutionQCOM vkCmdEndPerTileExecutionQCOM;
        /// <summary>
        /// With descriptor buffers, a set is plain memory inside a buffer. This query gives the set
        /// layout's size in bytes, and vkGetDescriptorEXT writes each descriptor into that memory
        /// on the host.
        /// </summary>
        public VkGetDescriptorSetLayoutSizeEXT vkGetDescriptorSetLayoutSizeEXT;
        /// <summary>
        /// A binding's descriptors start at the offset returned here. If a binding sits at offset
        /// 64 and each descriptor is 32 bytes, array element 2 of that binding begins at byte 128.
        /// </summary>
        public VkGetDescriptorSetLayoutBindingOffsetEXT vkGetDescriptorSetLayoutBindingOffsetEXT;
        public VkGetDescriptorEXT vkGetDescriptorEXT;
        public VkCmdBindDescriptorBuffersEXT vkCmdBindDescriptorBuffersEXT;
        public VkCmdSetDescriptorBufferOffsetsEXT vkCmdSetDescriptorBufferOffsetsEXT;
        public VkCmdBindDescriptorBufferEmbeddedSamplersEXT vkCmdBindDescriptorBufferEmbeddedSamplersEXT;
        public VkGetBufferOpaqueCaptureDescriptorDataEXT vkGetBufferOpaqueCaptureDescriptorDataEXT;
        public VkGetImageOpaqueCaptureDescriptorDataEXT vkGetImageOpaqueCaptureDescriptorDataEXT;
        public VkGetImageViewOpaqueCaptureDescriptorDataEXT vkGetImageViewOpaqueCaptureDescriptorDataEXT;
        public VkGetSamplerOpaqueCaptureDescriptorDataEXT vkGetSamplerOpaqueCaptureDescriptorDataEXT;
        public VkGetAccelerationStructureOpaqueCaptureDescriptorDataEXT vkGetAccelerationStructureOpaqueCaptureDescriptorDataEXT;
        public VkCmdSetFragmentShadingRateEnumNV vkCmdSetFragmentShadingRateEnumNV;
        /// <summary>
        /// Meant to be called after VK_ERROR_DEVICE_LOST. It follows the two-call pattern: the
        /// first call fills in the counts, and the second fills arrays of that size.
        /// </summary>
        public VkGetDeviceFaultInfoEXT vkGetDeviceFaultInfoEXT;
        public VkCmdSetVertexInputEXT vkCmdSetVertexInputEXT;
        public VkGetDeviceSubpassShadingMaxWorkgroupSizeHUAWEI vkGetDeviceSubpassShadingMaxWorkgroupSizeHUAWEI;
        public VkCmdSubpassShadingHUAWEI vkCmdSubpassShadingHUAWEI;
        public VkCmdBindInvocationMaskHUAWEI vkCmdBindInvocationMaskHUAWEI;
        public VkGetMemoryRemoteAddressNV vkGetMemoryRemoteAddressNV;
        public VkGetPipelinePropertiesEXT vkGetPipelinePropertiesEXT;
        public VkCmdSetPatchControlPointsEXT vkCmdSetPatchControlPointsEXT;
        public VkCmdSetRasterizerDiscardEnableEXT vkCmdSetRasterizerDiscardEnableEXT;
        public VkCmdSetDepthBiasEnableEXT vkCmdSetDepthBiasEnableEXT;
        public VkCmdSetLogicOpEXT vkCmdSetLogicOpEXT;
        public VkCmdSetPrimitiveRestartEnableEXT vkCmdSetPrimitiveRestartEnableEXT;
        public VkCmdSetColorWriteEnableEXT vkCmdSetColorWriteEnableEXT;
        /// <summary>
        /// Issues several draws from a host array in one call, where stride is the byte distance
        /// between entries. A custom struct that puts two extra 4-byte fields after each 8-byte
        /// draw range would use a stride of 16.
        /// </summary>
        public VkCmdDrawMultiEXT vkCmdDrawMultiEXT;
        public VkCmdDrawMultiIndexedEXT vkCmdDrawMultiIndexedEXT;
        /// <summary>
        /// Micromaps follow the acceleration structure pattern, with a device build through
        /// vkCmdBuildMicromapsEXT and a host build through vkBuildMicromapsEXT, which can run under
        /// a deferred operation.
        /// </summary>
        public VkCreateMicromapEXT vkCreateMicromapEXT;
        public VkDestroyMicromapEXT vkDestroyMicromapEXT;
        public VkCmdBuildMicromapsEXT vkCmdBuildMicromapsEXT;
        public VkBuildMicromapsEXT vkBuildMicromapsEXT;
        public VkCopyMicromapEXT vkCopyMicromapEXT;
        public VkCopyMicromapToMemoryEXT vkCopyMicromapToMemoryEXT;
        public VkCopyMemoryToMicromapEXT vkCopyMemoryToMicromapEXT;
        public VkWriteMicromapsPropertiesEXT vkWriteMicromapsPropertiesEXT;
        public VkCmdCopyMicromapEXT vkCmdCopyMicromapEXT;
        public VkCmdCopyMicromapToMemoryEXT vkCmdCopyMicromapToMemoryEXT;
        public VkCmdCopyMemoryToMicromapEXT vkCmdCopyMemoryToMicromapEXT;
        public VkCmdWriteMicromapsPropertiesEXT vkCmdWriteMicromapsPropertiesEXT;
        public VkGetDeviceMicromapCompatibilityEXT vkGetDeviceMicromapCompatibilityEXT;
        public VkGetMicromapBuildSizesEXT vkGetMicromapBuildSizesEXT;
        public VkCmdDrawClusterHUAWEI vkCmdDrawClusterHUAWEI;
        public VkCmdDrawClusterIndirectHUAWEI vkCmdDrawClusterIndirectHUAWEI;
        /// <summary>
        /// The priority ranges from 0.0 to 1.0, and memory with a higher priority is less likely to
        /// be moved out of device-local memory.
        /// </summary>
        public VkSetDeviceMemoryPriorityEXT vkSetDeviceMemoryPriorityEXT;
        public VkGetDescriptorSetLayoutHostMappingInfoVALVE vkGetDescriptorSetLayoutHostMappingInfoVALVE;
        public VkGetDescriptorSetHostMappingVALVE vkGetDescriptorSetHostMappingVALVE;
        public VkCmdCopyMemoryIndirectNV vkCmdCopyMemoryIndirectNV;
        public VkCmdCopyMemoryToImageIndirectNV vkCmdCopyMemoryToImageIndirectNV;
        public VkCmdDecompressMemoryNV vkCmdDecompressMemoryNV;
        public VkCmdDecompressMemoryIndirectCountNV vkCmdDecompressMemoryIndirectCountNV;
        public VkGetPipelineIndirectMemoryRequirementsNV vkGetPipelineIndirectMemoryRequirementsNV;
        public VkCmdUpdatePipelineIndirectBufferNV vkCmdUpdatePipelineIndirectBufferNV;
        public VkGetPipelineIndirectDeviceAddressNV vkGetPipelineIndirectDeviceAddressNV;
        /// <summary>
        /// The extended dynamic state 3 commands from here through vkCmdSetCoverageReductionModeNV
        /// each move one more piece of pipeline state to record time, and each needs its matching
        /// feature enabled.
        /// </summary>
        public VkCmdSetDepthClampEnableEXT vkCmdSetDepthClampEnableEXT;
        public VkCmdSetPolygonModeEXT vkCmdSetPolygonModeEXT;
        public VkCmdSetRasterizationSamplesEXT vkCmdSetRasterizationSamplesEXT;
        /// <summary>
        /// The mask array holds one 32-bit word for each 32 samples, rounded up. With 8 samples,
        /// one word is read and only its low 8 bits matter.
        /// </summary>
        public VkCmdSetSampleMaskEXT vkCmdSetSampleMaskEXT;
        public VkCmdSetAlphaToCoverageEnableEXT vkCmdSetAlphaToCoverageEnableEXT;
        public VkCmdSetAlphaToOneEnableEXT vkCmdSetAlphaToOneEnableEXT;
        public VkCmdSetLogicOpEnableEXT vkCmdSetLogicOpEnableEXT;
        public VkCmdSetColorBlendEnableEXT vkCmdSetColorBlendEnableEXT;
        public VkCmdSetColorBlendEquationEXT vkCmdSetColorBlendEquationEXT;
        public VkCmdSetColorWriteMaskEXT vkCmdSetColorWriteMaskEXT;
        public VkCmdSetTessellationDomainOriginEXT vkCmdSetTessellationDomainOriginEXT;
        public VkCmdSetRasterizationStreamEXT vkCmdSetRasterizationStreamEXT;
        public VkCmdSetConservativeRasterizationModeEXT vkCmdSetConservativeRasterizationModeEXT;
        public VkCmdSetExtraPrimitiveOverestimationSizeEXT vkCmdSetExtraPrimitiveOverestimationSizeEXT;
        public VkCmdSetDepthClipEnableEXT vkCmdSetDepthClipEnableEXT;
        public VkCmdSetSampleLocationsEnableEXT vkCmdSetSampleLocationsEnableEXT;
        public VkCmdSetColorBlendAdvancedEXT vkCmdSetColorBlendAdvancedEXT;
        public VkCmdSetProvokingVertexModeEXT vkCmdSetProvokingVertexModeEXT;
        public VkCmdSetLineRasterizationModeEXT vkCmdSetLineRasterizationModeEXT;
        public VkCmdSetLineStippleEnableEXT vkCmdSetLineStippleEnableEXT;
        public VkCmdSetDepthClipNegativeOneToOneEXT vkCmdSetDepthClipNegativeOneToOneEXT;
        public VkCmdSetViewportWScalingEnableNV vkCmdSetViewportWScalingEnableNV;
        public VkCmdSetViewportSwizzleNV vkCmdSetViewportSwizzleNV;
        public VkCmdSetCoverageToColorEnableNV vkCmdSetCoverageToColorEnableNV;
        public VkCmdSetCoverageToColorLocationNV vkCmdSetCoverageToColorLocationNV;
        public VkCmdSetCoverageModulationModeNV vkCmdSetCoverageModulationModeNV;
        public VkCmdSetCoverageModulationTableEnableNV vkCmdSetCoverageModulationTableEnableNV;
        public VkCmdSetCoverageModulationTableNV vkCmdSetCoverageModulationTableNV;
        public VkCmdSetShadingRateImageEnableNV vkCmdSetShadingRateImageEnableNV;
        public VkCmdSetRepresentativeFragmentTestEnableNV vkCmdSetRepresentativeFragmentTestEnableNV;
        public VkCmdSetCoverageReductionModeNV vkCmdSetCoverageReductionModeNV;
        /// <summary>
        /// Tensors follow the buffer and image pattern: creating one gives no memory, and
        /// vkBindTensorMemoryARM must bind memory sized through vkGetTensorMemoryRequirementsARM
        /// before the tensor is used.
        /// </summary>
        public VkCreateTensorARM vkCreateTensorARM;
        public VkDestroyTensorARM vkDestroyTensorARM;
        public VkCreateTensorViewARM vkCreateTensorViewARM;
        public VkDestroyTensorViewARM vkDestroyTensorViewARM;
        public VkGetTensorMemoryRequirementsARM vkGetTensorMemoryRequirementsARM;
        public VkBindTensorMemoryARM vkBindTensorMemoryARM;
        public VkGetDeviceTensorMemoryRequirementsARM vkGetDeviceTensorMemoryRequirementsARM;
        public VkCmdCopyTensorARM vkCmdCopyTensorARM;
        public VkGetTensorOpaqueCaptureDescriptorDataARM vkGetTensorOpaqueCaptureDescriptorDataARM;
        public VkGetTensorViewOpaqueCaptureDescriptorDataARM vkGetTensorViewOpaqueCaptureDescriptorDataARM;
        public VkGetShaderModuleIdentifierEXT vkGetShaderModuleIdentifierEXT;
        public VkGetShaderModuleCreateInfoIdentifierEXT vkGetShaderModuleCreateInfoIdentifierEXT;
        public VkCreateOpticalFlowSessionNV vkCreateOpticalFlowSessionNV;
        public VkDestroyOpticalFlowSessionNV vkDestroyOpticalFlowSessionNV;
        public VkBindOpticalFlowSessionImageNV vkBindOpticalFlowSessionImageNV;
        public VkCmdOpticalFlowExecuteNV vkCmdOpticalFlowExecuteNV;
        public VkAntiLagUpdateAMD vkAntiLagUpdateAMD;
        /// <summary>
        /// Shader objects replace pipelines. Shaders are created on their own and bound per stage
        /// with vkCmdBindShadersEXT, and the rasterization state then comes from the dynamic state
        /// commands.
        /// </summary>
        public VkCreateShadersEXT vkCreateShadersEXT;
        public VkDestroyShaderEXT vkDestroyShaderEXT;
        public VkGetShaderBinaryDataEXT vkGetShaderBinaryDataEXT;
        public VkCmdBindShadersEXT vkCmdBindShadersEXT;
        public VkCmdSetDepthClampRangeEXT vkCmdSetDepthClampRangeEXT;
        public VkGetFramebufferTilePropertiesQCOM vkGetFramebufferTilePropertiesQCOM;
        public VkGetDynamicRenderingTilePropertiesQCOM vkGetDynamicRenderingTilePropertiesQCOM;
        public VkConvertCooperativeVectorMatrixNV vkConvertCooperativeVectorMatrixNV;
        public VkCmdConvertCooperativeVectorMatrixNV vkCmdConvertCooperativeVectorMatrixNV;
        public VkSetLatencySleepModeNV vkSetLatencySleepModeNV;
        public VkLatencySleepNV vkLatencySleepNV;
        public VkSetLatencyMarkerNV vkSetLatencyMarkerNV;
        public VkGetLatencyTimingsNV vkGetLatencyTimingsNV;
        public VkQueueNotifyOutOfBandNV vkQueueNotifyOutOfBandNV;
        public VkCreateDataGraphPipelinesARM vkCreateDataGraphPipelinesARM;
        public VkCreateDataGraphPipelineSessionARM vkCreateDataGraphPipelineSessionARM;
        public VkGetDataGraphPipelineSessionBindPointRequirementsARM vkGetDataGraphPipelineSessionBindPointRequirementsARM;
        public VkGetDataGraphPipelineSessionMemoryRequirementsARM vkGetDataGraphPipelineSessionMemoryRequirementsARM;
        public VkBindDataGraphPipelineSessionMemoryARM vkBindDataGraphPipelineSessionMemoryARM;
        public VkDestroyDataGraphPipelineSessionARM vkDestroyDataGraphPipelineSessionARM;
        public VkCmdDispatchDataGraphARM vkCmdDispatchDataGraphARM;
        public VkGetDataGraphPipelineAvailablePropertiesARM vkGetDataGraphPipelineAvailablePropertiesARM;
        public VkGetDataGraphPipelinePropertiesARM vkGetDataGraphPipelinePropertiesARM;
        public VkCmdSetAttachmentFeedbackLoopEnableEXT vkCmdSetAttachmentFeedbackLoopEnableEXT;
        public VkCmdBindTileMemoryQCOM vkCmdBindTileMemoryQCOM;
        public VkCmdDecompressMemoryEXT vkCmdDecompressMemoryEXT;
        public VkCmdDecompressMemoryIndirectCountEXT vkCmdDecompressMemoryIndirectCountEXT;
        public VkCreateExternalComputeQueueNV vkCreateExternalComputeQueueNV;
        public VkDestroyExternalComputeQueueNV vkDestroyExternalComputeQueueNV;
        public VkGetExternalComputeQueueDataNV vkGetExternalComputeQueueDataNV;
        public VkGetClusterAccelerationStructureBuildSizesNV vkGetClusterAccelerationStructureBuildSizesNV;
        public VkCmdBuildClusterAccelerationStructureIndirectNV vkCmdBuildClusterAccelerationStructureIndirectNV;
        public VkGetPartitionedAccelerationStructuresBuildSizesNV vkGetPartitionedAccelerationStructuresBuildSizesNV;
        public VkCmdBuildPartitionedAccelerationStructuresNV vkCmdBuildPartitionedAccelerationStructuresNV;
        /// <summary>
        /// For EXT device-generated commands, the preprocess buffer is sized through this query
        /// before vkCmdPreprocessGeneratedCommandsEXT or vkCmdExecuteGeneratedCommandsEXT uses it.
        /// </summary>
        public VkGetGeneratedCommandsMemoryRequirementsEXT vkGetGeneratedCommandsMemoryRequirementsEXT;
        public VkCmdPreprocessGeneratedCommandsEXT vkCmdPreprocessGeneratedCommandsEXT;
        public VkCmdExecuteGeneratedCommandsEXT vkCmdExecuteGeneratedCommandsEXT;
        public VkCreateIndirectCommandsLayoutEXT vkCreateIndirectCommandsLayoutEXT;
        public VkDestroyIndirectCommandsLayoutEXT vkDestroyIndirectCommandsLayoutEXT;
        public VkCreateIndirectExecutionSetEXT vkCreateIndirectExecutionSetEXT;
        public VkDestroyIndirectExecutionSetEXT vkDestroyIndirectExecutionSetEXT;
        public VkUpdateIndirectExecutionSetPipelineEXT vkUpdateIndirectExecutionSetPipelineEXT;
        public VkUpdateIndirectExecutionSetShaderEXT vkUpdateIndirectExecutionSetShaderEXT;
        public VkCmdEndRendering2EXT vkCmdEndRendering2EXT;
        public VkCmdBeginCustomResolveEXT vkCmdBeginCustomResolveEXT;
        /// <summary>
        /// A KHR acceleration structure occupies a range of an existing buffer instead of owning
        /// memory, so that buffer must outlive it. The size needed comes from
        /// vkGetAccelerationStructureBuildSizesKHR.
        /// </summary>
        public VkCreateAccelerationStructureKHR vkCreateAccelerationStructureKHR;
        public VkDestroyAccelerationStructureKHR vkDestroyAccelerationStructureKHR;
        /// <summary>
        /// A build needs scratch memory of buildScratchSize bytes, or updateScratchSize bytes for
        /// an update. The scratch address must be aligned to
        /// minAccelerationStructureScratchOffsetAlignment.
        /// </summary>
        public VkCmdBuildAccelerationStructuresKHR vkCmdBuildAccelerationStructuresKHR;
        public VkCmdBuildAccelerationStructuresIndirectKHR vkCmdBuildAccelerationStructuresIndirectKHR;
        /// <summary>
        /// This is the host-side build, which needs the accelerationStructureHostCommands feature
        /// and can run under a deferred operation.
        /// </summary>
        public VkBuildAccelerationStructuresKHR vkBuildAccelerationStructuresKHR;
        public VkCopyAccelerationStructureKHR vkCopyAccelerationStructureKHR;
        public VkCopyAccelerationStructureToMemoryKHR vkCopyAccelerationStructureToMemoryKHR;
        public VkCopyMemoryToAccelerationStructureKHR vkCopyMemoryToAccelerationStructureKHR;
        public VkWriteAccelerationStructuresPropertiesKHR vkWriteAccelerationStructuresPropertiesKHR;
        public VkCmdCopyAccelerationStructureKHR vkCmdCopyAccelerationStructureKHR;
        public VkCmdCopyAccelerationStructureToMemoryKHR vkCmdCopyAccelerationStructureToMemoryKHR;
        public VkCmdCopyMemoryToAccelerationStructureKHR vkCmdCopyMemoryToAccelerationStructureKHR;
        public VkGetAccelerationStructureDeviceAddressKHR vkGetAccelerationStructureDeviceAddressKHR;
        public VkCmdWriteAccelerationStructuresPropertiesKHR vkCmdWriteAccelerationStructuresPropertiesKHR;
        public VkGetDeviceAccelerationStructureCompatibilityKHR vkGetDeviceAccelerationStructureCompatibilityKHR;
        /// <summary>
        /// Reports three sizes for a build: the acceleration structure itself, the scratch memory
        /// for a full build, and the scratch memory for an update.
        /// </summary>
        public VkGetAccelerationStructureBuildSizesKHR vkGetAccelerationStructureBuildSizesKHR;
        /// <summary>
        /// Each shader binding table stride must be a multiple of shaderGroupHandleAlignment. With
        /// 32-byte handles, an alignment of 32 and 8 bytes of record data, a 40-byte record needs a
        /// stride of 64.
        /// </summary>
        public VkCmdTraceRaysKHR vkCmdTraceRaysKHR;
        public VkCreateRayTracingPipelinesKHR vkCreateRayTracingPipelinesKHR;
        public VkGetRayTracingCaptureReplayShaderGroupHandlesKHR vkGetRayTracingCaptureReplayShaderGroupHandlesKHR;
        public VkCmdTraceRaysIndirectKHR vkCmdTraceRaysIndirectKHR;
        /// <summary>
        /// The stack sizes reported here per shader group are combined into a pipeline stack size.
        /// When that size is dynamic, vkCmdSetRayTracingPipelineStackSizeKHR sets it.
        /// </summary>
        public VkGetRayTracingShaderGroupStackSizeKHR vkGetRayTracingShaderGroupStackSizeKHR;
        public VkCmdSetRayTracingPipelineStackSizeKHR vkCmdSetRayTracingPipelineStackSizeKHR;
        /// <summary>
        /// The three counts are mesh workgroups, and each must stay within the matching
        /// maxMeshWorkGroupCount limit.
        /// </summary>
        public VkCmdDrawMeshTasksEXT vkCmdDrawMeshTasksEXT;
        public VkCmdDrawMeshTasksIndirectEXT vkCmdDrawMeshTasksIndirectEXT;
        public VkCmdDrawMeshTasksIndirectCountEXT vkCmdDrawMeshTasksIndirectCountEXT;
        /// <summary>
        /// The last four slots use the vx prefix instead of vk, so they are not Vulkan commands.
        /// What they do is defined by their own types, not by the Vulkan API.
        /// </summary>
        public VxDestroyImages vxDestroyImages;
        public VxDestroyImageViews vxDestroyImageViews;
        public VxDestroyBuffers vxDestroyBuffers;
        public VxDestroyBufferViews vxDestroyBufferViews;
    }
}
