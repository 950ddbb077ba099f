/*
 * Adds Vulkan command-recording methods to CommandBuffer as extension methods. Each one takes its
 * entry from the function table of the buffer's Device, casts it to an unmanaged function pointer
 * with the native signature and calls it with the raw handle. Structures passed by in are pinned
 * for the call. Spans are pinned with their lengths passed as counts, and an empty span gives a
 * null pointer and a count of 0. Only Begin, End and Reset get a result, which they hand to Check
 * together with the command's name.
 */
namespace Ellatix.VulkanApi;

/// <summary>
/// The command buffer commands, named without their vkCmd prefix, called through the table of the
/// device the command buffer came from.
/// </summary>
public static unsafe partial class VkDeviceExtensions
{
    /// <summary>
    /// beginInfo is passed by reference and pinned only while the native call runs.
    /// </summary>
    public static void Begin(this CommandBuffer commandBuffer, in VkCommandBufferBeginInfo beginInfo)
    {
        fixed (VkCommandBufferBeginInfo* pBeginInfo = &beginInfo)
        {
            Check(((delegate* unmanaged<VkCommandBuffer, VkCommandBufferBeginInfo*, VkResult>)commandBuffer.Device.Functions.vkBeginCommandBuffer.Invoke)(commandBuffer.Handle, pBeginInfo), "vkBeginCommandBuffer");
        }
    }

    /// <summary>
    /// End also hands its result to Check.
    /// </summary>
    public static void End(this CommandBuffer commandBuffer) =>
        Check(((delegate* unmanaged<VkCommandBuffer, VkResult>)commandBuffer.Device.Functions.vkEndCommandBuffer.Invoke)(commandBuffer.Handle), "vkEndCommandBuffer");

    /// <summary>
    /// flags pass through unchanged, and the result goes to Check as Begin's does.
    /// </summary>
    public static void Reset(this CommandBuffer commandBuffer, VkCommandBufferResetFlags flags) =>
        Check(((delegate* unmanaged<VkCommandBuffer, VkCommandBufferResetFlags, VkResult>)commandBuffer.Device.Functions.vkResetCommandBuffer.Invoke)(commandBuffer.Handle, flags), "vkResetCommandBuffer");

    /// <summary>
    /// Pairs with EndDebugUtilsLabelEXT, which closes the most recently opened label on this
    /// buffer.
    /// </summary>
    public static void BeginDebugUtilsLabelEXT(this CommandBuffer commandBuffer, in VkDebugUtilsLabelEXT labelInfo)
    {
        fixed (VkDebugUtilsLabelEXT* pLabelInfo = &labelInfo)
        {
            ((delegate* unmanaged<VkCommandBuffer, VkDebugUtilsLabelEXT*, void>)commandBuffer.Device.Functions.vkCmdBeginDebugUtilsLabelEXT.Invoke)(commandBuffer.Handle, pLabelInfo);
        }
    }

    /// <summary>
    /// Takes no arguments beyond the handle, so labels must be closed in the reverse order they
    /// were opened.
    /// </summary>
    public static void EndDebugUtilsLabelEXT(this CommandBuffer commandBuffer) =>
        ((delegate* unmanaged<VkCommandBuffer, void>)commandBuffer.Device.Functions.vkCmdEndDebugUtilsLabelEXT.Invoke)(commandBuffer.Handle);

    /// <summary>
    /// Every region in the span is copied from srcBuffer to dstBuffer; regions is not params, so it
    /// must be passed as a span.
    /// </summary>
    public static void CopyBuffer(this CommandBuffer commandBuffer, VkBuffer srcBuffer, VkBuffer dstBuffer, ReadOnlySpan<VkBufferCopy> regions)
    {
        fixed (VkBufferCopy* pRegions = regions)
        {
            ((delegate* unmanaged<VkCommandBuffer, VkBuffer, VkBuffer, int, VkBufferCopy*, void>)commandBuffer.Device.Functions.vkCmdCopyBuffer.Invoke)(commandBuffer.Handle, srcBuffer, dstBuffer, regions.Length, pRegions);
        }
    }

    /// <summary>
    /// The binding count comes from buffers.Length alone, so offsets must hold at least as many
    /// entries. For 2 buffers from firstBinding 1, bindings 1 and 2 read offsets[0] and offsets[1].
    /// </summary>
    public static void BindVertexBuffers(this CommandBuffer commandBuffer, int firstBinding, ReadOnlySpan<VkBuffer> buffers, ReadOnlySpan<ByteSize64> offsets)
    {
        fixed (VkBuffer* pBuffers = buffers)
        fixed (ByteSize64* pOffsets = offsets)
        {
            ((delegate* unmanaged<VkCommandBuffer, int, int, VkBuffer*, ByteSize64*, void>)commandBuffer.Device.Functions.vkCmdBindVertexBuffers.Invoke)(commandBuffer.Handle, firstBinding, buffers.Length, pBuffers, pOffsets);
        }
    }

    /// <summary>
    /// offset crosses as the 64-bit ulong the native signature declares, through ByteSize's
    /// conversion.
    /// </summary>
    public static void BindIndexBuffer(this CommandBuffer commandBuffer, VkBuffer buffer, ByteSize offset, VkIndexType indexType) =>
        ((delegate* unmanaged<VkCommandBuffer, VkBuffer, ulong, VkIndexType, void>)commandBuffer.Device.Functions.vkCmdBindIndexBuffer.Invoke)(commandBuffer.Handle, buffer, offset, indexType);

    /// <summary>
    /// drawCount records are read from buffer starting at offset, each stride bytes apart: with
    /// stride 16, record 2 starts at offset plus 32.
    /// </summary>
    public static void DrawIndirect(this CommandBuffer commandBuffer, VkBuffer buffer, ByteSize offset, int drawCount, ByteSize32 stride) =>
        ((delegate* unmanaged<VkCommandBuffer, VkBuffer, ulong, int, uint, void>)commandBuffer.Device.Functions.vkCmdDrawIndirect.Invoke)(commandBuffer.Handle, buffer, offset, drawCount, stride);

    /// <summary>
    /// dynamicOffsets is params, so it may be left out, giving a count of 0; the set count and the
    /// offset count are passed separately.
    /// </summary>
    public static void BindDescriptorSets(this CommandBuffer commandBuffer, VkPipelineBindPoint pipelineBindPoint, VkPipelineLayout layout, int firstSet, ReadOnlySpan<VkDescriptorSet> descriptorSets, params ReadOnlySpan<ByteSize32> dynamicOffsets)
    {
        fixed (VkDescriptorSet* pDescriptorSets = descriptorSets)
        fixed (ByteSize32* pDynamicOffsets = dynamicOffsets)
        {
            ((delegate* unmanaged<VkCommandBuffer, VkPipelineBindPoint, VkPipelineLayout, int, int, VkDescriptorSet*, int, ByteSize32*, void>)commandBuffer.Device.Functions.vkCmdBindDescriptorSets.Invoke)(commandBuffer.Handle, pipelineBindPoint, layout, firstSet, descriptorSets.Length, pDescriptorSets, dynamicOffsets.Length, pDynamicOffsets);
        }
    }

    /// <summary>
    /// values is a raw pointer that must point at size readable bytes; offset places them within
    /// the push-constant range and does not advance values.
    /// </summary>
    public static void PushConstants(this CommandBuffer commandBuffer, VkPipelineLayout layout, VkShaderStageFlags stageFlags, ByteSize32 offset, ByteSize32 size, void* values) =>
        ((delegate* unmanaged<VkCommandBuffer, VkPipelineLayout, VkShaderStageFlags, uint, uint, void*, void>)commandBuffer.Device.Functions.vkCmdPushConstants.Invoke)(commandBuffer.Handle, layout, stageFlags, offset, size, values);

    /// <summary>
    /// Pairs with EndRenderPass; contents says whether the subpass is recorded inline or from
    /// secondary command buffers.
    /// </summary>
    public static void BeginRenderPass(this CommandBuffer commandBuffer, in VkRenderPassBeginInfo renderPassBegin, VkSubpassContents contents)
    {
        fixed (VkRenderPassBeginInfo* pRenderPassBegin = &renderPassBegin)
        {
            ((delegate* unmanaged<VkCommandBuffer, VkRenderPassBeginInfo*, VkSubpassContents, void>)commandBuffer.Device.Functions.vkCmdBeginRenderPass.Invoke)(commandBuffer.Handle, pRenderPassBegin, contents);
        }
    }

    public static void EndRenderPass(this CommandBuffer commandBuffer) =>
        ((delegate* unmanaged<VkCommandBuffer, void>)commandBuffer.Device.Functions.vkCmdEndRenderPass.Invoke)(commandBuffer.Handle);

    /// <summary>
    /// The dynamic-rendering counterpart of BeginRenderPass, closed by EndRendering rather than
    /// EndRenderPass.
    /// </summary>
    public static void BeginRendering(this CommandBuffer commandBuffer, in VkRenderingInfo renderingInfo)
    {
        fixed (VkRenderingInfo* pRenderingInfo = &renderingInfo)
        {
            ((delegate* unmanaged<VkCommandBuffer, VkRenderingInfo*, void>)commandBuffer.Device.Functions.vkCmdBeginRendering.Invoke)(commandBuffer.Handle, pRenderingInfo);
        }
    }

    public static void EndRendering(this CommandBuffer commandBuffer) =>
        ((delegate* unmanaged<VkCommandBuffer, void>)commandBuffer.Device.Functions.vkCmdEndRendering.Invoke)(commandBuffer.Handle);

    /// <summary>
    /// The bind point selects which slot, such as graphics or compute, the pipeline replaces.
    /// </summary>
    public static void BindPipeline(this CommandBuffer commandBuffer, VkPipelineBindPoint pipelineBindPoint, VkPipeline pipeline) =>
        ((delegate* unmanaged<VkCommandBuffer, VkPipelineBindPoint, VkPipeline, void>)commandBuffer.Device.Functions.vkCmdBindPipeline.Invoke)(commandBuffer.Handle, pipelineBindPoint, pipeline);

    /// <summary>
    /// viewports is params, so they can be listed inline; the count comes from the span, starting
    /// at firstViewport.
    /// </summary>
    public static void SetViewport(this CommandBuffer commandBuffer, int firstViewport, params ReadOnlySpan<VkViewport> viewports)
    {
        fixed (VkViewport* pViewports = viewports)
        {
            ((delegate* unmanaged<VkCommandBuffer, int, int, VkViewport*, void>)commandBuffer.Device.Functions.vkCmdSetViewport.Invoke)(commandBuffer.Handle, firstViewport, viewports.Length, pViewports);
        }
    }

    /// <summary>
    /// Same pattern as SetViewport, for scissor rectangles.
    /// </summary>
    public static void SetScissor(this CommandBuffer commandBuffer, int firstScissor, params ReadOnlySpan<VkRect2D> scissors)
    {
        fixed (VkRect2D* pScissors = scissors)
        {
            ((delegate* unmanaged<VkCommandBuffer, int, int, VkRect2D*, void>)commandBuffer.Device.Functions.vkCmdSetScissor.Invoke)(commandBuffer.Handle, firstScissor, scissors.Length, pScissors);
        }
    }

    /// <summary>
    /// The three factors cross as 32-bit floats in the native order: constant, clamp, slope.
    /// </summary>
    public static void SetDepthBias(this CommandBuffer commandBuffer, float depthBiasConstantFactor, float depthBiasClamp, float depthBiasSlopeFactor) =>
        ((delegate* unmanaged<VkCommandBuffer, float, float, float, void>)commandBuffer.Device.Functions.vkCmdSetDepthBias.Invoke)(commandBuffer.Handle, depthBiasConstantFactor, depthBiasClamp, depthBiasSlopeFactor);

    /// <summary>
    /// The defaults draw one instance, starting at vertex 0 and instance 0.
    /// </summary>
    public static void Draw(this CommandBuffer commandBuffer, int vertexCount, int instanceCount = 1, int firstVertex = 0, int firstInstance = 0) =>
        ((delegate* unmanaged<VkCommandBuffer, int, int, int, int, void>)commandBuffer.Device.Functions.vkCmdDraw.Invoke)(commandBuffer.Handle, vertexCount, instanceCount, firstVertex, firstInstance);

    /// <summary>
    /// vertexOffset is a signed value added to each index before the vertex is fetched; the
    /// defaults draw one instance starting at index 0.
    /// </summary>
    public static void DrawIndexed(this CommandBuffer commandBuffer, int indexCount, int instanceCount = 1, int firstIndex = 0, int vertexOffset = 0, int firstInstance = 0) =>
        ((delegate* unmanaged<VkCommandBuffer, int, int, int, int, int, void>)commandBuffer.Device.Functions.vkCmdDrawIndexed.Invoke)(commandBuffer.Handle, indexCount, instanceCount, firstIndex, vertexOffset, firstInstance);

    /// <summary>
    /// Like DrawIndirect, but it reads indexed draw records from buffer.
    /// </summary>
    public static void DrawIndexedIndirect(this CommandBuffer commandBuffer, VkBuffer buffer, ByteSize offset, int drawCount, ByteSize32 stride) =>
        ((delegate* unmanaged<VkCommandBuffer, VkBuffer, ulong, int, uint, void>)commandBuffer.Device.Functions.vkCmdDrawIndexedIndirect.Invoke)(commandBuffer.Handle, buffer, offset, drawCount, stride);

    /// <summary>
    /// Records groupCountX times groupCountY times groupCountZ workgroups; with 4, 4 and 1 that is
    /// 16.
    /// </summary>
    public static void Dispatch(this CommandBuffer commandBuffer, int groupCountX, int groupCountY, int groupCountZ) =>
        ((delegate* unmanaged<VkCommandBuffer, int, int, int, void>)commandBuffer.Device.Functions.vkCmdDispatch.Invoke)(commandBuffer.Handle, groupCountX, groupCountY, groupCountZ);

    /// <summary>
    /// The three group counts are read from buffer at offset when the command executes, not when it
    /// is recorded.
    /// </summary>
    public static void DispatchIndirect(this CommandBuffer commandBuffer, VkBuffer buffer, ByteSize offset) =>
        ((delegate* unmanaged<VkCommandBuffer, VkBuffer, ulong, void>)commandBuffer.Device.Functions.vkCmdDispatchIndirect.Invoke)(commandBuffer.Handle, buffer, offset);

    /// <summary>
    /// size is a raw ulong rather than a ByteSize, and data is the 32-bit word repeated over the
    /// range.
    /// </summary>
    public static void FillBuffer(this CommandBuffer commandBuffer, VkBuffer dstBuffer, ByteSize dstOffset, ulong size, int data) =>
        ((delegate* unmanaged<VkCommandBuffer, VkBuffer, ulong, ulong, int, void>)commandBuffer.Device.Functions.vkCmdFillBuffer.Invoke)(commandBuffer.Handle, dstBuffer, dstOffset, size, data);

    /// <summary>
    /// The byte count comes from data.Length, widened to ulong, and the span is pinned only while
    /// the native call runs.
    /// </summary>
    public static void UpdateBuffer(this CommandBuffer commandBuffer, VkBuffer dstBuffer, ByteSize dstOffset, ReadOnlySpan<byte> data)
    {
        fixed (byte* pData = data)
        {
            ((delegate* unmanaged<VkCommandBuffer, VkBuffer, ulong, ulong, byte*, void>)commandBuffer.Device.Functions.vkCmdUpdateBuffer.Invoke)(commandBuffer.Handle, dstBuffer, dstOffset, (ulong)data.Length, pData);
        }
    }

    /// <summary>
    /// dstImageLayout is the layout the image is in when the copy executes; regions is params.
    /// </summary>
    public static void CopyBufferToImage(this CommandBuffer commandBuffer, VkBuffer srcBuffer, VkImage dstImage, VkImageLayout dstImageLayout, params ReadOnlySpan<VkBufferImageCopy> regions)
    {
        fixed (VkBufferImageCopy* pRegions = regions)
        {
            ((delegate* unmanaged<VkCommandBuffer, VkBuffer, VkImage, VkImageLayout, int, VkBufferImageCopy*, void>)commandBuffer.Device.Functions.vkCmdCopyBufferToImage.Invoke)(commandBuffer.Handle, srcBuffer, dstImage, dstImageLayout, regions.Length, pRegions);
        }
    }

    /// <summary>
    /// Mirror of CopyBufferToImage: the image is the source, and its layout comes before the
    /// destination buffer.
    /// </summary>
    public static void CopyImageToBuffer(this CommandBuffer commandBuffer, VkImage srcImage, VkImageLayout srcImageLayout, VkBuffer dstBuffer, params ReadOnlySpan<VkBufferImageCopy> regions)
    {
        fixed (VkBufferImageCopy* pRegions = regions)
        {
            ((delegate* unmanaged<VkCommandBuffer, VkImage, VkImageLayout, VkBuffer, int, VkBufferImageCopy*, void>)commandBuffer.Device.Functions.vkCmdCopyImageToBuffer.Invoke)(commandBuffer.Handle, srcImage, srcImageLayout, dstBuffer, regions.Length, pRegions);
        }
    }

    /// <summary>
    /// The layouts follow the native order: source image and layout first, then destination image
    /// and layout.
    /// </summary>
    public static void CopyImage(this CommandBuffer commandBuffer, VkImage srcImage, VkImageLayout srcImageLayout, VkImage dstImage, VkImageLayout dstImageLayout, params ReadOnlySpan<VkImageCopy> regions)
    {
        fixed (VkImageCopy* pRegions = regions)
        {
            ((delegate* unmanaged<VkCommandBuffer, VkImage, VkImageLayout, VkImage, VkImageLayout, int, VkImageCopy*, void>)commandBuffer.Device.Functions.vkCmdCopyImage.Invoke)(commandBuffer.Handle, srcImage, srcImageLayout, dstImage, dstImageLayout, regions.Length, pRegions);
        }
    }

    /// <summary>
    /// Unlike the other copies, regions is not params, because filter follows it.
    /// </summary>
    public static void BlitImage(this CommandBuffer commandBuffer, VkImage srcImage, VkImageLayout srcImageLayout, VkImage dstImage, VkImageLayout dstImageLayout, ReadOnlySpan<VkImageBlit> regions, VkFilter filter)
    {
        fixed (VkImageBlit* pRegions = regions)
        {
            ((delegate* unmanaged<VkCommandBuffer, VkImage, VkImageLayout, VkImage, VkImageLayout, int, VkImageBlit*, VkFilter, void>)commandBuffer.Device.Functions.vkCmdBlitImage.Invoke)(commandBuffer.Handle, srcImage, srcImageLayout, dstImage, dstImageLayout, regions.Length, pRegions, filter);
        }
    }

    /// <summary>
    /// Resolves regions of the multisampled srcImage into dstImage; regions is params.
    /// </summary>
    public static void ResolveImage(this CommandBuffer commandBuffer, VkImage srcImage, VkImageLayout srcImageLayout, VkImage dstImage, VkImageLayout dstImageLayout, params ReadOnlySpan<VkImageResolve> regions)
    {
        fixed (VkImageResolve* pRegions = regions)
        {
            ((delegate* unmanaged<VkCommandBuffer, VkImage, VkImageLayout, VkImage, VkImageLayout, int, VkImageResolve*, void>)commandBuffer.Device.Functions.vkCmdResolveImage.Invoke)(commandBuffer.Handle, srcImage, srcImageLayout, dstImage, dstImageLayout, regions.Length, pRegions);
        }
    }

    /// <summary>
    /// color is a raw pointer that the caller must keep valid for the call; only the ranges are
    /// pinned here.
    /// </summary>
    public static void ClearColorImage(this CommandBuffer commandBuffer, VkImage image, VkImageLayout imageLayout, VkClearColorValue* color, params ReadOnlySpan<VkImageSubresourceRange> ranges)
    {
        fixed (VkImageSubresourceRange* pRanges = ranges)
        {
            ((delegate* unmanaged<VkCommandBuffer, VkImage, VkImageLayout, VkClearColorValue*, int, VkImageSubresourceRange*, void>)commandBuffer.Device.Functions.vkCmdClearColorImage.Invoke)(commandBuffer.Handle, image, imageLayout, color, ranges.Length, pRanges);
        }
    }

    /// <summary>
    /// Same shape as ClearColorImage, with a depth-stencil value in place of the colour.
    /// </summary>
    public static void ClearDepthStencilImage(this CommandBuffer commandBuffer, VkImage image, VkImageLayout imageLayout, VkClearDepthStencilValue* depthStencil, params ReadOnlySpan<VkImageSubresourceRange> ranges)
    {
        fixed (VkImageSubresourceRange* pRanges = ranges)
        {
            ((delegate* unmanaged<VkCommandBuffer, VkImage, VkImageLayout, VkClearDepthStencilValue*, int, VkImageSubresourceRange*, void>)commandBuffer.Device.Functions.vkCmdClearDepthStencilImage.Invoke)(commandBuffer.Handle, image, imageLayout, depthStencil, ranges.Length, pRanges);
        }
    }

    /// <summary>
    /// All three barrier spans default to empty, so a call may pass only image barriers through
    /// params. Each empty span crosses as a null pointer with a count of 0, and dependencyFlags
    /// defaults to None.
    /// </summary>
    public static void PipelineBarrier(this CommandBuffer commandBuffer, VkPipelineStageFlags srcStageMask, VkPipelineStageFlags dstStageMask, VkDependencyFlags dependencyFlags = VkDependencyFlags.None,
        ReadOnlySpan<VkMemoryBarrier> memoryBarriers = default, ReadOnlySpan<VkBufferMemoryBarrier> bufferMemoryBarriers = default, params ReadOnlySpan<VkImageMemoryBarrier> imageMemoryBarriers)
    {
        fixed (VkMemoryBarrier* pMemoryBarriers = memoryBarriers)
        fixed (VkBufferMemoryBarrier* pBufferMemoryBarriers = bufferMemoryBarriers)
        fixed (VkImageMemoryBarrier* pImageMemoryBarriers = imageMemoryBarriers)
        {
            ((delegate* unmanaged<VkCommandBuffer, VkPipelineStageFlags, VkPipelineStageFlags, VkDependencyFlags, int, VkMemoryBarrier*, int, VkBufferMemoryBarrier*, int, VkImageMemoryBarrier*, void>)commandBuffer.Device.Functions.vkCmdPipelineBarrier.Invoke)(
                commandBuffer.Handle, srcStageMask, dstStageMask, dependencyFlags, memoryBarriers.Length, pMemoryBarriers, bufferMemoryBarriers.Length, pBufferMemoryBarriers, imageMemoryBarriers.Length, pImageMemoryBarriers);
        }
    }

    /// <summary>
    /// Synchronization2 form: all the barriers and stage masks sit inside the pinned dependency
    /// info.
    /// </summary>
    public static void PipelineBarrier2(this CommandBuffer commandBuffer, in VkDependencyInfo dependencyInfo)
    {
        fixed (VkDependencyInfo* pDependencyInfo = &dependencyInfo)
        {
            ((delegate* unmanaged<VkCommandBuffer, VkDependencyInfo*, void>)commandBuffer.Device.Functions.vkCmdPipelineBarrier2.Invoke)(commandBuffer.Handle, pDependencyInfo);
        }
    }

    /// <summary>
    /// Resets queryCount queries starting at firstQuery; with 0 and 4 that is queries 0 to 3.
    /// </summary>
    public static void ResetQueryPool(this CommandBuffer commandBuffer, VkQueryPool queryPool, int firstQuery, int queryCount) =>
        ((delegate* unmanaged<VkCommandBuffer, VkQueryPool, int, int, void>)commandBuffer.Device.Functions.vkCmdResetQueryPool.Invoke)(commandBuffer.Handle, queryPool, firstQuery, queryCount);

    /// <summary>
    /// Writes a timestamp into query of queryPool once the given pipeline stage is reached.
    /// </summary>
    public static void WriteTimestamp(this CommandBuffer commandBuffer, VkPipelineStageFlags pipelineStage, VkQueryPool queryPool, int query) =>
        ((delegate* unmanaged<VkCommandBuffer, VkPipelineStageFlags, VkQueryPool, int, void>)commandBuffer.Device.Functions.vkCmdWriteTimestamp.Invoke)(commandBuffer.Handle, pipelineStage, queryPool, query);

    /// <summary>
    /// infos.Length sets the count, and buildRangeInfos must hold one pointer per info, each
    /// pointing at that geometry's range array.
    /// </summary>
    public static void BuildAccelerationStructuresKHR(this CommandBuffer commandBuffer, ReadOnlySpan<VkAccelerationStructureBuildGeometryInfoKHR> infos, ReadOnlySpan<Ptr<VkAccelerationStructureBuildRangeInfoKHR>> buildRangeInfos)
    {
        fixed (VkAccelerationStructureBuildGeometryInfoKHR* pInfos = infos)
        fixed (Ptr<VkAccelerationStructureBuildRangeInfoKHR>* ppBuildRangeInfos = buildRangeInfos)
        {
            ((delegate* unmanaged<VkCommandBuffer, int, VkAccelerationStructureBuildGeometryInfoKHR*, Ptr<VkAccelerationStructureBuildRangeInfoKHR>*, void>)commandBuffer.Device.Functions.vkCmdBuildAccelerationStructuresKHR.Invoke)(commandBuffer.Handle, infos.Length, pInfos, ppBuildRangeInfos);
        }
    }
}
