/*
 * Helpers that turn single values and default arguments into the Vulkan info structs and
 * one-element spans that the VkDeviceExtensions command-buffer calls expect. Each method builds
 * its struct or span on the stack and forwards it right away, so nothing it points to outlives the
 * call. PushConstants<T> wraps its value the same way and hands it to the span-taking
 * PushConstants overload.
 */
using Ellatix.Numerics;
using Ellatix.Pointers.Extensions;

namespace Ellatix.VulkanApi.Abstractions;

public static partial class CommandBufferExtensions
{
    public static void Reset(this CommandBuffer inCommandBuffer)
    {
        VkDeviceExtensions.Reset(inCommandBuffer, VkCommandBufferResetFlags.None);
    }

    public static void Begin(this CommandBuffer inCommandBuffer)
    {
        // No usage flags are set. Callers that need one-time-submit or simultaneous-use behaviour
        // go through the overload that takes usage.
        var beginInfo = new VkCommandBufferBeginInfo { Flags = VkCommandBufferUsageFlags.None };
        VkDeviceExtensions.Begin(inCommandBuffer, ref beginInfo);
    }

    public static unsafe void BeginDebugLabel(this CommandBuffer inCommandBuffer, in ReadOnlySpan<byte> label, in float4 color)
    {
        // The label bytes are used in place, not copied. Vulkan reads pLabelName as a
        // null-terminated UTF-8 string, so the span must end with a zero byte.
        var labelInfo = new VkDebugUtilsLabelEXT
        {
            LabelName = label.AsPointer()
        };

        // Color is a four-float array in red, green, blue, alpha order, filled component by
        // component from the float4.
        labelInfo.Color[0] = color.R;
        labelInfo.Color[1] = color.G;
        labelInfo.Color[2] = color.B;
        labelInfo.Color[3] = color.A;
        VkDeviceExtensions.BeginDebugUtilsLabelEXT(inCommandBuffer, ref labelInfo);
    }

    public static void EndDebugLabel(this CommandBuffer inCommandBuffer)
    {
        VkDeviceExtensions.EndDebugUtilsLabelEXT(inCommandBuffer);
    }

    public static void Begin(this CommandBuffer inCommandBuffer, VkCommandBufferUsageFlags usage)
    {
        var beginInfo = new VkCommandBufferBeginInfo { Flags = usage };
        VkDeviceExtensions.Begin(inCommandBuffer, ref beginInfo);
    }

    public static unsafe void Begin(this CommandBuffer inCommandBuffer, VkCommandBufferUsageFlags usage, VkCommandBufferInheritanceInfo inheritanceInfo)
    {
        // InheritanceInfo points at this method's by-value copy of the parameter. That copy lives
        // only until the method returns, which is long enough because Begin consumes it inside the
        // call.
        var beginInfo = new VkCommandBufferBeginInfo { Flags = usage, InheritanceInfo = &inheritanceInfo };
        VkDeviceExtensions.Begin(inCommandBuffer, ref beginInfo);
    }

    public static void CopyBuffer(this CommandBuffer inCommandBuffer, VkBuffer inSrcBuffer, VkBuffer inDstBuffer, VkBufferCopy inRegion)
    {
        // The one-element span refers to the parameter itself, so a single region is copied
        // without allocating an array.
        VkDeviceExtensions.CopyBuffer(inCommandBuffer, inSrcBuffer, inDstBuffer, new ReadOnlySpan<VkBufferCopy>(in inRegion));
    }

    public static void CopyBuffer(this CommandBuffer inCommandBuffer, VkBuffer inSrcBuffer, VkBuffer inDstBuffer, ByteSize inSize)
    {
        // Copies the first inSize bytes between the start of each buffer. For example, an inSize
        // of 256 copies source bytes 0 to 255 into destination bytes 0 to 255.
        CopyBuffer(inCommandBuffer, inSrcBuffer, inDstBuffer, new VkBufferCopy { Size = (ByteSize64)inSize, DstOffset = (ByteSize64)ByteSize.Zero, SrcOffset = (ByteSize64)ByteSize.Zero });
    }

    public static void BindVertexBuffer(this CommandBuffer inCommandBuffer, int inBinding, VkBuffer inBuffer, ByteSize inOffset = default)
    {
        var offset = (ByteSize64)inOffset;
        // Binds one buffer at binding index inBinding. The default offset is zero, which starts
        // reading vertices at the beginning of the buffer.
        VkDeviceExtensions.BindVertexBuffers(inCommandBuffer, inBinding, new ReadOnlySpan<VkBuffer>(in inBuffer), new ReadOnlySpan<ByteSize64>(in offset));
    }

    public static void PushConstants<T>(this CommandBuffer inCommandBuffer, VkPipelineLayout inLayout, VkShaderStageFlags inStageFlags, ByteSize inOffset, T inData) where T : unmanaged
    {
        PushConstants(inCommandBuffer, inLayout, inStageFlags, inOffset, new ReadOnlySpan<T>(in inData));
    }
}
