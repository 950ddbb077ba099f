using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN.Rendering.Atmosphere.Rendering;

/// <summary>
/// Resolve all the multi-sampled geometry content in that offscreen buffer using a compute pipeline.
/// </summary>
public partial class TransparenciesMsaaResolve : IDisposable
{
	/// <summary>
	/// MSAA color image to render into before being resolved.
	/// </summary>
	private RenderTarget _transparenciesMsaaColor;

	/// <summary>
	/// Intermediate storage buffer (transmittance related) to output into.
	/// </summary>
	private RenderTarget _transparenciesMsaaTransmittance;

	/// <summary>
	/// Pipeline that will resolve the scattering MSAA buffers into the offscreen target 'transmittance' and 'color' buffers.
	/// </summary>
	private ComputePipelineWrapper _computePipeline;

	/// <summary>
	/// Graphics pipeline used on GPUs that lack <c>storageImageMultisample</c> to downsample per-pixel for transmittance.
	/// </summary>
	private VkPipeline _graphicsTransmittancePipeline;

	/// <summary>
	/// Graphics pipeline used on fallback path to downsample per-pixel for color.
	/// </summary>
	private VkPipeline _graphicsColorPipeline;

	/// <summary>
	/// Descriptor pool for the graphics downsample path's bindings.
	/// </summary>
	private DescriptorPoolEx _descriptorPool;

	/// <summary>
	/// Descriptor set layout shared by both fallback graphics pipelines.
	/// </summary>
	private DescriptorSetLayoutEx _descriptorSetLayout;

	/// <summary>
	/// Single allocated descriptor set reused across both fallback passes (only one issued at a time).
	/// </summary>
	private VkDescriptorSet _descriptorSet;

	/// <summary>
	/// Pipeline layout shared by both fallback graphics pipelines (push constants hold viewport offsets).
	/// </summary>
	private VkPipelineLayout _graphicsPipelineLayout;

	/// <summary>
	/// Main renderer for all our constant resources (device & co).
	/// </summary>
	private Renderer _renderer;

	/// <summary>
	/// How many time to buffer the pass for anti frame tearing.
	/// </summary>
	private int _frameCount;

	/// <summary>
	/// Constant references to all our persistent sampler located inside the main renderer.
	/// </summary>
	private readonly VkSampler _pointClampedSampler;
	private readonly VkSampler _linearClampedSampler;

	/// <summary>
	/// Boolean to quickly know if this resource should be effectively used.
	/// </summary>
	private bool _msaaEnabled;

	/// <summary>
	/// Constant boolean to know if the features are available on current user desire hardware features state.
	/// (Those feaatures also need to be enabled by the user).
	/// </summary>
	private bool _optimizationsAvailable;

	/// <summary>
	/// Access to the reference of the image of title.
	/// </summary>
	public RenderTarget GetTransparenciesMsaaColorTarget() => _transparenciesMsaaColor;

	/// <summary>
	/// Access to the reference of the intermediate storage image.
	/// </summary>
	public RenderTarget GetTransparenciesMsaaTransmittanceTarget() => _transparenciesMsaaTransmittance;

	/// <summary>
	/// The device capability is read once here and never again, so rebuilds keep the same compute
	/// or fallback choice, and DisposeResources destroys the matching set.
	/// </summary>
	public TransparenciesMsaaResolve(Renderer renderer,
		int frameCount,
		RenderTarget offscreenTarget,
		VkSampler pointClampedSampler,
		VkSampler linearClampedSampler)
	{
		_renderer = renderer;
		_frameCount = frameCount;
		_pointClampedSampler = pointClampedSampler;
		_linearClampedSampler = linearClampedSampler;
		// RebuildResources does not re-read this flag. This is what keeps the branches in
		// CreateResourcesIfNeeded and DisposeResources in step.
		_optimizationsAvailable = _renderer.StorageImageMultisampleSupported;

		// Create all our needed resources.
		CreateResourcesIfNeeded(offscreenTarget);
	}

	/// <summary>
	/// Create the different resources needed to enable this pass (resolve).
	/// </summary>
	private void CreateResourcesIfNeeded(RenderTarget offscreenTarget)
	{
		// The sample count is re-read from settings on every rebuild. DisposeResources branches on
		// the value stored here, so it must only change right before resources are created.
		_msaaEnabled = GameSettings.GetSampleCount() != VkSampleCountFlags.Count1;

		// Create with a default height and width, render target will be resized elsewhere.
		CreateRenderTargets(_msaaEnabled);

		// The two render targets exist even with MSAA off, so the getters and DisposeResources
		// always have objects to work on.
		if (!_msaaEnabled) return; // No more resources needed

		if (_optimizationsAvailable)
		{
			CreateComputePipeline(offscreenTarget);
		}
		else
		{
			CreateFallbackGraphicsPipeline(offscreenTarget);
		}
	}

	/// <summary>
	/// Variant using a Vulkan compute shader to resolve the transparencies passes on the offscreen target.
	/// This is the default path of rendering the shadowing and color for transparencies; it requires
	/// that the device has access to the <c>storageImageMultisample</c> GLSL extension.
	/// </summary>
	private unsafe void CreateComputePipeline(RenderTarget offscreenTarget)
	{
		// Map the shader's sample count specialization constant to our cvar choice so the driver
		// can effectively compile the used loop count.
		int sampleCount = (int)GameSettings.GetSampleCount();

		// The entry and sampleCount are stack locals whose addresses go into specializationInfo.
		// The pipeline must be built in this method while they are still alive.
		VkSpecializationMapEntry specEntry = new()
		{
			ConstantID = 0,
			Offset = ByteSize.Zero,
			Size = ByteSize.Of<int>()
		};

		VkSpecializationInfo specializationInfo = new()
		{
			MapEntryCount = 1,
			MapEntries = &specEntry,
			DataSize = ByteSize.Of<int>(),
			Data = &sampleCount
		};

		// The storage images come from the render targets made in CreateRenderTargets, so those
		// targets must exist before this is called.
		_computePipeline = new ComputePipelineWrapper(
			[],
			[offscreenTarget.DepthImage],
			[
				_transparenciesMsaaColor.ColorImage,
				_transparenciesMsaaTransmittance.ColorImage
			],
			[],
			ModLibrary.Get<ShaderReference>("TransparenciesMsaaResolveCompute"),
			[],
			[],
			_frameCount,
			_renderer,
			"TransparenciesMsaaResolve",
			_pointClampedSampler,
			_linearClampedSampler,
			0,
			[],
			[],
			specializationInfo,
			[offscreenTarget.ColorMsaa],
			[offscreenTarget.DepthMsaa]
		);
	}

	/// <summary>
	/// Create the color and transmittance render targets (it will be resized on demand, here using a 4x4 default resolution).
	/// </summary>
	private void CreateRenderTargets(bool msaaEnabled)
	{
		var colorFormat = Program.Instance.ColorFormat;
		var transmittanceFormat = VkFormat.B10G11R11UfloatPack32;
		var depthFormat = VkFormat.Undefined;
		// With MSAA off the targets are never sampled, so a 4x4 placeholder keeps the allocation
		// small.
		var scaleResolution = msaaEnabled ? _renderer.Extent : new VkExtent2D(4, 4);

		_transparenciesMsaaColor = new(_renderer, "Transparencies MSAA Color", scaleResolution, colorFormat, depthFormat, 1, VkSampleCountFlags.Count1, true);
		_transparenciesMsaaTransmittance = new(_renderer, "Transparencies MSAA Transmittance", scaleResolution, transmittanceFormat, depthFormat, 1, VkSampleCountFlags.Count1, true);

		// Execute all layout transition barriers: MSAA images need storage layout for compute shader.
		CommandBuffer commandBufferBarrier = _renderer.Device.AllocateCommandBuffer(new()
		{
			CommandPool = _renderer.GraphicsAndComputeCommandPool,
			Level = VkCommandBufferLevel.Primary
		});

		// This one-shot command buffer moves the fresh images out of their undefined layout before
		// any frame uses them.
		commandBufferBarrier.Begin();

		// The stackalloc capacity of 2 matches the two Add calls below. Adding a barrier means
		// raising it.
		BarrierBatch barrierBatch = new(stackalloc VkImageMemoryBarrier2[2]);

		barrierBatch.Add(_transparenciesMsaaColor.ColorImage, ImageBarrierInfo.Presets.StorageWriteC);
		barrierBatch.Add(_transparenciesMsaaTransmittance.ColorImage, ImageBarrierInfo.Presets.StorageWriteC);

		barrierBatch.SubmitAndFlush(commandBufferBarrier);

		commandBufferBarrier.End();

		// Submit this temporary initialization command buffer.
		VkFenceCreateInfo fenceCreateInfo = new();
		VkFence initFence = _renderer.Device.CreateFence(ref fenceCreateInfo);

		_renderer.Graphics.Submit([], [], [commandBufferBarrier], default, initFence);

		// This blocks the CPU until the transition finishes. The fence and the command buffer can
		// only be released after the wait.
		_renderer.Device.WaitForFence(initFence);

		_renderer.Device.DestroyFence(initFence);
		_renderer.Device.FreeCommandBuffers(_renderer.GraphicsAndComputeCommandPool, [commandBufferBarrier]);
	}

	/// <summary>
	/// Resolve our transparencies pass into the offscreen resources.
	/// </summary>
	public void ResolveTransparenciesMsaaIfEnabled(CommandBuffer commandBuffer, Viewport renderedViewport, RenderTarget offscreenTarget)
	{
		if (!_msaaEnabled) return;

		using (commandBuffer.TagRegion(Profiler.GpuTag.TransparenciesResolve))
		{
			// Transition storage images to storage write layout.
			ImageBarrierInfo storageWriteLayout = new(VkImageLayout.General, VkAccessFlags2.ShaderRead | VkAccessFlags2.ShaderWrite, VkPipelineStageFlags2.FragmentShader | VkPipelineStageFlags2.ComputeShader);

			// The capacity of 2 matches the two Add calls that follow.
			BarrierBatch barrierBatch = new(stackalloc VkImageMemoryBarrier2[2]);

			barrierBatch.Add(_transparenciesMsaaColor.ColorImage, storageWriteLayout, 0, true);
			barrierBatch.Add(_transparenciesMsaaTransmittance.ColorImage, storageWriteLayout, 0, true);

			barrierBatch.SubmitAndFlush(commandBuffer);

			if (_optimizationsAvailable)
			{
				ResolveWithCompute(commandBuffer, renderedViewport, offscreenTarget);
			}
			else
			{
				ResolveWithGraphics(commandBuffer, offscreenTarget);
			}

			// Transition final color to transfer dst and MSAA color to transfer src for the resolve.
			BarrierBatch colorTransmittance = new(stackalloc VkImageMemoryBarrier2[3]);
			colorTransmittance.Add(offscreenTarget.ColorImage, ImageBarrierInfo.Presets.TransferDst);
			colorTransmittance.Add(offscreenTarget.ColorMsaa, ImageBarrierInfo.Presets.TransferSrc);
			// Depth MSAA goes back to attachment read/write, because the compute path left it in a
			// storage-read layout.
			colorTransmittance.Add(offscreenTarget.DepthMsaa, ImageBarrierInfo.Presets.DepthStencilAttachmentReadWrite);

			colorTransmittance.SubmitAndFlush(commandBuffer);

			// This runs after the transparency pass, so the color written by that pass is included
			// in the single-sample result.
			commandBuffer.ResolveImage(offscreenTarget.ColorMsaa.Image, VkImageLayout.TransferSrcOptimal,
				offscreenTarget.ColorImage.Image, VkImageLayout.TransferDstOptimal,
			[
				new()
				{
					// The offsets are zero and the extent is the renderer extent, so the offscreen
					// images must match the renderer size.
					SrcOffset = new(0, 0, 0),
					DstOffset = new(0, 0, 0),
					DstSubresource = new()
					{
						AspectMask = VkImageAspectFlags.Color,
						MipLevel = 0,
						BaseArrayLayer = 0,
						LayerCount = 1
					},
					Extent = new(_renderer.Extent.Width, _renderer.Extent.Height, 1),
					SrcSubresource = new()
					{
						AspectMask = VkImageAspectFlags.Color,
						MipLevel = 0,
						BaseArrayLayer = 0,
						LayerCount = 1
					},
				}
			]);
		}
	}

	/// <summary>
	/// Opt for compute shader path.
	/// </summary>
	/// <param name="commandBuffer"></param>
	/// <param name="renderedViewport"></param>
	/// <param name="offscreenTarget"></param>
	private void ResolveWithCompute(CommandBuffer commandBuffer, Viewport renderedViewport, RenderTarget offscreenTarget)
	{
		// Transition depth (readonly) and Color images to storage layout for compute pass.
		BarrierBatch transitionStorages = new(stackalloc VkImageMemoryBarrier2[3]);

		transitionStorages.Add(offscreenTarget.DepthImage, ImageBarrierInfo.Presets.DepthSampledReadC);
		transitionStorages.Add(offscreenTarget.DepthMsaa, ImageBarrierInfo.Presets.StorageReadC);
		transitionStorages.Add(offscreenTarget.ColorMsaa, ImageBarrierInfo.Presets.StorageWriteC);

		transitionStorages.SubmitAndFlush(commandBuffer);

		// Dispatch the compute shader across the resolution thread per resolution.
		_computePipeline.BindPipeline(commandBuffer, renderedViewport.Index, [], []);

		// The group count is derived from the full renderer extent, not the viewport.
		int2 threadGroups = Utils.GetComputeThreadGroups(new(_renderer.Extent.Width, _renderer.Extent.Height), RESOLVE_THREAD_GROUP_SIZE);

		commandBuffer.Dispatch(threadGroups.X, threadGroups.Y, 1);
	}

	/// <summary>
	/// Called when rendering resolution changes.
	/// </summary>
	public void RebuildResources(RenderTarget offscreenTarget)
	{
		// Disposal must come first: the creation step overwrites the fields, and without it the
		// old handles would be lost.
		DisposeResources();
		CreateResourcesIfNeeded(offscreenTarget);
	}

	/// <summary>
	/// Dispose actives resources when swapping 'optimizations' possibilities.
	/// </summary>
	private void DisposeResources()
	{
		_transparenciesMsaaColor.Dispose();
		_transparenciesMsaaTransmittance.Dispose();

		// Only the objects created under the current flags are destroyed. When MSAA is off, no
		// pipeline exists.
		if (_msaaEnabled)
		{
			if (_optimizationsAvailable)
			{
				_computePipeline.Destroy(_renderer.Device);
			}
			else
			{
				_renderer.Device.DestroyDescriptorPool(_descriptorPool);
				_renderer.Device.DestroyDescriptorSetLayout(_descriptorSetLayout);
				_renderer.Device.DestroyPipelineLayout(_graphicsPipelineLayout);
				_renderer.Device.DestroyPipeline(_graphicsTransmittancePipeline);
				_renderer.Device.DestroyPipeline(_graphicsColorPipeline);
			}
		}
	}

	/// <summary>
	/// This destroys the render targets and whichever pipeline set was built.
	/// </summary>
	public void Dispose()
	{
		DisposeResources();
	}
}
