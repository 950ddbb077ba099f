/*
 * Submits command buffers as one VkSubmitInfo. Their raw handles are copied into a stack array,
 * and the semaphore and stage-mask spans are pinned for the duration of the call.
 */
using CommunityToolkit.HighPerformance;

namespace Ellatix.VulkanApi.Abstractions;

public static class QueueExtensions
{
    public static unsafe void Submit(this Queue queue, Span<VkSemaphore> waitSemaphores, Span<VkPipelineStageFlags> waitDstStageMask, Span<CommandBuffer> commandBuffers, Span<VkSemaphore> signalSemaphores, VkFence fence = default)
    {
        // The raw handles are copied out because VkSubmitInfo needs a contiguous array of
        // VkCommandBuffer, not of the wrapper type.
        var ptrCommandBuffers = stackalloc VkCommandBuffer[commandBuffers.Length];
        for (var index = 0; index < commandBuffers.Length; index++)
        {
            ptrCommandBuffers[index] = commandBuffers[index].Handle;
        }

        // Empty spans pin to null pointers with zero counts. waitDstStageMask shares
        // WaitSemaphoreCount, so it must hold one stage mask per wait semaphore.
        fixed (VkSemaphore* waitSemaphoresPtr = &waitSemaphores.GetPinnableReference())
        fixed (VkPipelineStageFlags* waitDstStageMaskPtr = &waitDstStageMask.GetPinnableReference())
        fixed (VkSemaphore* signalSemaphoresPtr = &signalSemaphores.GetPinnableReference())
        {
            var submitInfo = new VkSubmitInfo
            {
                WaitSemaphoreCount = waitSemaphores.Length,
                WaitSemaphores = waitSemaphoresPtr,
                WaitDstStageMask = waitDstStageMaskPtr,
                CommandBufferCount = commandBuffers.Length,
                CommandBuffers = ptrCommandBuffers,
                SignalSemaphoreCount = signalSemaphores.Length,
                SignalSemaphores = signalSemaphoresPtr
            };
            // The fence defaults to a null handle, in which case no fence is signalled.
            queue.Submit(new Span<VkSubmitInfo>(ref submitInfo), fence);
        }
    }
}
