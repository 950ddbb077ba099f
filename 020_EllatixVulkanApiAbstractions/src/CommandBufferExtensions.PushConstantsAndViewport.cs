namespace Ellatix.VulkanApi.Abstractions;

public static partial class CommandBufferExtensions
{
    /// <summary>
    /// Pushes the span's bytes at the given offset of the layout's push constant range.
    /// </summary>
    public static unsafe void PushConstants<T>(this CommandBuffer inCommandBuffer, VkPipelineLayout inLayout, VkShaderStageFlags inStageFlags, ByteSize inOffset, ReadOnlySpan<T> inData) where T : unmanaged
    {
        fixed (T* data = inData)
        {
            inCommandBuffer.PushConstants(inLayout, inStageFlags, inOffset, ByteSize.Of<T>(inData), data);
        }
    }

    /// <summary>
    /// Sets viewport 0 alone.
    /// </summary>
    public static void SetViewport(this CommandBuffer inCommandBuffer, VkViewport inViewport)
    {
        inCommandBuffer.SetViewport(0, inViewport);
    }

    /// <summary>
    /// Sets scissor 0 alone.
    /// </summary>
    public static void SetScissor(this CommandBuffer inCommandBuffer, VkRect2D inScissor)
    {
        inCommandBuffer.SetScissor(0, inScissor);
    }
}
