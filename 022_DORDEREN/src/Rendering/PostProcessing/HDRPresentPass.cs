/*
 * Composites an HDR scene render target and the renderer's HDR UI image onto the swapchain image
 * with one screen-space quad, and only does so while HDR output is active. `GetSceneTarget`
 * creates the 16-bit float scene target lazily and rebuilds it when the swapchain extent changes.
 * `Rebuild` frees that target when HDR is turned off. `Record` first makes sure the pipeline
 * matches the swapchain format and rebinds both textures whenever the scene target or UI image
 * changed, then draws and transitions the swapchain image for present. `_sceneTargetChanged` is
 * the shared flag: target creation, resize and release set it, and `Record` clears it.
 */
using System;
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Memory;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using static DORDEREN.Profiler;
using RenderCore;
using RenderCore.Pipelines;

namespace DORDEREN.Rendering.PostProcessing;

public sealed partial class HdrPresentPass : IRenderPassInfo, IDisposable
{
	sealed partial class SwapchainRenderingInfo : IRenderPassInfo, IDisposable
	{
		/// <summary>
		/// Supplies dynamic-rendering pipeline state for the present pipeline: one color attachment
		/// in the swapchain format, with no depth or stencil.
		/// </summary>
		Core.Renderer _renderer;

		/// <summary>
		/// Held in owned memory because the rendering create info stores a pointer to it, and that
		/// pointer must stay valid after setup returns.
		/// </summary>
		readonly PtrOwner<VkFormat> _colorFormatPtr;

		readonly PtrOwner<VkPipelineRenderingCreateInfo> _renderingCreateInfoPtr;

		public SwapchainRenderingInfo(Core.Renderer renderer)
		{
			_renderer = renderer;
			_colorFormatPtr = new PtrOwner<VkFormat>(default(VkFormat));
			_renderingCreateInfoPtr = new PtrOwner<VkPipelineRenderingCreateInfo>(new VkPipelineRenderingCreateInfo());
		}

		public VkFormat Format { get => _colorFormatPtr.Value; set => _colorFormatPtr.Value = value; }

		public unsafe void SetupGraphicsPipeline(ref VkGraphicsPipelineCreateInfo info)
		{
			ref VkPipelineRenderingCreateInfo value = ref _renderingCreateInfoPtr.Value;
			// The existing `Next` is copied into this struct before `info.Next` is repointed, so
			// any previously chained structs are kept.
			VkPipelineRenderingCreateInfo vkPipelineRenderingCreateInfo = new VkPipelineRenderingCreateInfo
			{
				ColorAttachmentCount = 1,
				ColorAttachmentFormats = _colorFormatPtr,
				DepthAttachmentFormat = VkFormat.Undefined,
				StencilAttachmentFormat = VkFormat.Undefined,
				Next = info.Next
			};
			value = vkPipelineRenderingCreateInfo;
			info.Next = _renderingCreateInfoPtr;
			// A null render pass is used because the attachments come from the chained rendering
			// info instead.
			info.RenderPass = VkRenderPass.NullHandle;
			info.MultisampleState = Presets.Multisample.None;
			info.ViewportState = _renderer.ViewportState;
		}

		public void Dispose()
		{
			_colorFormatPtr.Dispose();
			_renderingCreateInfoPtr.Dispose();
		}
	}

	private const string VERT_PATH = "Content/Core/Shaders/PostProcess/screenspace_quad.vert";

	private const string FRAG_PATH = "Content/Core/Shaders/PostProcess/hdr_present.frag";

	/// <summary>
	/// Sent to the fragment shader as a push constant, so these numeric values are part of that
	/// interface.
	/// </summary>
	private enum OutputFormat : uint
	{
		Scrgb = 0u,
		Hdr10 = 1u
	}

	/// <summary>
	/// With Pack = 1 this is 8 bytes: a float followed by a uint, pushed at offset zero.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	private struct PushConstants
	{
		public float PaperWhiteNits;

		public OutputFormat Format;
	}

	private readonly Core.Renderer _renderer;

	private readonly VkSampler _sampler;

	private readonly DescriptorPoolEx _descriptorPool;

	private readonly SimpleGraphicsPipeline _pipeline;

	private readonly SwapchainRenderingInfo _swapchainRendering;

	/// <summary>
	/// Undefined, the default, means no pipeline has been built yet, which is what `EnsurePipeline`
	/// checks to decide whether to load shaders.
	/// </summary>
	private VkFormat _pipelineFormat;

	private RenderTarget? _sceneTarget;

	private readonly PtrOwner<VkRenderingAttachmentInfo> _colorInfoPtr;

	private bool _sceneTargetChanged;

	/// <summary>
	/// Starts at 0; any other UI image generation on the renderer forces the descriptor set to be
	/// rebuilt.
	/// </summary>
	private int _boundUiGeneration;

	public void Rebuild()
	{
		if (!Render.HdrOutput.Active)
		{
			if (_sceneTarget != null)
			{
				// Waits for the device so the GPU has stopped using the scene target before it is
				// disposed.
				_renderer.Device.WaitIdle();
				_sceneTarget.Dispose();
				_sceneTarget = null;
				_sceneTargetChanged = true;
			}
		}
		else
		{
			GetSceneTarget();
			EnsurePipeline();
		}
	}

	private void EnsurePipeline()
	{
		VkFormat targetFormat = _renderer.SwapchainFormat;
		// The pipeline is only rebuilt when the swapchain format differs from the format it was
		// built for.
		if (targetFormat == _pipelineFormat)
		{
			return;
		}
		if (_pipelineFormat == VkFormat.Undefined)
		{
			_pipeline.SetShaderFromFile(_renderer.Device, "Content/Core/Shaders/PostProcess/screenspace_quad.vert", VkShaderStageFlags.Vertex);
			_pipeline.SetShaderFromFile(_renderer.Device, "Content/Core/Shaders/PostProcess/hdr_present.frag", VkShaderStageFlags.Fragment);
		}
		else
		{
			// Shaders are already loaded at this point; waiting idle keeps in-flight frames from
			// using the old pipeline while it is recreated.
			_renderer.Device.WaitIdle();
		}
		_swapchainRendering.Format = targetFormat;
		_pipeline.RecreatePipeline(_swapchainRendering);
		_pipelineFormat = targetFormat;
	}

	public unsafe void Record(CommandBuffer commandBuffer, FrameResources frame, bool hasScene)
	{
		if (!Render.HdrOutput.Active)
		{
			return;
		}
		using GpuRegion gpuRegion = commandBuffer.TagRegion(GpuTag.HdrPresent);
		EnsurePipeline();
		RenderTarget sceneTarget = GetSceneTarget();
		// With no scene drawn this frame, the scene target is cleared to zero so the shader
		// samples black instead of stale contents.
		if (!hasScene)
		{
			sceneTarget.BeginRendering(commandBuffer, new VkClearValue { Color = new VkClearColorValue() }, new VkClearValue(), VkAttachmentLoadOp.Clear, VkAttachmentLoadOp.Clear);
			sceneTarget.EndRendering(commandBuffer);
		}
		// Descriptors point at specific image views, so they are rebuilt after the scene target is
		// recreated or resized, or after the UI image is replaced.
		if (_sceneTargetChanged || _renderer.HdrUiImageGeneration != _boundUiGeneration)
		{
			_pipeline.SetTexture(0, sceneTarget.ColorImage.ImageView, _sampler, VkDescriptorType.CombinedImageSampler, VkImageLayout.ShaderReadOnlyOptimal, VkShaderStageFlags.Fragment);
			_pipeline.SetTexture(1, _renderer.HdrUiImageView, _sampler, VkDescriptorType.CombinedImageSampler, VkImageLayout.ShaderReadOnlyOptimal, VkShaderStageFlags.Fragment);
			_pipeline.RecreateDescriptorSet(_descriptorPool);
			_sceneTargetChanged = false;
			_boundUiGeneration = _renderer.HdrUiImageGeneration;
		}
		VkImageSubresourceRange subresourceRange = new VkImageSubresourceRange
		{
			AspectMask = VkImageAspectFlags.Color,
			LevelCount = 1,
			LayerCount = 1
		};
		// The first barrier makes UI color writes visible to fragment-shader reads without
		// changing the layout. The second moves the swapchain image from Undefined, which discards
		// its old contents, to attachment layout.
		commandBuffer.PipelineBarrier(VkPipelineStageFlags.ColorAttachmentOutput, VkPipelineStageFlags.FragmentShader | VkPipelineStageFlags.ColorAttachmentOutput, VkDependencyFlags.None, default(ReadOnlySpan<VkMemoryBarrier>), default(ReadOnlySpan<VkBufferMemoryBarrier>), [new VkImageMemoryBarrier
		{
			OldLayout = VkImageLayout.ShaderReadOnlyOptimal,
			NewLayout = VkImageLayout.ShaderReadOnlyOptimal,
			Image = _renderer.HdrUiImage,
			SubresourceRange = subresourceRange,
			SrcAccessMask = VkAccessFlags.ColorAttachmentWrite,
			DstAccessMask = VkAccessFlags.ShaderRead,
			SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
			DstQueueFamilyIndex = Vk.QueueFamilyIgnored
		}, new VkImageMemoryBarrier
		{
			OldLayout = VkImageLayout.Undefined,
			NewLayout = VkImageLayout.ColorAttachmentOptimal,
			Image = frame.ColorImage,
			SubresourceRange = subresourceRange,
			SrcAccessMask = VkAccessFlags.None,
			DstAccessMask = VkAccessFlags.ColorAttachmentWrite,
			SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
			DstQueueFamilyIndex = Vk.QueueFamilyIgnored
		}]);
		VkExtent2D swapchainExtent = _renderer.SwapchainExtent;
		// Written into owned memory because `VkRenderingInfo` refers to it by pointer.
		ref VkRenderingAttachmentInfo value = ref _colorInfoPtr.Value;
		VkRenderingAttachmentInfo vkRenderingAttachmentInfo = new VkRenderingAttachmentInfo
		{
			ImageView = frame.ColorImageView,
			ImageLayout = VkImageLayout.ColorAttachmentOptimal,
			LoadOp = VkAttachmentLoadOp.DontCare,
			StoreOp = VkAttachmentStoreOp.Store
		};
		value = vkRenderingAttachmentInfo;
		VkRenderingInfo renderingInfo = new VkRenderingInfo
		{
			RenderArea = new VkRect2D(swapchainExtent),
			LayerCount = 1,
			ColorAttachmentCount = 1,
			ColorAttachments = _colorInfoPtr
		};
		commandBuffer.BeginRendering(ref renderingInfo);
		commandBuffer.SetViewport(0, [new VkViewport
		{
			Width = swapchainExtent.Width,
			Height = swapchainExtent.Height,
			MaxDepth = 1f
		}]);
		commandBuffer.SetScissor(0, [new VkRect2D(swapchainExtent)]);
		_pipeline.BindToCommandBuffer(commandBuffer);
		PushConstants pushConstants = new PushConstants
		{
			PaperWhiteNits = Render.HdrOutput.PaperWhiteNits,
			Format = ((Render.HdrOutput.ActiveFormat == Render.HdrFormat.Hdr10) ? OutputFormat.Hdr10 : OutputFormat.Scrgb)
		};
		commandBuffer.PushConstants(_pipeline.PipelineLayout, VkShaderStageFlags.Fragment, ByteSize.Zero, pushConstants);
		// Issues four vertices for the screen-space quad shader, covering the full render area,
		// which is why the load op can be DontCare.
		commandBuffer.Draw(4);
		commandBuffer.EndRendering();
		// After drawing, the swapchain image is moved to the present layout.
		commandBuffer.PipelineBarrier(VkPipelineStageFlags.ColorAttachmentOutput, VkPipelineStageFlags.BottomOfPipe, VkDependencyFlags.None, default(ReadOnlySpan<VkMemoryBarrier>), default(ReadOnlySpan<VkBufferMemoryBarrier>), [new VkImageMemoryBarrier
		{
			OldLayout = VkImageLayout.ColorAttachmentOptimal,
			NewLayout = VkImageLayout.PresentSrcKHR,
			Image = frame.ColorImage,
			SubresourceRange = subresourceRange,
			SrcAccessMask = VkAccessFlags.ColorAttachmentWrite,
			DstAccessMask = VkAccessFlags.None,
			SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
			DstQueueFamilyIndex = Vk.QueueFamilyIgnored
		}]);
	}

	/// <summary>
	/// Other pipelines call this so they render into the HDR scene target while HDR output is
	/// active, and into the renderer's own target otherwise.
	/// </summary>
	public void SetupGraphicsPipeline(ref VkGraphicsPipelineCreateInfo info)
	{
		if (Render.HdrOutput.Active)
		{
			GetSceneTarget().SetupGraphicsPipeline(ref info);
		}
		else
		{
			((IRenderPassInfo)_renderer).SetupGraphicsPipeline(ref info);
		}
	}

	public RenderTarget GetSceneTarget()
	{
		VkExtent2D swapchainExtent = _renderer.SwapchainExtent;
		// Example: if the swapchain goes from 1920x1080 to 2560x1440, the target is rebuilt after
		// a device wait and flagged as changed.
		if (_sceneTarget == null)
		{
			_sceneTarget = new RenderTarget(_renderer, "HDR Scene", swapchainExtent, VkFormat.R16G16B16A16Sfloat, VkFormat.Undefined);
			_sceneTargetChanged = true;
		}
		else if (_sceneTarget.Extent.Width != swapchainExtent.Width || _sceneTarget.Extent.Height != swapchainExtent.Height)
		{
			_renderer.Device.WaitIdle();
			_sceneTarget.Rebuild(swapchainExtent.Width, swapchainExtent.Height);
			_sceneTargetChanged = true;
		}
		return _sceneTarget;
	}

	public void Dispose()
	{
		_sceneTarget?.Dispose();
		// The descriptor set is freed before its pool is destroyed.
		_pipeline.FreeDescriptorSet(_descriptorPool);
		_pipeline.Dispose();
		_renderer.Device.DestroyDescriptorPool(_descriptorPool);
		_swapchainRendering.Dispose();
		_colorInfoPtr.Dispose();
	}
}
