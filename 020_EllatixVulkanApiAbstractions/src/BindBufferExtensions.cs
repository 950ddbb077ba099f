/*
 * Binds vertex and index buffers and issues indirect draws on a CommandBuffer from any
 * IBindBuffer, by turning it into its underlying VkBuffer and a byte offset. Every overload adds
 * the buffer's own BindOffset first, so any extra offset a caller passes is relative to the start
 * of that buffer rather than to the VkBuffer. For example, a buffer with BindOffset 256 and an
 * additional offset of 16 is bound at byte 272.
 */
using Ellatix.Vulkan;

namespace Ellatix.VulkanApi.Abstractions;

#region Command Buffer

/// <summary>
/// Extensions for binding buffers (index, vertex).
/// </summary>
public static class BindBufferExtensions
{
    #region Vertex Buffers

    public static void BindVertexBuffer<T>(this CommandBuffer inCommandBuffer, int inBinding, T inBuffer, ByteSize inAdditionalOffset = default) where T : IBindBuffer
    {
        inCommandBuffer.BindVertexBuffer(inBinding, inBuffer.VkBuffer, inBuffer.BindOffset + inAdditionalOffset);
    }

    public static void BindVertexBuffers<T>(this CommandBuffer inCommandBuffer, int inFirstBinding, Span<T> inBuffers) where T : IBindBuffer
    {
        // Both scratch arrays live on the stack with one slot per input buffer, and slot i of each
        // pairs up, so binding inFirstBinding + i gets buffer i at its offset.
        Span<VkBuffer> buffers = stackalloc VkBuffer[inBuffers.Length];
        Span<ByteSize64> offsets = stackalloc ByteSize64[inBuffers.Length];

        for (int vertexAttributeIndex = 0; vertexAttributeIndex < inBuffers.Length; vertexAttributeIndex++)
        {
            buffers[vertexAttributeIndex] = inBuffers[vertexAttributeIndex].VkBuffer;
            offsets[vertexAttributeIndex] = inBuffers[vertexAttributeIndex].BindOffset;
        }

        inCommandBuffer.BindVertexBuffers(inFirstBinding, buffers, offsets);
    }

    public static void BindVertexBuffers<T>(this CommandBuffer inCommandBuffer, int inFirstBinding, Span<T> inBuffers,
        Span<ByteSize> inAdditionalOffsets)
        where T : IBindBuffer
    {
        // Extra offsets are matched to buffers by index, so a length mismatch is rejected before
        // anything is written to the stack arrays.
        if (inBuffers.Length != inAdditionalOffsets.Length)
        {
            throw new ArgumentException("inBuffers and inAdditionalOffsets must be the same length");
        }

        Span<VkBuffer> buffers = stackalloc VkBuffer[inBuffers.Length];
        Span<ByteSize64> offsets = stackalloc ByteSize64[inBuffers.Length];

        for (int vertexAttributeIndex = 0; vertexAttributeIndex < inBuffers.Length; vertexAttributeIndex++)
        {
            buffers[vertexAttributeIndex] = inBuffers[vertexAttributeIndex].VkBuffer;
            offsets[vertexAttributeIndex] = inBuffers[vertexAttributeIndex].BindOffset + inAdditionalOffsets[vertexAttributeIndex];
        }

        inCommandBuffer.BindVertexBuffers(inFirstBinding, buffers, offsets);
    }

    #endregion

    #region Index Buffers

    public static void BindIndexBuffer<T>(this CommandBuffer inCommandBuffer, T inBuffer, VkIndexType inIndexType) where T : IBindBuffer
    {
        inCommandBuffer.BindIndexBuffer(inBuffer.VkBuffer, inBuffer.BindOffset, inIndexType);
    }

    public static void BindIndexBuffer<T>(this CommandBuffer inCommandBuffer, T inBuffer, ByteSize inAdditionalOffset, VkIndexType inIndexType) where T : IBindBuffer
    {
        inCommandBuffer.BindIndexBuffer(inBuffer.VkBuffer, inBuffer.BindOffset + inAdditionalOffset, inIndexType);
    }

    #endregion

    #region Indirect

    public static void DrawIndirect<T>(this CommandBuffer inCommandBuffer, T inBuffer, ElementCount inDrawCount, ByteSize inStride)
        where T : IBindBuffer
    {
        // The draw count is narrowed to int and the stride to ByteSize32 to match the parameter
        // types the command buffer's DrawIndirect takes.
        inCommandBuffer.DrawIndirect(inBuffer.VkBuffer, inBuffer.BindOffset, (int)inDrawCount, (ByteSize32)inStride);
    }

    public static void DrawIndirect<T>(this CommandBuffer inCommandBuffer, T inBuffer, ByteSize inAdditionalOffset, ElementCount inDrawCount, ByteSize inStride)
        where T : IBindBuffer
    {
        inCommandBuffer.DrawIndirect(inBuffer.VkBuffer, inBuffer.BindOffset + inAdditionalOffset, (int)inDrawCount, (ByteSize32)inStride);
    }

    #endregion
}

#endregion
