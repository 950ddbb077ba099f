/*
 * Runs a Vulkan window renderer: it owns the window surface, the swapchain, a single-subpass main
 * render pass, the graphics-and-compute command pool and the per-frame synchronization sets. The
 * constructor must find a queue family with both graphics and compute before it can create the
 * pool, and must create the surface before the first Rebuild, which swapchain creation needs. Each
 * frame goes through TryAcquireNextFrame, which rotates to the next sync set, waits on its fence
 * and acquires an image, and then PresentFrame. Out-of-date, suboptimal or lost-exclusive-mode
 * results trigger Rebuild and are reported as a resize. Two separate indices are used: one picks
 * the frame-in-flight sync set and the other picks the per-swapchain-image resources.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.Pointers.Extensions;
using Ellatix.VulkanApi;
using Ellatix;
using Ellatix.Memory;
using Ellatix.GlfwApi;
using Ellatix.VulkanApi.Abstractions;
using Render;
using RenderCore;

namespace Core;

public unsafe partial class Renderer : DORDERENDeviceContextEx, IRenderContext, IRenderPassInfo
{
	public readonly GlfwWindow Window;
	public VkRenderPass MainRenderPass;
	public readonly PtrOwner<VkPipelineViewportStateCreateInfo> ViewportState;
	public readonly PtrOwner<VkPipelineDynamicStateCreateInfo> DynamicStateInfo;
	public readonly VkCommandPool GraphicsAndComputeCommandPool;
	/// <summary>
	/// Sets how many sync sets CreateSyncObjects builds and is passed to the compute command buffer
	/// pool, so it must hold its final value before those are created.
	/// </summary>
	public int MaxFramesInFlight;
	private VkExtent2D _extent;
	/// <summary>
	/// When set, Extent returns this value instead of the swapchain size; SwapchainExtent always
	/// reports the real swapchain size.
	/// </summary>
	public VkExtent2D? ExtentOverride;
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private VkSampler _linearSampler;
	private readonly VkSampleCountFlags _swapchainSampleCount;
	private VkSwapchainKHR _swapchain;
	private readonly VkSurfaceKHR _surface;
	private VkSurfaceFormatKHR _surfaceFormat;
	/// <summary>
	/// Holds one entry per swapchain image, indexed by the image index that acquire returns, not by
	/// the frame-in-flight index.
	/// </summary>
	private FrameResources[] _frameResources = null!;
	/// <summary>
	/// Holds one entry per frame in flight, indexed by _syncObjectsIndex.
	/// </summary>
	private SyncObjects[] _allSyncObjects = null!;
	private CommandBufferPool _computeCommandBufferPool = null!;
	/// <summary>
	/// Advanced before use in each acquire, so with two sets the first frame uses set 1, then 0,
	/// then 1; with a single set it stays 0.
	/// </summary>
	private int _syncObjectsIndex;
	/// <summary>
	/// Stays -1 until the first acquire writes a real image index.
	/// </summary>
	private int _swapchainImageIndex = -1;
	public int SwapchainImageIndex => _swapchainImageIndex;

	void IRenderContext.Rebuild() => Rebuild(PresentMode);

	public int SwapchainImageCount { get; private set; }
	int IRenderContext.FramesInFlight => MaxFramesInFlight;
	FrameResources[] IRenderContext.FrameResources => throw new NotImplementedException();
	public VkSurfaceCapabilitiesKHR SurfaceCapabilities { get; set; }
	public VkExtent2D Extent => ExtentOverride ?? _extent;
	public VkExtent2D SwapchainExtent => _extent;
	private readonly PtrOwner<VkViewport> _viewport;
	private readonly PtrOwner<VkRect2D> _scissorRect;
	public VkSampler LinearSampler { get => _linearSampler; set => _linearSampler = value; }
	public VkFormat ColorFormat { get; private set; }
	public VkFormat DepthFormat { get; private set; }
	public VkPresentModeKHR PresentMode { get; set; }
	public Queue GraphicsAndCompute;
	public ulong FrameCount = 0;
	public DeviceSeriesInfo DeviceSeries;

	public SyncObjects[] AllSyncObjects => _allSyncObjects;
	public CommandBufferPool ComputeCommandBufferPool => _computeCommandBufferPool;

	private SyncObjects SyncObjects => _allSyncObjects[_syncObjectsIndex];
	/// <summary>
	/// Indexed by swapchain image index in PresentFrame; Dispose destroys every entry.
	/// </summary>
	public VkSemaphore[] ImageReadyForPresentSemaphores = null!;
	public override IRenderContext RenderContext => this;
	/// <summary>
	/// Read and cleared by ConsumeSwapchainCurrent; the constructor clears it after its own Rebuild
	/// so the initial build is not reported to callers.
	/// </summary>
	private bool _swapchainRebuilt;

	public Renderer(GlfwWindow window, VkFormat depthFormat, VkPresentModeKHR presentMode, VulkanHelpers.Api vulkanApiVersion) : base(vulkanApiVersion)
	{
		Window = window;
		PresentMode = presentMode;
		DepthFormat = depthFormat;
		_swapchainSampleCount = VkSampleCountFlags.Count1;
		// Must run before the pool is created, because the pool's queue family comes from the
		// queue it finds.
		CreateGraphicsAndComputeQueue();
		var device = Device;

		VkCommandPoolCreateInfo poolInfo = new()
		{
			QueueFamilyIndex = (GraphicsAndCompute ?? throw new Exception("No Graphics and Compute queue found")).Family,
			Flags = VkCommandPoolCreateFlags.ResetCommandBuffer,
		};

		GraphicsAndComputeCommandPool = device.CreateCommandPool(in poolInfo);
		DynamicStateInfo = new(new VkPipelineDynamicStateCreateInfo
		{
			DynamicStateCount = _dynamicState.Length,
			DynamicStates = _dynamicState.AsPointer(),
		});

		// Both counts are 1, so pipelines built with this state use a single viewport and scissor,
		// read from _viewport and _scissorRect.
		ViewportState = new(new VkPipelineViewportStateCreateInfo
		{
			ViewportCount = 1,
			Viewports = _viewport,
			ScissorCount = 1,
			Scissors = _scissorRect
		});

		{
			// GLFW creates the surface from the instance handle and window; the raw handle is then
			// wrapped as a VkSurfaceKHR.
			Glfw.CreateWindowSurface(this.Instance.VkHandle, window, out var rawSurface);

			_surface = new VkSurfaceKHR((nint)rawSurface);
		}

		// Builds the swapchain and the objects that depend on it; the compute pool is created only
		// after this call.
		Rebuild(PresentMode);
		_swapchainRebuilt = false;
		_computeCommandBufferPool = CreateComputeBufferPool();
		DeviceSeries = new(this);
	}

	public override void Dispose()
	{
		// Destroying the pool also frees the per-set command buffers that were allocated from it.
		Device.DestroyCommandPool(GraphicsAndComputeCommandPool);
		_frameResources?.Dispose();
		_allSyncObjects?.Dispose();
		_computeCommandBufferPool?.Dispose();
		Device.DestroyRenderPass(MainRenderPass);
		// Full-screen exclusive mode is released while the swapchain still exists; the swapchain
		// is destroyed before the surface it was created on.
		WindowsFullScreenExclusive.Release(Device, _swapchain);
		Device.DestroySwapchainKHR(_swapchain);
		Instance.DestroySurfaceKHR(_surface);

		if (ImageReadyForPresentSemaphores is not null)
		{
			for (var i = 0; i < ImageReadyForPresentSemaphores.Length; i++)
			{
				Device.DestroySemaphore(ImageReadyForPresentSemaphores[i]);
			}
		}

		// Runs last, after all the objects above have been destroyed through Device and Instance.
		base.Dispose();
	}

	/// <summary>
	/// Returns true only if a rebuild happened since the last call, the present mode still equals
	/// the requested one, and the exclusive-mode request matches the swapchain. The flag is cleared
	/// either way, so a second call in a row returns false.
	/// </summary>
	public bool ConsumeSwapchainCurrent(VkPresentModeKHR inPresentMode)
	{
		var current = _swapchainRebuilt;
		_swapchainRebuilt = false;
		return current && PresentMode == inPresentMode && WindowsFullScreenExclusive.RequestMatchesSwapchain;
	}

	public void AcknowledgeSwapchainRebuild() => _swapchainRebuilt = false;

	/// <summary>
	/// Reads the swapchain's images and creates one colour view for each. OwnsColorImage is false
	/// because the swapchain, not the frame resource, owns these images.
	/// </summary>
	private FrameResources[] CreateFrameResources()
	{
		var swapchainImages = new VkImage[SwapchainImageCount];
		Device.GetSwapchainImagesKHR_Write(_swapchain, swapchainImages);
		var frameResourcesArray = new FrameResources[SwapchainImageCount];
		VkImageSubresourceRange subSource = new()
		{
			AspectMask = VkImageAspectFlags.Color,
			LevelCount = 1,
			LayerCount = 1,
		};

		for (var i = 0; i < SwapchainImageCount; i++)
		{
			var image = swapchainImages[i];
			VkImageViewCreateInfo imageViewCreateInfo = new()
			{
				Image = image,
				ViewType = VkImageViewType.Image2D,
				Format = ColorFormat,
				SubresourceRange = subSource,
			};

			var imageView = this.Device.CreateImageView(in imageViewCreateInfo);
			frameResourcesArray[i] = new FrameResources(Device)
			{
				FrameIndex = i,
				OwnsColorImage = false,
				ColorImage = image,
				ColorImageView = imageView,
				Allocator = null
			};
		}

		return frameResourcesArray;
	}

	void IRenderContext.PollEvents() => throw new NotImplementedException();
	Device IRenderContext.GetDevice() => Device;
	VkRenderPass IRenderContext.GetRenderPass() => MainRenderPass;
	VkCommandPool IRenderContext.GetCommandPool() => GraphicsAndComputeCommandPool;
	VkExtent2D IRenderContext.GetExtent() => Extent;
	PtrOwner<VkPipelineViewportStateCreateInfo> IRenderContext.GetViewportState() => ViewportState;
	public FrameAcquireResult TryAcquireNextFrame()
	{
		// This check runs before the sync index advances, so an early rebuild leaves the
		// frame-in-flight rotation unchanged.
		if (WindowsFullScreenExclusive.NeedsRebuild(Window.IsFocused))
		{
			Rebuild(PresentMode);
			return new() { Result = FrameResult.NeedsResize };
		}
		WindowsFullScreenExclusive.RetryAcquire(Device, _swapchain, Window.IsFocused);

		// Example: with three sets and an index of 2, the index becomes (2 + 1) % 3 = 0.
		_syncObjectsIndex = (_syncObjectsIndex + 1) % _allSyncObjects.Length;
		var fence = SyncObjects.Fence;
		// The fence was created signaled, so the first wait on each set returns at once; resetting
		// it only after the wait means the previous submission using this set has finished. It is
		// reset only once an image is acquired: a frame whose acquire fails submits nothing that
		// would signal it again, and the next wait on this set would never return.
		Device.WaitForFences([fence], true, ulong.MaxValue);
		var currentIndex = _swapchainImageIndex;
		try
		{
			// The acquire signals this set's ImageReadySemaphore when the image can be written. No
			// fence is passed, so the set's fence is signalled only by this set's later
			// submission.
			var result = Device.AcquireNextImageKHR(_swapchain, -1, SyncObjects.ImageReadySemaphore, default, out currentIndex);
			// This is stored even when the result is not Success, so a following present uses
			// whatever index the acquire wrote.
			_swapchainImageIndex = currentIndex;

			// On success the frame's resources come from the image index, while the command buffer
			// comes from the current sync set.
			if (result == VkResult.Success) { Device.ResetFences(new ReadOnlySpan<VkFence>(ref fence)); FrameCount++; return new() { Result = FrameResult.Success, Value = new(_frameResources[currentIndex], SyncObjects.CommandBuffer) }; }
			// SuboptimalKHR is a success code, so it can arrive here as a return value rather than
			// as an exception; it is handled like out-of-date.
			if (result is VkResult.ErrorOutOfDateKHR or VkResult.SuboptimalKHR)
			{
				Rebuild(PresentMode);
				return new() { Result = FrameResult.NeedsResize };
			}
			throw new NotImplementedException($"Unexpected result {result} from TryAcquireNextFrame(), expected Vulkan API to throw for this result.");
		}
		catch (Exception e)
		{
			// The same results can also come through as a thrown VkResultError, so they are
			// handled here the same way. Full-screen exclusive loss is added to that set.
			if (e is VkResultError resultError && (resultError.Result is VkResult.ErrorOutOfDateKHR or VkResult.SuboptimalKHR || WindowsFullScreenExclusive.ModeLost(resultError.Result)))
			{
				Rebuild(PresentMode);
				return new() { Result = FrameResult.NeedsResize };
			}

			// Any other failure is written to the console and rethrown unchanged.
			Console.WriteLine(e);
			throw;
		}
	}

	/// <summary>
	/// The present waits on the semaphore belonging to the swapchain image, not to the
	/// frame-in-flight set.
	/// </summary>
	private VkResult PresentFrame()
	{
		{
			var presentSemaphore = ImageReadyForPresentSemaphores[SwapchainImageIndex];
			// The swapchain handle and image index are copied into locals so their addresses can
			// be stored in the present info.
			var swapchain = _swapchain;
			var index = SwapchainImageIndex;
			VkPresentInfoKHR presentInfo = new()
			{
				WaitSemaphoreCount = 1,
				WaitSemaphores = &presentSemaphore,
				SwapchainCount = 1,
				Swapchains = &swapchain,
				ImageIndices = &index,
				Next = null
			};

			try
			{
				var result = Present.PresentKHR(presentInfo);
				// On suboptimal the image has still been presented; the swapchain is rebuilt
				// afterwards, and the caller still receives SuboptimalKHR.
				if (result == VkResult.SuboptimalKHR) Rebuild(PresentMode);
				return result;
			}
			catch (VkResultError e) when (e.Result is VkResult.ErrorOutOfDateKHR || WindowsFullScreenExclusive.ModeLost(e.Result))
			{
				Rebuild(PresentMode);
				return VkResult.ErrorOutOfDateKHR;
			}
		}
	}


	/// <summary>
	/// Forwards empty spans, so no extra wait semaphores, wait stages or signal semaphores are
	/// added to the submission.
	/// </summary>
	public FrameResult TrySubmitFrame() => TrySubmitFrame(default(Span<VkSemaphore>), default(Span<VkPipelineStageFlags>), default(Span<VkSemaphore>));

	private SyncObjects[] CreateSyncObjects()
	{
		var syncObjects = new SyncObjects[MaxFramesInFlight];
		// One primary command buffer per frame in flight is allocated from the
		// graphics-and-compute pool in a single call.
		Span<CommandBuffer> buffers = new CommandBuffer[MaxFramesInFlight];

		Device.AllocateCommandBuffers(new()
		{
			CommandPool = GraphicsAndComputeCommandPool,
			Level = VkCommandBufferLevel.Primary,
		}, buffers);

		for (var i = 0; i < MaxFramesInFlight; i++)
		{
			var result = new SyncObjects(Device)
			{
				ImageReadySemaphore = Device.CreateSemaphore(new VkSemaphoreCreateInfo()),
				RenderingFinishedSemaphore = Device.CreateSemaphore(new VkSemaphoreCreateInfo()),
				Fence = Device.CreateFence(VkFenceCreateFlags.Signaled),
				CommandBuffer = buffers[i],
				Allocator = null,
			};

			syncObjects[i] = result;
		}

		return syncObjects;
	}

	private CommandBufferPool CreateComputeBufferPool()
	{
		VkCommandPoolCreateInfo poolInfo = new()
		{
			QueueFamilyIndex = (Compute ?? throw new Exception("No Async Compute queue found")).Family,
			Flags = VkCommandPoolCreateFlags.ResetCommandBuffer
		};

		return new CommandBufferPool(Device, poolInfo, 8, MaxFramesInFlight);
	}

	/// <summary>
	/// Needs _frameResources and MainRenderPass in place, since it builds one framebuffer per
	/// swapchain image against that render pass. Its setup commands are submitted and waited on
	/// before it returns.
	/// </summary>
	private void InitializeFrameResources(VkCommandPool commandPool)
	{
		var commandBuffer = Device.AllocateCommandBuffer(new()
		{
			CommandPool = commandPool,
			Level = VkCommandBufferLevel.Primary,
		});

		commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);

		VkExtent3D fullImageExtent = new(_extent.Width, _extent.Height, 1);

		VkImageSubresourceRange subresourceRange = new()
		{
			AspectMask = VkImageAspectFlags.Color,
			BaseMipLevel = 0,
			LevelCount = 1,
			BaseArrayLayer = 0,
			LayerCount = 1
		};

		// Reused for every image; each framebuffer uses one attachment, or two when multisampling.
		VkImageView* attachments = stackalloc VkImageView[3];
		for (var i = 0; i < SwapchainImageCount; i++)
		{
			var frameResource = _frameResources[i];
			// Entered only when the sample count is above one. It creates a device-local
			// multisampled colour image and view for this frame and records a layout transition
			// for it.
			if (this._swapchainSampleCount > VkSampleCountFlags.Count1)
			{
				VkImageCreateInfo createInfo = new()
				{
					Flags = VkImageCreateFlags.None,
					ImageType = VkImageType.Image2D,
					Format = ColorFormat,
					Extent = fullImageExtent,
					MipLevels = 1,
					ArrayLayers = 1,
					Samples = _swapchainSampleCount,
					Tiling = VkImageTiling.Optimal,
					Usage = VkImageUsageFlags.Sampled | VkImageUsageFlags.ColorAttachment,
					SharingMode = VkSharingMode.Exclusive,
					InitialLayout = VkImageLayout.Undefined
				};

				frameResource.MultisampledImage = Device.CreateImage(in createInfo);
				frameResource.MultisampledImageMemory =
					Device.AllocateMemory(PhysicalDevice, frameResource.MultisampledImage,
						VkMemoryPropertyFlags.DeviceLocal);
				Device.BindImageMemory(frameResource.MultisampledImage, frameResource.MultisampledImageMemory);

				VkImageViewCreateInfo imageViewCreateInfo = new()
				{
					Image = frameResource.MultisampledImage,
					ViewType = VkImageViewType.Image2D,
					Format = ColorFormat,
					SubresourceRange = subresourceRange
				};

				frameResource.MultisampledImageView = Device.CreateImageView(in imageViewCreateInfo);

				commandBuffer.PipelineBarrier(VkPipelineStageFlags.TopOfPipe, VkPipelineStageFlags.FragmentShader,
					0,
					default, default, new VkImageMemoryBarrier
					{
						SrcAccessMask = VkAccessFlags.None,
						DstAccessMask = VkAccessFlags.ShaderRead,
						OldLayout = VkImageLayout.Undefined,
						NewLayout = VkImageLayout.ColorAttachmentOptimal,
						SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
						DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
						Image = frameResource.MultisampledImage,
						SubresourceRange = subresourceRange,
					});
			}

			// The order must match the render pass: the multisampled image comes first, then the
			// swapchain view as the resolve target.
			var attachmentCount = 0;
			if (this._swapchainSampleCount > VkSampleCountFlags.Count1)
			{
				attachments[attachmentCount++] = frameResource.MultisampledImageView;
				attachments[attachmentCount++] = frameResource.ColorImageView;
			}
			else attachments[attachmentCount++] = frameResource.ColorImageView;

			VkFramebufferCreateInfo frameBufferCreateInfo = new()
			{
				RenderPass = MainRenderPass,
				AttachmentCount = attachmentCount,
				Attachments = attachments,
				Width = _extent.Width,
				Height = _extent.Height,
				Layers = 1,
			};

			frameResource.Framebuffer = Device.CreateFramebuffer(in frameBufferCreateInfo);
		}

		commandBuffer.End();
		var handle = commandBuffer.Handle;

		VkSubmitInfo submitInfo = new()
		{
			CommandBufferCount = 1,
			CommandBuffers = &handle,
		};

		var fence = Device.CreateFence();
		// Blocks on the fence so the recorded transitions finish before the framebuffers are used;
		// the fence is destroyed right after.
		Graphics!.Submit(new Span<VkSubmitInfo>(ref submitInfo), fence);

		Device.WaitForFence(fence);
		Device.DestroyFence(fence);
	}

	private VkSwapchainKHR CreateSwapchain(int graphicsQueueFamilyIndex, int presentQueueFamilyIndex,
		VkPresentModeKHR requestedPresentMode, int requestedImageCount, GlfwWindow window,
		in VkSurfaceKHR surface, VkSwapchainKHR oldSwapchain = default)
	{
		var fullScreenExtensionNext = WindowsFullScreenExclusive.Next(window);
		// Uses the capabilities reported for full-screen exclusive mode when they are available,
		// and the plain surface query otherwise.
		SurfaceCapabilities = WindowsFullScreenExclusive.TryGetSurfaceCapabilities(PhysicalDevice, surface, out var exclusiveCaps)
			? exclusiveCaps
			: PhysicalDevice.GetSurfaceCapabilitiesKHR(surface);
		// Uses the usual two-call enumeration: first the count, then the data written into a stack
		// buffer of that size.
		Span<VkSurfaceFormatKHR> availableFormats = stackalloc VkSurfaceFormatKHR[
			PhysicalDevice.GetSurfaceFormatsKHR_Count(surface)
		];

		PhysicalDevice.GetSurfaceFormatsKHR_Write(surface, availableFormats);

		Span<VkPresentModeKHR> availablePresentModes = stackalloc VkPresentModeKHR[
			PhysicalDevice.GetSurfacePresentModesKHR_Count(surface)
		];

		PhysicalDevice.GetSurfacePresentModesKHR_Write(surface, availablePresentModes);
		var supportsRequestedPresentMode = requestedPresentMode;
		// Falls back to FIFO, which Vulkan requires every implementation to support.
		if (!availablePresentModes.Contains(requestedPresentMode)) supportsRequestedPresentMode = VkPresentModeKHR.Fifo;

		// Takes the first B8G8R8A8 UNORM format with sRGB non-linear colour space. If none is
		// offered, _surfaceFormat keeps its earlier value.
		foreach (var format in availableFormats)
		{
			if (format.Format != VkFormat.B8G8R8A8Unorm || format.ColorSpace != VkColorSpaceKHR.SrgbNonLinear)
			{
				continue;
			}

			_surfaceFormat = format;
			break;
		}

		ColorFormat = _surfaceFormat.Format;

		//extent
		_extent = SurfaceCapabilities.CurrentExtent;

		// A current width of 0xFFFFFFFF means the surface lets the application choose the size;
		// read as a signed value it is -1. In that case the window's framebuffer size is used.
		if (_extent.Width == -1)
		{
			var (width, height) = window.FramebufferSize;
			_extent = new VkExtent2D
			{
				Width = width,
				Height = height
			};
		}

		//capability adjusted image count
		var maxImageCount = SurfaceCapabilities.MaxImageCount == 0
			? SurfaceCapabilities.MinImageCount + 1
			: SurfaceCapabilities.MaxImageCount;

		var imageCount = Math.Clamp(requestedImageCount, SurfaceCapabilities.MinImageCount, maxImageCount);

		VkSwapchainCreateInfoKHR createInfo = new()
		{
			Surface = surface,
			MinImageCount = imageCount,
			ImageFormat = _surfaceFormat.Format,
			ImageColorSpace = _surfaceFormat.ColorSpace,
			ImageExtent = _extent,
			ImageArrayLayers = 1,
			ImageUsage = VkImageUsageFlags.ColorAttachment | VkImageUsageFlags.TransferSrc,
			PreTransform = SurfaceCapabilities.CurrentTransform,
			CompositeAlpha = VkCompositeAlphaFlagsKHR.Opaque,
			PresentMode = supportsRequestedPresentMode,
			Clipped = true,
			OldSwapchain = oldSwapchain,
		};

		var indices = stackalloc[] { graphicsQueueFamilyIndex, presentQueueFamilyIndex };

		// When graphics and present use different families, the images are shared concurrently
		// between both families, so no ownership transfers are needed.
		if (graphicsQueueFamilyIndex != presentQueueFamilyIndex)
		{
			createInfo.ImageSharingMode = VkSharingMode.Concurrent;
			createInfo.QueueFamilyIndexCount = 2;
			createInfo.QueueFamilyIndices = indices;
		}
		else
		{
			createInfo.ImageSharingMode = VkSharingMode.Exclusive;
			createInfo.QueueFamilyIndexCount = 0;
			createInfo.QueueFamilyIndices = null;
		}
		createInfo.Next = fullScreenExtensionNext;

		var swapchain = Device.CreateSwapchainKHR(in createInfo);
		// The driver may create more images than requested, so the real count is read back; it
		// sizes the frame resources.
		SwapchainImageCount = Device.GetSwapchainImagesKHR_Count(swapchain);
		DefaultCategory.Log.Info($"Swapchain created with {SwapchainImageCount} images");
		return swapchain;
	}

	/// <summary>
	/// In the single-sample case the one colour attachment is cleared, stored and left in present
	/// layout. In the multisample case the multisampled attachment is discarded, and a
	/// single-sample resolve attachment is stored and presented.
	/// </summary>
	private VkRenderPass CreateMainRenderPass()
	{
		var multiSample = _swapchainSampleCount != VkSampleCountFlags.Count1;
		VkAttachmentDescription colorAttachmentDescription = new()
		{
			Format = ColorFormat,
			Samples = _swapchainSampleCount,
			LoadOp = VkAttachmentLoadOp.Clear,
			StoreOp = VkAttachmentStoreOp.Store,
			StencilLoadOp = VkAttachmentLoadOp.DontCare,
			StencilStoreOp = VkAttachmentStoreOp.DontCare,
			InitialLayout = VkImageLayout.Undefined,
			FinalLayout = VkImageLayout.PresentSrcKHR,
		};

		if (multiSample)
		{
			colorAttachmentDescription.StoreOp = VkAttachmentStoreOp.DontCare;
			colorAttachmentDescription.FinalLayout = VkImageLayout.ColorAttachmentOptimal;
		}

		VkAttachmentDescription? colorAttachmentResolveDescription = null;

		if (multiSample)
		{
			colorAttachmentResolveDescription = new()
			{
				Format = ColorFormat,
				Samples = VkSampleCountFlags.Count1,
				LoadOp = VkAttachmentLoadOp.DontCare,
				StoreOp = VkAttachmentStoreOp.Store,
				StencilLoadOp = VkAttachmentLoadOp.DontCare,
				StencilStoreOp = VkAttachmentStoreOp.DontCare,
				InitialLayout = VkImageLayout.Undefined,
				FinalLayout = VkImageLayout.PresentSrcKHR
			};
		}

		var attachmentReferences = stackalloc[]
		{
			new VkAttachmentReference { Attachment = 0, Layout = VkImageLayout.ColorAttachmentOptimal },
			new VkAttachmentReference { Attachment = 2, Layout = VkImageLayout.ColorAttachmentOptimal }
		};

		VkSubpassDescription subpassDescription = new()
		{
			PipelineBindPoint = VkPipelineBindPoint.Graphics,
			ColorAttachmentCount = 1,
			ColorAttachments = attachmentReferences,
		};
		if (multiSample)
		{
			subpassDescription.ResolveAttachments = &attachmentReferences[2];
		}

		// The dependency makes colour writes at the colour output stage wait for work outside the
		// render pass at that same stage. The multisample variant also covers colour reads.
		VkSubpassDependency dependency;

		if (multiSample)
		{
			dependency = new()
			{
				SrcSubpass = VkSubpass.External,
				DstSubpass = 0,
				SrcStageMask = VkPipelineStageFlags.ColorAttachmentOutput,
				DstStageMask = VkPipelineStageFlags.ColorAttachmentOutput,
				SrcAccessMask = VkAccessFlags.None,
				DstAccessMask = VkAccessFlags.ColorAttachmentWrite | VkAccessFlags.ColorAttachmentRead,
				DependencyFlags = 0,
			};
		}
		else
		{
			dependency = new()
			{
				SrcSubpass = VkSubpass.External,
				DstSubpass = 0,
				SrcStageMask = VkPipelineStageFlags.ColorAttachmentOutput,
				DstStageMask = VkPipelineStageFlags.ColorAttachmentOutput,
				SrcAccessMask = VkAccessFlags.None,
				DstAccessMask = VkAccessFlags.ColorAttachmentWrite,
				DependencyFlags = 0,
			};
		}

		VkAttachmentDescription[] attachments =
		[
			colorAttachmentDescription,
			colorAttachmentResolveDescription ?? default,
		];

		// Only the first entry is used, because DependencyCount is 1.
		VkSubpassDependency[] dependencies = [dependency, default];

		// Pins the managed arrays so their pointers stay valid during the create call.
		fixed (VkAttachmentDescription* pAttachments = attachments)
		fixed (VkSubpassDependency* pDependencies = dependencies)
		{
			VkRenderPassCreateInfo renderPassInfo = new()
			{
				AttachmentCount = multiSample ? 2 : 1,
				Attachments = pAttachments,
				SubpassCount = 1,
				Subpasses = &subpassDescription,
				DependencyCount = 1,
				Dependencies = pDependencies
			};

			return Device.CreateRenderPass(renderPassInfo);
		}
	}

	/// <summary>
	/// Picks the first queue family whose flags include both graphics and compute, and throws if no
	/// family has both.
	/// </summary>
	private void CreateGraphicsAndComputeQueue()
	{
		var queueFamilyProperties = new VkQueueFamilyProperties[PhysicalDevice
			.GetQueueFamilyProperties_Count()];
		PhysicalDevice.GetQueueFamilyProperties_Write(queueFamilyProperties);
		var graphicsAndComputeIndex = -1;
		for (var i = 0; i < queueFamilyProperties.Length; i++)
		{
			const VkQueueFlags targetFlags = VkQueueFlags.Graphics | VkQueueFlags.Compute;

			// Check if queue family supports both graphics and compute
			if ((queueFamilyProperties[i].QueueFlags & targetFlags) != targetFlags) continue;
			graphicsAndComputeIndex = i;
			break;
		}

		if (graphicsAndComputeIndex == -1) throw new Exception("No graphics and compute queue family found");

		GraphicsAndCompute = Device.GetQueue(graphicsAndComputeIndex);
	}

	/// <summary>
	/// Fills in the pipeline's render pass (subpass 0), the shared viewport and dynamic state, and
	/// a no-multisampling preset, which fits the single-sample swapchain set in the constructor.
	/// </summary>
	void IRenderPassInfo.SetupGraphicsPipeline(ref VkGraphicsPipelineCreateInfo info)
	{
		info.RenderPass = MainRenderPass;
		info.Subpass = 0;
		info.ViewportState = (VkPipelineViewportStateCreateInfo*)ViewportState;
		info.DynamicState = (VkPipelineDynamicStateCreateInfo*)DynamicStateInfo;
		info.MultisampleState = (VkPipelineMultisampleStateCreateInfo*)Presets.Multisample.None;
	}
}
