/*
 * Wraps a single-mip, single-layer RenderImage whose size follows a viewport divided by a factor
 * and padded by a margin on each side. The constructor fixes the format, name and usage, then
 * calls Rebuild. Rebuild creates the image the first time and resizes it in place on later calls.
 * The view, image and size properties all forward to that image.
 */
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;
using System;

namespace DORDEREN.Rendering
{
public class FullScreenImage : IImageView, IImageSubresourceRange, IDisposable
{
	protected readonly DeviceEx _device;
	protected IImageAllocator _allocator;
	protected Viewport _viewport;
	protected RenderImage? _texture;

	private readonly VkImageUsageFlags _usage;

	public readonly VkFormat Format;
	public readonly string Name;

	public RenderImage Texture => _texture ?? throw new NullReferenceException(nameof(_texture));

	public VkImageView ImageView => Texture.ImageView;
	public VkImage Image => Texture.Image;
	public int Width => Texture.Width;
	public int Height => Texture.Height;
	public VkExtent3D Extent => Texture.Extent;
	public VkImageSubresourceRange SubresourceRange => Texture.SubresourceRange;

	public float DownscaleFactor { get; protected set; }
	public int Margin { get; protected set; }

	public FullScreenImage(DeviceEx device, IImageAllocator allocator, Viewport viewport,
		VkFormat format, string name = "FullScreenFrameBuffer", float downscale = 1, int margin = 0)
	{
		_device = device;
		_allocator = allocator;
		_viewport = viewport;
		Format = format;
		DownscaleFactor = downscale;
		Margin = margin;
		Name = name;
		_usage = BuildUsage(format);

		Rebuild();
	}

	/// <summary>
	/// Reads the viewport size when called, so it must run after the viewport changes. Null
	/// arguments keep the current factor and margin.
	/// </summary>
	public void Rebuild(float? downscale = null, int? margin = null)
	{
		if (downscale.HasValue)
			DownscaleFactor = downscale.Value;
		if (margin.HasValue)
			Margin = margin.Value;

		var extent = new VkExtent2D(
			CalculateDownscaledExtent(_viewport.Width, DownscaleFactor, Margin),
			CalculateDownscaledExtent(_viewport.Height, DownscaleFactor, Margin));

		if (_texture is null)
		{
			_texture = new RenderImage(new()
			{
				Name = Name,
				Allocator = _allocator,
				Device = _device,
				Width = extent.Width,
				Height = extent.Height,
				Depth = 1,
				MipLevels = 1,
				ArrayLayers = 1,
				Format = Format,
				Usage = _usage
			});
		}
		else
		{
			_texture.Rebuild(extent.Width, extent.Height);
		}
	}

	public void Dispose()
	{
		_texture?.Dispose();
	}

	public static int CalculateDownscaledExtent(int inExtent, float inFactor, int inMargin)
	{
		// Example: width 1920, factor 2 and margin 4 give 960 + 8 = 968. The int cast truncates,
		// so 1081 / 2 gives 540. The result never drops below 1.
		return Math.Max(1, (int)(inExtent / inFactor) + (inMargin * 2));
	}

	private static VkImageUsageFlags BuildUsage(VkFormat format)
	{
		const VkImageAspectFlags DepthStencil = VkImageAspectFlags.Depth | VkImageAspectFlags.Stencil;
		var aspect = RenderImage.GetAspectMask(format);
		// Depth or stencil formats get no usage flags here. Every other format is created with
		// Storage usage.
		return (aspect & DepthStencil) != 0 ? default : VkImageUsageFlags.Storage;
	}
}
}
