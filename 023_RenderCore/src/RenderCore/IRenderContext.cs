/*
 * Describes a Vulkan render context that polls window events, acquires frames, hands out the
 * device, render pass and command pool for recording, and submits frames.
 */
using Ellatix.Memory;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace RenderCore;

public interface IRenderContext : IDisposable, IRenderPassInfo
{
    public int SwapchainImageCount { get; }

    public int FramesInFlight { get; }

    public FrameResources[] FrameResources { get; }
    void PollEvents();
    FrameAcquireResult TryAcquireNextFrame();
    Device GetDevice();
    VkRenderPass GetRenderPass();
    VkCommandPool GetCommandPool();
    FrameResult TrySubmitFrame();

    /// <summary>
    /// Adds extra semaphores to wait on, each paired by position with the entry in
    /// additionalWaitStages, plus extra semaphores to signal when the submission completes.
    /// </summary>
    FrameResult TrySubmitFrame(Span<VkSemaphore> additionalWaitSemaphores, Span<VkPipelineStageFlags> additionalWaitStages,
        Span<VkSemaphore> additionalSignalSemaphores);

    VkExtent2D GetExtent();
    PtrOwner<VkPipelineViewportStateCreateInfo> GetViewportState();
    void Rebuild();
}

public interface IRenderPassInfo
{
    void SetupGraphicsPipeline(ref VkGraphicsPipelineCreateInfo info);
}
