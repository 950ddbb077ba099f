/*
 * Owns the optional multisampled coverage image and the attachment formats for a pre-pass that can
 * render with alpha-to-coverage. The constructor and Rebuild create the R8Unorm image only when
 * more than one sample is requested. SyncFormats then copies the resulting colour format, the
 * depth format and the sample count into the nested Formats object, which later fills in pipeline
 * create infos for dynamic rendering. End closes a rendering scope on a command buffer, and
 * Rebuild and Dispose throw while a scope is open.
 */
using System;
using Ellatix.Memory;
using Ellatix.VulkanApi;
using RenderCore;

namespace DORDEREN.Rendering
{
public sealed class ClutterPrePass : IDisposable
{
	public const VkFormat A2CFormat = VkFormat.R8Unorm;

	private readonly IVulkanContext _context;
	private readonly VkFormat _depthFormat;

	/// <summary>
	/// Null when Samples is Count1. HasAlphaToCoverage and the colour format handed to pipelines
	/// both follow this field.
	/// </summary>
	private RenderImage? _a2cImage;
	private readonly Formats _formats;

	private bool _disposed;
	private bool _isRendering;

	public IRenderPassInfo PassInfo => _formats;

	public VkSampleCountFlags Samples { get; private set; }

	public bool HasAlphaToCoverage => _a2cImage is not null;

	public ClutterPrePass(IVulkanContext inContext, VkExtent2D inExtent, VkFormat inDepthFormat, VkSampleCountFlags inSamples)
	{
		_context = inContext;
		_depthFormat = inDepthFormat;
		_a2cImage = CreateA2CImage(inContext, inExtent, inSamples);

		_formats = new(inContext);
		Samples = inSamples;

		// Runs last because it reads _formats, Samples and the image, which are all set above.
		SyncFormats();
	}

	private static RenderImage? CreateA2CImage(IVulkanContext inContext, VkExtent2D inExtent, VkSampleCountFlags inSamples)
	{
		// Example: Count4 yields a 4-sample R8Unorm transient colour image at the given extent.
		// Count1 yields null, so the pass has no colour attachment at all.
		return inSamples is VkSampleCountFlags.Count1
				? null
				: TargetImage.CreateImage(
					inContext,
					"ClutterPrePass.AlphaToCoverage",
					inExtent,
					A2CFormat,
					inSamples,
					VkImageUsageFlags.ColorAttachment | VkImageUsageFlags.TransientAttachment);
	}

	private void SyncFormats()
	{
		_formats.Set(
			HasAlphaToCoverage ? A2CFormat : VkFormat.Undefined,
			_depthFormat,
			Samples);
	}

	public void Rebuild(VkExtent2D inExtent, VkSampleCountFlags inSamples)
	{
		ThrowIfDisposed();
		ThrowIfRendering();

		// The old image is disposed before its replacement is created. Samples is updated before
		// SyncFormats so that the formats match the new image.
		_a2cImage?.Dispose();
		_a2cImage = CreateA2CImage(_context, inExtent, inSamples);
		Samples = inSamples;

		SyncFormats();
	}

	public void End(CommandBuffer inCmdBuffer)
	{
		ThrowIfDisposed();

		if (!_isRendering)
			throw new InvalidOperationException("ClutterPrePass is not currently rendering.");

		inCmdBuffer.EndRendering();
		_isRendering = false;
	}

	private void ThrowIfDisposed()
	{
		ObjectDisposedException.ThrowIf(_disposed, nameof(ClutterPrePass));
	}

	private void ThrowIfRendering()
	{
		if (_isRendering)
			throw new InvalidOperationException("ClutterPrePass cannot be modified while rendering.");
	}

	public void Dispose()
	{
		// A second call returns at once. Disposing while a rendering scope is open throws and
		// leaves every resource alive.
		if (_disposed)
			return;

		ThrowIfRendering();

		_a2cImage?.Dispose();
		_a2cImage = null;
		_formats.Dispose();

		_disposed = true;
	}

	/// <summary>
	/// Keeps the values last passed to Set and owns the unmanaged structs that
	/// SetupGraphicsPipeline points a pipeline create info at.
	/// </summary>
	private sealed class Formats : IRenderPassInfo, IDisposable
	{
		private IVulkanContext _context;

		private VkFormat _colorFormat;
		private VkFormat _depthFormat;
		private VkSampleCountFlags _samples;

		private PtrOwner<VkFormat>? _colorFormatPtr;

		private readonly PtrOwner<VkPipelineRenderingCreateInfo> _renderingCreateInfoPtr;
		private readonly PtrOwner<VkPipelineMultisampleStateCreateInfo> _multisampleStatePtr;

		public Formats(IVulkanContext inContext)
		{
			_context = inContext;
			_renderingCreateInfoPtr = new PtrOwner<VkPipelineRenderingCreateInfo>(new VkPipelineRenderingCreateInfo());
			_multisampleStatePtr = new PtrOwner<VkPipelineMultisampleStateCreateInfo>(new VkPipelineMultisampleStateCreateInfo());
		}

		public void Set(VkFormat inColorFormat, VkFormat inDepthFormat, VkSampleCountFlags inSamples)
		{
			_colorFormat = inColorFormat;
			_depthFormat = inDepthFormat;
			_samples = inSamples;
		}

		/// <summary>
		/// Chains the pass's attachment formats (no colour attachment when there is no coverage
		/// image) and its sample count; the viewport is the renderer's.
		/// </summary>
		public unsafe void SetupGraphicsPipeline(ref VkGraphicsPipelineCreateInfo info)
		{
			// Each call replaces the colour-format pointer and overwrites the two owned structs in
			// place. A create info filled in earlier must therefore be consumed before the next
			// call or Dispose. The caller's existing Next chain is kept behind the rendering info,
			// and RenderPass is cleared so the pipeline uses dynamic rendering.
			_colorFormatPtr?.Dispose();
			_colorFormatPtr = new PtrOwner<VkFormat>(_colorFormat);
			bool hasColor = _colorFormat != VkFormat.Undefined;
			_renderingCreateInfoPtr.Value = new VkPipelineRenderingCreateInfo
			{
				ColorAttachmentCount = hasColor ? 1 : 0,
				ColorAttachmentFormats = hasColor ? _colorFormatPtr : null,
				DepthAttachmentFormat = _depthFormat,
				StencilAttachmentFormat = VkFormat.Undefined,
				Next = info.Next
			};
			_multisampleStatePtr.Value = new VkPipelineMultisampleStateCreateInfo { RasterizationSamples = _samples };
			info.Next = _renderingCreateInfoPtr;
			info.RenderPass = VkRenderPass.NullHandle;
			info.MultisampleState = _multisampleStatePtr;
			info.ViewportState = ((Core.Renderer)_context).ViewportState;
		}

		public void Dispose()
		{
			_colorFormatPtr?.Dispose();
			_colorFormatPtr = null;
			_renderingCreateInfoPtr.Dispose();
			_multisampleStatePtr.Dispose();
		}
	}
}
}
