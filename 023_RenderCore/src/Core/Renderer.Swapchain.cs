using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;

namespace Core;

public unsafe partial class Renderer
{
	/// <summary>
	/// Swapchain images asked for on the first build; the count the driver gives becomes
	/// MaxFramesInFlight and is asked for again on every rebuild.
	/// </summary>
	private const int REQUESTED_IMAGE_COUNT = 3;

	/// <summary>
	/// Viewport and scissor are set per command buffer. Pinned, since the pipeline dynamic state
	/// info keeps a pointer to it.
	/// </summary>
	private static readonly VkDynamicState[] _dynamicState = CreateDynamicStates();

	public VkFormat SwapchainFormat => ColorFormat;

	/// <summary>
	/// The image the UI is drawn into while HDR output is active, with its view; the generation
	/// counts replacements of it. This renderer's swapchain is always SDR, so none exists.
	/// </summary>
	public VkImage HdrUiImage { get; private set; }

	public VkImageView HdrUiImageView { get; private set; }

	public int HdrUiImageGeneration { get; private set; }

	/// <summary>
	/// Recreates the swapchain with the given present mode and everything sized by it: per-image
	/// framebuffers and present semaphores, and the main render pass when the surface format
	/// changed. The first build also fixes MaxFramesInFlight and creates the per-frame sync objects.
	/// </summary>
	public void Rebuild(VkPresentModeKHR inPresentMode)
	{
		Device.WaitIdle();
		PresentMode = inPresentMode;
		var oldSwapchain = _swapchain;
		var oldColorFormat = ColorFormat;

		_frameResources?.Dispose();
		_swapchain = CreateSwapchain(Graphics.Family, Present.Family, inPresentMode,
			MaxFramesInFlight > 0 ? MaxFramesInFlight : REQUESTED_IMAGE_COUNT, Window, in _surface, oldSwapchain);
		if (!oldSwapchain.IsNull())
		{
			WindowsFullScreenExclusive.Release(Device, oldSwapchain);
			Device.DestroySwapchainKHR(oldSwapchain);
		}

		if (MaxFramesInFlight == 0)
		{
			MaxFramesInFlight = SwapchainImageCount;
			_allSyncObjects = CreateSyncObjects();
		}

		if (MainRenderPass.IsNull() || ColorFormat != oldColorFormat)
		{
			Device.DestroyRenderPass(MainRenderPass);
			MainRenderPass = CreateMainRenderPass();
		}

		_frameResources = CreateFrameResources();
		InitializeFrameResources(GraphicsAndComputeCommandPool);

		if (ImageReadyForPresentSemaphores is not null)
		{
			foreach (var semaphore in ImageReadyForPresentSemaphores)
			{
				Device.DestroySemaphore(semaphore);
			}
		}

		ImageReadyForPresentSemaphores = new VkSemaphore[SwapchainImageCount];
		for (var i = 0; i < SwapchainImageCount; i++)
		{
			ImageReadyForPresentSemaphores[i] = Device.CreateSemaphore(new VkSemaphoreCreateInfo());
		}

		_swapchainRebuilt = true;
	}

	/// <summary>
	/// Submits the frame's command buffer once its image is acquired, signalling the image's
	/// present semaphore and the frame's fence, then presents the image. Returns NeedsResize when
	/// presenting found the swapchain out of date or suboptimal; it has been rebuilt already.
	/// </summary>
	public FrameResult TrySubmitFrame(Span<VkSemaphore> additionalWaitSemaphores, Span<VkPipelineStageFlags> additionalWaitStages,
		Span<VkSemaphore> additionalSignalSemaphores)
	{
		var sync = SyncObjects;
		Span<VkSemaphore> waitSemaphores = stackalloc VkSemaphore[1 + additionalWaitSemaphores.Length];
		Span<VkPipelineStageFlags> waitStages = stackalloc VkPipelineStageFlags[1 + additionalWaitStages.Length];
		waitSemaphores[0] = sync.ImageReadySemaphore;
		waitStages[0] = VkPipelineStageFlags.ColorAttachmentOutput;
		additionalWaitSemaphores.CopyTo(waitSemaphores[1..]);
		additionalWaitStages.CopyTo(waitStages[1..]);

		Span<VkSemaphore> signalSemaphores = stackalloc VkSemaphore[1 + additionalSignalSemaphores.Length];
		signalSemaphores[0] = ImageReadyForPresentSemaphores[SwapchainImageIndex];
		additionalSignalSemaphores.CopyTo(signalSemaphores[1..]);

		Span<CommandBuffer> commandBuffers = [sync.CommandBuffer];
		GraphicsAndCompute.Submit(waitSemaphores, waitStages, commandBuffers, signalSemaphores, sync.Fence);

		return PresentFrame() == VkResult.Success ? FrameResult.Success : FrameResult.NeedsResize;
	}

	private static VkDynamicState[] CreateDynamicStates()
	{
		var states = GC.AllocateArray<VkDynamicState>(2, pinned: true);
		states[0] = VkDynamicState.Viewport;
		states[1] = VkDynamicState.Scissor;
		return states;
	}
}
