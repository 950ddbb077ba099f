namespace Ellatix.VulkanApi;

/// <summary>
/// The command buffer commands, named without their vkCmd prefix, called through the table of the
/// device the command buffer came from.
/// </summary>
public static unsafe partial class VkDeviceExtensions
{
    public static void Begin(this CommandBuffer commandBuffer, in VkCommandBufferBeginInfo beginInfo)
    {
        fixed (VkCommandBufferBeginInfo* pBeginInfo = &beginInfo)
        {
            Check(((delegate* unmanaged<VkCommandBuffer, VkCommandBufferBeginInfo*, VkResult>)commandBuffer.Device.Functions.vkBeginCommandBuffer.Invoke)(commandBuffer.Handle, pBeginInfo), "vkBeginCommandBuffer");
        }
    }

    public static void End(this CommandBuffer commandBuffer) =>
        Check(((delegate* unmanaged<VkCommandBuffer, VkResult>)commandBuffer.Device.Functions.vkEndCommandBuffer.Invoke)(commandBuffer.Handle), "vkEndCommandBuffer");

    public static void Reset(this CommandBuffer commandBuffer, VkCommandBufferResetFlags flags) =>
        Check(((delegate* unmanaged<VkCommandBuffer, VkCommandBufferResetFlags, VkResult>)commandBuffer.Device.Functions.vkResetCommandBuffer.Invoke)(commandBuffer.Handle, flags), "vkResetCommandBuffer");

    public static void BeginDebugUtilsLabelEXT(this CommandBuffer commandBuffer, in VkDebugUtilsLabelEXT labelInfo)
    {
        fixed (VkDebugUtilsLabelEXT* pLabelInfo = &labelInfo)
        {
            ((delegate* unmanaged<VkCommandBuffer, VkDebugUtilsLabelEXT*, void>)commandBuffer.Device.Functions.vkCmdBeginDebugUtilsLabelEXT.Invoke)(commandBuffer.Handle, pLabelInfo);
        }
    }

    public static void EndDebugUtilsLabelEXT(this CommandBuffer commandBuffer) =>
        ((delegate* unmanaged<VkCommandBuffer, void>)commandBuffer.Device.Functions.vkCmdEndDebugUtilsLabelEXT.Invoke)(commandBuffer.Handle);

    public static void CopyBuffer(this CommandBuffer commandBuffer, VkBuffer srcBuffer, VkBuffer dstBuffer, ReadOnlySpan<VkBufferCopy> regions)
    {
        fixed (VkBufferCopy* pRegions = regions)
        {
            ((delegate* unmanaged<VkCommandBuffer, VkBuffer, VkBuffer, int, VkBufferCopy*, void>)commandBuffer.Device.Functions.vkCmdCopyBuffer.Invoke)(commandBuffer.Handle, srcBuffer, dstBuffer, regions.Length, pRegions);
        }
    }

    public static void BindVertexBuffers(this CommandBuffer commandBuffer, int firstBinding, ReadOnlySpan<VkBuffer> buffers, ReadOnlySpan<ByteSize64> offsets)
    {
        fixed (VkBuffer* pBuffers = buffers)
        fixed (ByteSize64* pOffsets = offsets)
        {
            ((delegate* unmanaged<VkCommandBuffer, int, int, VkBuffer*, ByteSize64*, void>)commandBuffer.Device.Functions.vkCmdBindVertexBuffers.Invoke)(commandBuffer.Handle, firstBinding, buffers.Length, pBuffers, pOffsets);
        }
    }

    public static void BindIndexBuffer(this CommandBuffer commandBuffer, VkBuffer buffer, ByteSize offset, VkIndexType indexType) =>
        ((delegate* unmanaged<VkCommandBuffer, VkBuffer, ulong, VkIndexType, void>)commandBuffer.Device.Functions.vkCmdBindIndexBuffer.Invoke)(commandBuffer.Handle, buffer, offset, indexType);

    public static void DrawIndirect(this CommandBuffer commandBuffer, VkBuffer buffer, ByteSize offset, int drawCount, ByteSize32 stride) =>
        ((delegate* unmanaged<VkCommandBuffer, VkBuffer, ulong, int, uint, void>)commandBuffer.Device.Functions.vkCmdDrawIndirect.Invoke)(commandBuffer.Handle, buffer, offset, drawCount, stride);

    public static void BindDescriptorSets(this CommandBuffer commandBuffer, VkPipelineBindPoint pipelineBindPoint, VkPipelineLayout layout, int firstSet, ReadOnlySpan<VkDescriptorSet> descriptorSets, ReadOnlySpan<ByteSize32> dynamicOffsets)
    {
        fixed (VkDescriptorSet* pDescriptorSets = descriptorSets)
        fixed (ByteSize32* pDynamicOffsets = dynamicOffsets)
        {
            ((delegate* unmanaged<VkCommandBuffer, VkPipelineBindPoint, VkPipelineLayout, int, int, VkDescriptorSet*, int, ByteSize32*, void>)commandBuffer.Device.Functions.vkCmdBindDescriptorSets.Invoke)(commandBuffer.Handle, pipelineBindPoint, layout, firstSet, descriptorSets.Length, pDescriptorSets, dynamicOffsets.Length, pDynamicOffsets);
        }
    }

    public static void PushConstants(this CommandBuffer commandBuffer, VkPipelineLayout layout, VkShaderStageFlags stageFlags, ByteSize32 offset, ByteSize32 size, void* values) =>
        ((delegate* unmanaged<VkCommandBuffer, VkPipelineLayout, VkShaderStageFlags, uint, uint, void*, void>)commandBuffer.Device.Functions.vkCmdPushConstants.Invoke)(commandBuffer.Handle, layout, stageFlags, offset, size, values);
}
