/*
 * Wraps a Vulkan image as a render target. It checks its creation settings, derives aspect and
 * usage flags from the format, caches extra image views, and tracks a CPU-side layout, access and
 * stage state used to build pipeline barriers. The constructor validates the create info first;
 * CreateTexture then allocates the texture and resets every tracked state to Undefined. GetView
 * and GetRenderView create views on first request and keep them in two dictionaries, which Rebuild
 * and Dispose destroy before the texture. CreateBarrier compares the stored state with a requested
 * one, fills a VkImageMemoryBarrier2 when one is needed, and by default records the new state;
 * ViewMode decides whether one state or one per layer is kept.
 */
using System;
using System.Collections.Generic;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;

namespace DORDEREN.Rendering;

/// <summary>
/// Logical render target image with CPU-visible state tracking and cached image views.
/// This class does not record commands.
/// </summary>
public sealed class RenderImage : IRenderImage, IImageView, IImageSubresourceRange, IDisposable
{
	private readonly DeviceEx _device;
	private readonly IImageAllocator _allocator;
	private readonly VkFormat _format;
	private readonly VkImageUsageFlags _usage;
	private readonly VkImageCreateFlags _createFlags;
	/// <summary>
	/// Creation parameters are kept so CreateTexture can recreate the texture identically when
	/// Rebuild changes only width and height.
	/// </summary>
	private readonly int _depth;
	private readonly int _mipLevels;
	private readonly int _arrayLayers;
	private bool _disposed;
	/// <summary>
	/// Changes only in Rebuild, and only when the size actually differs.
	/// </summary>
	private int _generation;

	/// <summary>
	/// Any of these bits in the old or new access mask makes CreateBarrier emit a barrier even when
	/// both states are identical, so two consecutive writes to the same image are still ordered.
	/// </summary>
	private const VkAccessFlags2 WriteAccessMask =
		VkAccessFlags2.ShaderWrite |
		VkAccessFlags2.ColorAttachmentWrite |
		VkAccessFlags2.DepthStencilAttachmentWrite |
		VkAccessFlags2.TransferWrite |
		VkAccessFlags2.HostWrite |
		VkAccessFlags2.MemoryWrite |
		VkAccessFlags2.ShaderStorageWrite;

	/// <summary>
	/// Logical debug/renderer name.
	/// Also used as the prefix for GPU debug names.
	/// </summary>
	public string Name { get; }

	/// <summary>
	/// Logical render image kind.
	/// </summary>
	public RenderImageKind Kind { get; }

	/// <summary>
	/// View ownership mode.
	/// </summary>
	public RenderImageViewMode ViewMode { get; }

	/// <summary>
	/// Backing Vulkan image handle.
	/// </summary>
	public VkImage Image => Texture.Image;

	/// <summary>
	/// Default image view.
	/// </summary>
	public VkImageView ImageView => Texture.ImageView;

	/// <summary>
	/// Full-image subresource range with format-derived aspect mask.
	/// Useful for generic barrier checks.
	/// </summary>
	public VkImageSubresourceRange SubresourceRange => Texture.SubresourceRange;

	/// <summary>
	/// Width, height, and depth extent.
	/// </summary>
	public VkExtent3D Extent => Texture.Extent;

	/// <summary>
	/// External image format.
	/// </summary>
	public VkFormat Format => Texture.Format;

	/// <summary>
	/// Multisampling sample count of this image.
	/// </summary>
	public VkSampleCountFlags Samples { get; }

	/// <summary>
	/// Width, Height and Depth read the current Texture, so after Rebuild they report the new size.
	/// </summary>
	public int Width => Texture.Width;

	public int Height => Texture.Height;

	public int Depth => Texture.Depth;

	/// <summary>
	/// Required mip level property name by the renderer.
	/// Backed by the underlying texture's mipmap count.
	/// </summary>
	public int MipLevels => Texture.MipMapCount;

	/// <summary>
	/// Required array layer property name by the renderer.
	/// Backed by the underlying texture's array layer count.
	/// For cubemaps this is the number of cubemaps, not 6 * cubemaps.
	/// </summary>
	public int ArrayLayers => Texture.ArrayLayerCount;

	/// <summary>
	/// Incremented when the underlying image and cached views are recreated.
	/// Descriptor managers can use this to know that descriptors must be updated.
	/// </summary>
	public int Generation => _generation;

	/// <summary>
	/// Aspect mask derived from format.
	/// </summary>
	public VkImageAspectFlags AspectMask { get; }

	/// <summary>
	/// IsColor needs an exact Color mask, so combined depth/stencil formats are not color, while
	/// IsDepth is true for both depth-only and depth/stencil formats.
	/// </summary>
	public bool IsColor => AspectMask == VkImageAspectFlags.Color;

	public bool IsDepth => (AspectMask & VkImageAspectFlags.Depth) != 0;

	public bool HasStencil => (AspectMask & VkImageAspectFlags.Stencil) != 0;

	/// <summary>
	/// Number of physical array layers required inside the texture.
	/// Cubemaps use 6 layers per cubemap internally.
	/// </summary>
	private int PhysicalLayerCount
	{
		get
		{
			// Example: a CubeMap with _arrayLayers = 2 needs 12 physical layers; Image3D is always
			// 1 because its third dimension lives in the extent, not in layers.
			return Kind switch
			{
				RenderImageKind.Image2D => _arrayLayers,
				RenderImageKind.Image3D => 1,
				RenderImageKind.CubeMap => _arrayLayers * 6,
				_ => throw new ArgumentOutOfRangeException()
			};
		}
	}

	/// <summary>
	/// Holds one entry per layer in PerLayerViews mode, otherwise a single entry for the whole
	/// image; CreateTexture replaces the whole array.
	/// </summary>
	private ImageBarrierInfo[] _states = [];

	/// <summary>
	/// Set by CreateTexture during construction and replaced by Rebuild, so Image and ImageView
	/// values fetched before a Rebuild belong to the disposed texture; Generation tells consumers
	/// to fetch them again.
	/// </summary>
	public SimpleVkTexture Texture { get; private set; } = null!;

	// Separate views from the underlying texture.
	private readonly Dictionary<int, VkImageView> _layerViews = [];
	/// <summary>
	/// Keyed by (mip, layer); in FullArrayView the layer part is always 0 because one view spans
	/// every layer.
	/// </summary>
	private readonly Dictionary<(int MipLevel, int Layer), VkImageView> _renderViews = [];

	public RenderImage(in RenderImageCreateInfo inCreateInfo)
	{
		// Validation runs before any field is set, so a bad create info throws before any GPU
		// resource is allocated.
		ValidateCreateInfo(inCreateInfo);

		Name = inCreateInfo.Name;
		ViewMode = inCreateInfo.ViewMode;
		Kind = inCreateInfo.Kind;

		_device = inCreateInfo.Device;
		_allocator = inCreateInfo.Allocator;

		_format = inCreateInfo.Format;
		_depth = inCreateInfo.Depth;
		_mipLevels = inCreateInfo.MipLevels;
		_arrayLayers = inCreateInfo.ArrayLayers;

		// Computed before usage because EnsureUsageFlags picks color or depth/stencil attachment
		// bits from the aspect.
		AspectMask = GetAspectMask(_format);

		// The stored usage can contain more bits than the caller asked for; EnsureUsageFlags
		// decides which are added.
		_usage = EnsureUsageFlags(inCreateInfo, AspectMask);
		_createFlags = inCreateInfo.CreateFlags;

		Samples = inCreateInfo.Samples;

		// Runs last because CreateTexture reads Name, Kind, Samples, _usage and the other fields
		// set above.
		CreateTexture(inCreateInfo.Width, inCreateInfo.Height);
	}

	/// <summary>
	/// Convenience helper for an externally owned color storage image.
	/// </summary>
	public static RenderImage CreateColorStorage(
		IVulkanContext inContext,
		string inName,
		VkExtent2D inExtent,
		VkFormat inFormat,
		int inMipLevels = 1,
		int inArrayLayers = 1,
		RenderImageViewMode inViewMode = RenderImageViewMode.DefaultView,
		VkImageCreateFlags inCreateFlags = default)
	{
		// Only Storage is requested; the constructor's EnsureUsageFlags may add attachment,
		// sampled and transfer bits depending on the format and sample count. Members not set here
		// keep RenderImageCreateInfo's defaults, which must still pass ValidateCreateInfo.
		var createInfo = new RenderImageCreateInfo
		{
			Name = inName,

			Device = inContext.Device,
			Allocator = inContext.Allocator,

			Width = inExtent.Width,
			Height = inExtent.Height,

			Format = inFormat,
			Usage = VkImageUsageFlags.Storage,

			MipLevels = inMipLevels,
			ArrayLayers = inArrayLayers,
			ViewMode = inViewMode,
			CreateFlags = inCreateFlags,
		};

		return new RenderImage(in createInfo);
	}

	/// <summary>
	/// Convenience helper for an externally owned 3D storage image.
	/// </summary>
	public static RenderImage CreateVolumeStorage(
		IVulkanContext inContext,
		string inName,
		VkExtent3D inExtent,
		VkFormat inFormat,
		int inMipLevels = 1)
	{
		// For Image3D, validation requires Depth > 1, one array layer and DefaultView, and a 3D
		// color image receives no ColorAttachment bit.
		var createInfo = new RenderImageCreateInfo
		{
			Name = inName,

			Device = inContext.Device,
			Allocator = inContext.Allocator,

			Width = inExtent.Width,
			Height = inExtent.Height,
			Depth = inExtent.Depth,

			Format = inFormat,
			Usage = VkImageUsageFlags.Storage,

			MipLevels = inMipLevels,

			Kind = RenderImageKind.Image3D,
		};

		return new RenderImage(in createInfo);
	}

	/// <summary>
	/// Allocates the texture over the full subresource range and resets the tracked states, so any
	/// previous contents count as undefined.
	/// </summary>
	private void CreateTexture(int inWidth, int inHeight)
	{
		Texture = new SimpleVkTexture(
			Name,
			_allocator,
			inWidth,
			inHeight,
			_depth,
			_format,
			_mipLevels,
			_arrayLayers,
			Kind == RenderImageKind.CubeMap,
			_usage,
			GetFullRange(),
			Samples,
			_createFlags);

		// Example: PerLayerViews with 4 layers tracks 4 states; DefaultView or FullArrayView with
		// 4 layers tracks 1.
		int stateCount = ViewMode == RenderImageViewMode.PerLayerViews ? _arrayLayers : 1;
		_states = new ImageBarrierInfo[stateCount];

		// Starting from Undefined makes the first barrier after creation or Rebuild transition
		// from the Undefined layout.
		for (int i = 0; i < _states.Length; ++i)
			_states[i] = ImageBarrierInfo.Presets.Undefined;
	}

	/// <summary>
	/// Views always reference the current Image and Format, so they must be destroyed before the
	/// texture is replaced.
	/// </summary>
	private VkImageView CreateView(VkImageViewType inViewType, VkImageSubresourceRange inRange, string inDebugName)
	{
		var createInfo = new VkImageViewCreateInfo
		{
			Image = Image,
			ViewType = inViewType,
			Format = Format,
			SubresourceRange = inRange,
		};

		return _device.CreateImageView(in createInfo);
	}

	public void Rebuild(int inWidth, int inHeight)
	{
		ThrowIfDisposed();

		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inWidth);
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inHeight);

		// 3D images are rejected because Rebuild has no depth argument.
		if (Kind == RenderImageKind.Image3D)
			throw new NotSupportedException("3D RenderImage cannot be rebuilt; its depth is fixed at creation.");

		// An unchanged size returns early and keeps views, tracked states and Generation as they
		// are.
		if (Width == inWidth && Height == inHeight)
			return;

		// Views are destroyed before the texture is disposed because they reference its image;
		// CreateTexture then resets every tracked state to Undefined.
		DestroyViews();
		Texture.Dispose();

		CreateTexture(inWidth, inHeight);

		// Lets descriptor users notice that every handle and view from this image must be fetched
		// again.
		++_generation;
	}

	private void DestroyViews()
	{
		foreach (var view in _renderViews.Values)
			DestroyView(view);

		_renderViews.Clear();

		foreach (var view in _layerViews.Values)
			DestroyView(view);

		_layerViews.Clear();
	}

	private void DestroyView(VkImageView inView)
	{
		// Null handles are skipped, so cached entries that hold no view are safe to pass here.
		if (inView.IsNotNull())
			_device.DestroyImageView(inView);
	}

	public void Dispose()
	{
		// A second Dispose does nothing; afterwards every method that calls ThrowIfDisposed throws
		// ObjectDisposedException.
		if (_disposed)
			return;

		DestroyViews();
		Texture.Dispose();

		_disposed = true;
	}

	/// <summary>
	/// Gets a view for sampled or storage usage.
	/// <para/>
	/// This method uses <see cref="ImageView"/> for the full image when possible,
	/// otherwise it lazily creates and caches a single-layer view.
	/// </summary>
	public VkImageView GetView(int inLayer = 0)
	{
		ThrowIfDisposed();
		ValidateLayer(inLayer);

		// Returns the texture's default view unless PerLayerViews is in use with more than one
		// layer; for example a 1-layer image in PerLayerViews mode still gets the default view.
		if (ViewMode != RenderImageViewMode.PerLayerViews || _arrayLayers <= 1)
			return ImageView;

		if (_layerViews.TryGetValue(inLayer, out var existingView))
			return existingView;

		// The view covers every mip level of one layer; cubemaps never reach here because
		// validation rejects PerLayerViews for them.
		VkImageView rangeView = CreateView(
			VkImageViewType.Image2D,
			GetSingleLayerRange(inLayer),
			$"{Name}.Layer{inLayer}.ImageView");

		// Cached until DestroyViews runs in Rebuild or Dispose.
		_layerViews.Add(inLayer, rangeView);

		return rangeView;
	}

	/// <summary>
	/// Attachment-only view for graphics rendering.
	/// <para/>
	/// Sampled usage and storage usage should use <see cref="GetView(int)"/>,
	/// which may be sparse and only exposes requested layers.
	/// </summary>
	public VkImageView GetRenderView(int inLayer = 0, int inMipLevel = 0)
	{
		ThrowIfDisposed();
		ValidateLayer(inLayer);
		// Both indices are checked against the logical counts even when the view mode ignores the
		// layer.
		ValidateMipLevel(inMipLevel);

		(int MipLevel, int Layer) cacheKey = ViewMode == RenderImageViewMode.FullArrayView
			? (inMipLevel, 0)
			: (inMipLevel, inLayer);

		// In FullArrayView the layer is not part of the key, so GetRenderView(3, 0) and
		// GetRenderView(0, 0) return the same array view.
		if (_renderViews.TryGetValue(cacheKey, out var existingView))
			return existingView;

		// Throws for 3D images and for cubemaps not in FullArrayView, before anything is created
		// or cached.
		GetRenderViewInfo(
			inLayer,
			inMipLevel,
			out VkImageViewType viewType,
			out VkImageSubresourceRange range);

		VkImageView view = CreateView(
			viewType,
			range,
			$"{Name}.Mip{inMipLevel}.Layer{cacheKey.Layer}.RenderView");

		_renderViews.Add(cacheKey, view);

		return view;
	}

	/// <summary>
	/// Each render view covers exactly one mip level, which is what a single attachment needs.
	/// </summary>
	private void GetRenderViewInfo(
		int inLayer,
		int inMipLevel,
		out VkImageViewType outViewType,
		out VkImageSubresourceRange outRange)
	{
		switch (Kind)
		{
		case RenderImageKind.Image2D:
			switch (ViewMode)
			{
			// In DefaultView the range always starts at layer 0, whatever layer was requested.
			case RenderImageViewMode.DefaultView:
				outViewType = VkImageViewType.Image2D;
				outRange = new VkImageSubresourceRange
				{
					AspectMask = AspectMask,
					BaseMipLevel = inMipLevel,
					LevelCount = 1,
					BaseArrayLayer = 0,
					LayerCount = 1,
				};
				break;

			case RenderImageViewMode.PerLayerViews:
				outViewType = VkImageViewType.Image2D;
				outRange = new VkImageSubresourceRange
				{
					AspectMask = AspectMask,
					BaseMipLevel = inMipLevel,
					LevelCount = 1,
					BaseArrayLayer = inLayer,
					LayerCount = 1,
				};
				break;

			// Exposes every physical layer at one mip as a 2D array, for layered rendering.
			case RenderImageViewMode.FullArrayView:
				outViewType = VkImageViewType.Image2DArray;
				outRange = new VkImageSubresourceRange
				{
					AspectMask = AspectMask,
					BaseMipLevel = inMipLevel,
					LevelCount = 1,
					BaseArrayLayer = 0,
					LayerCount = PhysicalLayerCount,
				};
				break;

			default:
				throw new ArgumentOutOfRangeException();
			}

			break;

		case RenderImageKind.Image3D:
			throw new NotSupportedException("3D RenderImage cannot be an attachment.");

		// A cubemap is exposed as a plain 2D array of faces; for example one cubemap gives a
		// 6-layer view.
		case RenderImageKind.CubeMap:
			if (ViewMode == RenderImageViewMode.FullArrayView)
			{
				outViewType = VkImageViewType.Image2DArray;
				outRange = new VkImageSubresourceRange
				{
					AspectMask = AspectMask,
					BaseMipLevel = inMipLevel,
					LevelCount = 1,
					BaseArrayLayer = 0,
					LayerCount = PhysicalLayerCount,
				};

				break;
			}

			throw new NotSupportedException(
				"Cubemap attachment views require explicit face handling or FullArrayView.");

		default:
			throw new ArgumentOutOfRangeException();
		}
	}

	/// <summary>
	/// Range covering only one full-resolution layer.
	/// </summary>
	public VkImageSubresourceRange GetSingleLayerRange(int inLayer)
	{
		// Cubemaps are rejected before the layer is checked.
		if (Kind == RenderImageKind.CubeMap)
			throw new NotSupportedException("Cubemap layer ranges require explicit cube-face handling.");

		ValidateLayer(inLayer);

		// Covers all mip levels of the layer, so barriers built from it transition the whole mip
		// chain of that layer.
		return new VkImageSubresourceRange
		{
			AspectMask = AspectMask,
			BaseMipLevel = 0,
			LevelCount = _mipLevels,
			BaseArrayLayer = inLayer,
			LayerCount = 1,
		};
	}

	/// <summary>
	/// Used both to create the texture and for barriers outside PerLayerViews; example: 2 cubemaps
	/// with 5 mips cover layers 0 to 11 and levels 0 to 4.
	/// </summary>
	public VkImageSubresourceRange GetFullRange()
	{
		return new VkImageSubresourceRange
		{
			AspectMask = AspectMask,
			BaseMipLevel = 0,
			LevelCount = _mipLevels,
			BaseArrayLayer = 0,
			LayerCount = PhysicalLayerCount,
		};
	}

	/// <summary>
	/// Consumer should also transition all mip levels when they intersect with the requested layer.
	/// </summary>
	public ImageBarrierInfo GetState(int inLayer = 0)
	{
		ThrowIfDisposed();
		// Outside PerLayerViews the layer argument is ignored and the single shared state is
		// returned.
		return _states[GetStateIndex(inLayer)];
	}

	/// <summary>
	/// Creates a full barrier between the saved old state and the requested new state.
	/// </summary>
	public bool CreateBarrier(
		ImageBarrierInfo inNewState,
		out VkImageMemoryBarrier2 outBarrier,
		int inLayer = 0,
		bool inForceBarrier = false,
		bool inSyncState = true)
	{
		ThrowIfDisposed();

		int stateIndex = GetStateIndex(inLayer);

		ImageBarrierInfo oldState = _states[stateIndex];
		// Normalizing first makes a depth-only versus depth/stencil layout choice compare equal to
		// the stored state.
		ImageBarrierInfo newState = NormalizeState(inNewState);

		// Example: old and new both a read-only sampled state gives no barrier; the same state
		// with ShaderWrite in either mask still gives one.
		bool needsBarrier =
			inForceBarrier ||
			!StatesEqual(oldState, newState) ||
			HasWriteAccess(oldState) ||
			HasWriteAccess(newState);

		if (!needsBarrier)
		{
			outBarrier = default;
			return false;
		}

		// Both queue families are ignored, so the barrier never transfers queue ownership.
		outBarrier = new VkImageMemoryBarrier2
		{
			SrcStageMask = oldState.StageMask,
			SrcAccessMask = oldState.AccessMask,
			DstStageMask = newState.StageMask,
			DstAccessMask = newState.AccessMask,
			OldLayout = oldState.Layout,
			NewLayout = newState.Layout,
			SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
			DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
			Image = Image,
			SubresourceRange = GetTransitionRange(inLayer),
		};

		// With inSyncState false the caller gets the barrier without committing it, and the next
		// call still starts from the same old state.
		if (inSyncState)
			_states[stateIndex] = newState;

		return true;
	}

	/// <summary>
	/// Overwrites the tracked state without recording any barrier.
	/// Used when the caller owns explicit barriers and only requests the shared view.
	/// </summary>
	public void OverwriteState(ImageBarrierInfo inState, int inLayer = 0)
	{
		ThrowIfDisposed();
		// Normalized like CreateBarrier's input so later comparisons stay consistent.
		_states[GetStateIndex(inLayer)] = NormalizeState(inState);
	}

	/// <summary>
	/// Rewrites depth layouts to match the format's aspects; non-depth images pass through
	/// unchanged.
	/// </summary>
	private ImageBarrierInfo NormalizeState(ImageBarrierInfo inState)
	{
		if (!IsDepth)
			return inState;

		// Example: D32Sfloat asked for DepthStencilAttachmentOptimal becomes
		// DepthAttachmentOptimal; D24UnormS8Uint asked for DepthAttachmentOptimal becomes
		// DepthStencilAttachmentOptimal.
		VkImageLayout layout = inState.Layout switch
		{
			VkImageLayout.DepthStencilAttachmentOptimal when !HasStencil => VkImageLayout.DepthAttachmentOptimal,
			VkImageLayout.DepthStencilReadOnlyOptimal when !HasStencil => VkImageLayout.DepthReadOnlyOptimal,
			VkImageLayout.DepthAttachmentOptimal when HasStencil => VkImageLayout.DepthStencilAttachmentOptimal,
			VkImageLayout.DepthReadOnlyOptimal when HasStencil => VkImageLayout.DepthStencilReadOnlyOptimal,
			_ => inState.Layout
		};

		// Returns the original value when the layout is unchanged.
		return layout == inState.Layout ? inState : new ImageBarrierInfo(layout, inState.AccessMask, inState.StageMask);
	}
	private static bool StatesEqual(ImageBarrierInfo inA, ImageBarrierInfo inB)
	{
		return
			inA.Layout == inB.Layout &&
			inA.AccessMask == inB.AccessMask &&
			inA.StageMask == inB.StageMask;
	}

	private static bool HasWriteAccess(ImageBarrierInfo inState)
	{
		return (inState.AccessMask & WriteAccessMask) != 0;
	}

	private VkImageSubresourceRange GetTransitionRange(int inLayer)
	{
		// In PerLayerViews the barrier covers one layer with all its mips; otherwise it covers the
		// whole image.
		return ViewMode == RenderImageViewMode.PerLayerViews
			? GetSingleLayerRange(inLayer)
			: GetFullRange();
	}
	
	private int GetStateIndex(int inLayer)
	{
		// Only PerLayerViews checks the layer; the other modes map every layer to index 0 without
		// checking it.
		return ViewMode switch
		{
			RenderImageViewMode.DefaultView => 0,
			RenderImageViewMode.FullArrayView => 0,
			RenderImageViewMode.PerLayerViews => ValidateAndReturnLayer(inLayer),
			_ => throw new ArgumentOutOfRangeException(),
		};
	}

	/// <summary>
	/// Checks run in order: name, device and allocator, positive sizes, a defined format, aspect,
	/// then kind, view mode and multisampling.
	/// </summary>
	private static void ValidateCreateInfo(RenderImageCreateInfo inCreateInfo)
	{
		if (string.IsNullOrEmpty(inCreateInfo.Name))
			throw new ArgumentException(
				"Name must not be null or empty.",
				nameof(inCreateInfo));

		ArgumentNullException.ThrowIfNull(inCreateInfo.Allocator,	nameof(inCreateInfo.Allocator));
		ArgumentNullException.ThrowIfNull(inCreateInfo.Device,		nameof(inCreateInfo.Device));

		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inCreateInfo.Width,		nameof(inCreateInfo.Width));
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inCreateInfo.Height,		nameof(inCreateInfo.Height));
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inCreateInfo.Depth,		nameof(inCreateInfo.Depth));
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inCreateInfo.MipLevels,	nameof(inCreateInfo.MipLevels));
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inCreateInfo.ArrayLayers,	nameof(inCreateInfo.ArrayLayers));

		if (inCreateInfo.Format == VkFormat.Undefined)
			throw new ArgumentException(
				"RenderImage format must not be Undefined.",
				nameof(inCreateInfo));

		VkImageAspectFlags aspect = GetAspectMask(inCreateInfo.Format);

		// Stencil-only formats such as S8Uint are rejected here, so later code only sees color,
		// depth or depth/stencil.
		if (aspect == VkImageAspectFlags.Stencil)
			throw new NotSupportedException(
				"Stencil-only RenderImage is currently not supported by this renderer.");

		ValidateImageKind(inCreateInfo);
		ValidateViewMode(inCreateInfo);
		ValidateMultisampling(inCreateInfo);
	}

	/// <summary>
	/// Checks against the logical layer count, so for cubemaps the index counts cubemaps, not
	/// faces.
	/// </summary>
	private void ValidateLayer(int inLayer)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(inLayer);
		ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(inLayer, _arrayLayers);
	}

	private int ValidateAndReturnLayer(int inLayer)
	{
		ValidateLayer(inLayer);
		return inLayer;
	}

	private void ValidateMipLevel(int inMipLevel)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(inMipLevel);
		ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(inMipLevel, _mipLevels);
	}

	/// <summary>
	/// Ties Depth and ArrayLayers to the kind: 2D and cubemaps need Depth 1, 3D needs Depth above 1
	/// and one layer.
	/// </summary>
	private static void ValidateImageKind(RenderImageCreateInfo inCreateInfo)
	{
		switch (inCreateInfo.Kind)
		{
		case RenderImageKind.Image2D:
			if (inCreateInfo.Depth != 1)
				throw new ArgumentException(
					"2D RenderImage must have Depth == 1.",
					nameof(inCreateInfo));

			break;

		case RenderImageKind.Image3D:
			if (inCreateInfo.Depth <= 1)
				throw new ArgumentException(
					"3D RenderImage must have Depth > 1.",
					nameof(inCreateInfo));

			if (inCreateInfo.ArrayLayers != 1)
				throw new ArgumentException(
					"3D RenderImage must have exactly one array layer.",
					nameof(inCreateInfo));

			break;

		case RenderImageKind.CubeMap:
			if (inCreateInfo.Depth != 1)
				throw new ArgumentException(
					"Cubemap RenderImage must have Depth == 1.",
					nameof(inCreateInfo));

			break;

		default:
			throw new ArgumentOutOfRangeException(
				nameof(inCreateInfo),
				inCreateInfo.Kind,
				"Unsupported RenderImage kind.");
		}
	}

	/// <summary>
	/// 2D images accept any view mode; 3D allows only DefaultView and cubemaps anything but
	/// PerLayerViews.
	/// </summary>
	private static void ValidateViewMode(RenderImageCreateInfo inCreateInfo)
	{
		switch (inCreateInfo.Kind)
		{
		case RenderImageKind.Image2D:
			break;

		case RenderImageKind.Image3D:
			if (inCreateInfo.ViewMode != RenderImageViewMode.DefaultView)
				throw new NotSupportedException(
					"3D RenderImage supports DefaultView only; slice views would need their own " +
					"subresource range and tracked state.");

			break;

		case RenderImageKind.CubeMap:
			if (inCreateInfo.ViewMode == RenderImageViewMode.PerLayerViews)
				throw new NotSupportedException(
					"Cubemap per-layer render views require explicit cube-face handling.");

			break;

		default:
			throw new ArgumentOutOfRangeException(
				nameof(inCreateInfo),
				inCreateInfo.Kind,
				"Unsupported RenderImage kind.");
		}
	}


	private static void ValidateTransientUsage(
		VkImageUsageFlags inUsage,
		VkImageAspectFlags inAspect)
	{
		// EnsureUsageFlags returns before adding sampled and transfer bits for transient images,
		// so these bits can only come from the caller.
		if ((inUsage & (VkImageUsageFlags.TransferSrc | VkImageUsageFlags.TransferDst |
			VkImageUsageFlags.Sampled | VkImageUsageFlags.Storage)) != 0)
			throw new ArgumentException(
				"Transient RenderImage usage must be attachment-only. "+
				"Do not combine TransientAttachmentBit with sampled, storage, or transfer usage.");

		bool hasColorAttachment = (inUsage & VkImageUsageFlags.ColorAttachment) != 0;
		bool hasDepthStencilAttachment = (inUsage & VkImageUsageFlags.DepthStencilAttachment) != 0;

		// Attachment bits are already added by then, so this fires only for a 3D color image whose
		// caller did not request ColorAttachment.
		if (inAspect == VkImageAspectFlags.Color && !hasColorAttachment)
			throw new ArgumentException(
				"Transient color RenderImage must include ColorAttachmentBit.");

		if ((inAspect & (VkImageAspectFlags.Depth | VkImageAspectFlags.Stencil)) != 0 &&
			!hasDepthStencilAttachment)
		{
			throw new ArgumentException(
				"Transient depth/stencil RenderImage must include DepthStencilAttachmentBit.");
		}
	}

	private static void ValidateMultisampling(RenderImageCreateInfo inCreateInfo)
	{
		// Zero is checked separately because it is not Count1 and would otherwise reach the
		// multisample rules.
		if (inCreateInfo.Samples == 0)
			throw new ArgumentException("RenderImage sample count must not be zero.", nameof(inCreateInfo));

		if (inCreateInfo.Samples == VkSampleCountFlags.Count1)
			return;

		// Multisampled images must be 2D with a single mip level.
		if (inCreateInfo.MipLevels != 1)
			throw new NotSupportedException("Multisampled RenderImage must use exactly one mip level.");

		if (inCreateInfo.Kind == RenderImageKind.Image3D)
			throw new NotSupportedException("Multisampled 3D RenderImage is not supported.");

		if (inCreateInfo.Kind == RenderImageKind.CubeMap)
			throw new NotSupportedException("Multisampled cubemap RenderImage is not supported.");
	}

	/// <summary>
	/// Uses Name as the object name in the exception message.
	/// </summary>
	private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, Name);

	/// <summary>
	/// Example: a single-sampled 2D color image requesting Storage ends up with Storage,
	/// ColorAttachment, Sampled, TransferDst and TransferSrc; a 4-sample depth image gets only
	/// DepthStencilAttachment plus the caller's bits.
	/// </summary>
	private static VkImageUsageFlags EnsureUsageFlags(
		RenderImageCreateInfo inCreateInfo,
		VkImageAspectFlags inAspect)
	{
		VkImageUsageFlags usage = inCreateInfo.Usage;

		bool isColor = inAspect == VkImageAspectFlags.Color;

		bool isDepthStencil =
			(inAspect & VkImageAspectFlags.Depth) != 0 ||
			(inAspect & VkImageAspectFlags.Stencil) != 0;

		bool isTransient = (usage & VkImageUsageFlags.TransientAttachment) == VkImageUsageFlags.TransientAttachment;

		bool isMultisampled = inCreateInfo.Samples != VkSampleCountFlags.Count1;

		// 3D color images get no color attachment bit, matching GetRenderViewInfo, which refuses
		// attachment views for 3D.
		if (isColor && inCreateInfo.Kind != RenderImageKind.Image3D)
			usage |= VkImageUsageFlags.ColorAttachment;
		else if (isDepthStencil)
			usage |= VkImageUsageFlags.DepthStencilAttachment;

		// Transient images return here without sampled or transfer bits, after their usage is
		// checked.
		if (isTransient)
		{
			ValidateTransientUsage(usage, inAspect);
			return usage;
		}

		// Multisampled images are render attachments only.
		if (isMultisampled)
			return usage;

		usage |= VkImageUsageFlags.Sampled;
		usage |= VkImageUsageFlags.TransferDst;
		usage |= VkImageUsageFlags.TransferSrc;

		return usage;
	}

	/// <summary>
	/// Any format not listed falls through to Color.
	/// </summary>
	public static VkImageAspectFlags GetAspectMask(VkFormat inFormat)
	{
		return inFormat switch
		{
			VkFormat.Undefined => throw new ArgumentException(
				"Cannot determine image aspect for Undefined format.",
				nameof(inFormat)),

			VkFormat.S8Uint => VkImageAspectFlags.Stencil,

			VkFormat.D16Unorm or
			VkFormat.D32Sfloat or
			VkFormat.X8D24UnormPack32 => VkImageAspectFlags.Depth,

			VkFormat.D16UnormS8Uint or
			VkFormat.D24UnormS8Uint or
			VkFormat.D32SfloatS8Uint => VkImageAspectFlags.Depth | VkImageAspectFlags.Stencil,

			_ => VkImageAspectFlags.Color,
		};
	}
}
