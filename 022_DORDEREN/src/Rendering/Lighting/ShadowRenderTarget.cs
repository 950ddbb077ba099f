/*
 * Owns a square shadow map of Size by Size texels with LayerCount layers, made of a depth image, a
 * colour image, or both, chosen by the technique config. The texture mode decides how layers are
 * reached: one layer, a separate view per layer rendered one at a time, or a full-array view drawn
 * in one multiview pass through a view mask. BeginRendering and EndRendering bracket dynamic
 * rendering with barriers, moving images into attachment layouts and then into sampled-read
 * layouts. SetupGraphicsPipeline patches a pipeline create info with matching formats, view mask
 * and viewport state. It keeps the native structs that info points to alive until its next call or
 * Dispose.
 */
using Ellatix.Collections;
using Ellatix.Memory;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;

namespace DORDEREN.Rendering.Lighting;

public class ShadowRenderTarget : IDisposable, IRenderPassInfo
{
    private readonly IGlobalRenderSystem _renderSystem;
    public readonly string Name;
    public readonly int Size;
    public readonly int LayerCount;
    public readonly TextureMode Mode;
    public readonly IShadowTechniqueConfig TechniqueConfig;
    /// <summary>
    /// Set to the full mip-chain length when the config asks for one, otherwise 1. It is also 1
    /// when there is no colour image.
    /// </summary>
    public readonly int ColorMipLevels;

    public readonly RenderImage? Depth;
    public readonly RenderImage? Color;

    private DeviceEx _device => _renderSystem.DeviceContext.Device;

    public bool HasDepth => Depth != null;
    public ImageEx? DepthImage => Depth?.Texture.ImageEx;
    public ImageViewEx? DepthImageView => Depth?.Texture.ImageViewEx;
    public VkFormat DepthFormat => Depth?.Format ?? VkFormat.Undefined;
    public bool HasColor => Color != null;
    public ImageEx? ColorImage => Color?.Texture.ImageEx;
    public ImageViewEx? ColorImageView => Color?.Texture.ImageViewEx;
    public VkFormat ColorFormat => Color?.Format ?? VkFormat.Undefined;
    public bool HasStencil => Depth?.HasStencil ?? false;
    public bool IsDepthCompare => TechniqueConfig.Technique == ShadowTechnique.DepthCompare;

    /// <summary>
    /// The viewport depth range is set from this value once, in the constructor. BeginRendering
    /// reads the current value to pick the depth clear value.
    /// </summary>
    public bool ReverseZ { get; set; }

    /// <summary>
    /// Each list holds one entry covering the whole square. SetupGraphicsPipeline points the
    /// pipeline viewport state straight at these native lists, so they must outlive any pipeline
    /// info built from them.
    /// </summary>
    public NativeList<VkViewport> Viewports;
    public NativeList<VkRect2D> Scissors;

    public ShadowRenderTarget(IGlobalRenderSystem inRenderSystem, string inName, int inSize, int inLayers, TextureMode inMode, IShadowTechniqueConfig inConfig, bool inReverseZ = false)
    {
        _renderSystem = inRenderSystem;
        Name = inName;
        Size = inSize;
        LayerCount = inLayers;
        Mode = inMode;
        TechniqueConfig = inConfig;
        ReverseZ = inReverseZ;

        // At least one of the two formats must be present, or there would be nothing to render
        // into.
        if (inConfig is { ColorFormat: null, DepthFormat: null })
            throw new ArgumentException("ShadowRenderTarget must have a depth or color format.", nameof(inConfig));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inSize);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inLayers);

        // SingleLayer needs exactly one layer. The multiview limit keeps (1 << LayerCount) - 1,
        // the view mask, inside a positive int; 30 layers give 0x3FFFFFFF. PerLayerArray has no
        // extra bound.
        switch (inMode)
        {
            case TextureMode.SingleLayer:
                ArgumentOutOfRangeException.ThrowIfNotEqual(inLayers, 1);
                break;
            case TextureMode.MultiViewArray:
                ArgumentOutOfRangeException.ThrowIfGreaterThan(inLayers, 30);
                break;
        }

        var imageViewMode = GetRenderImageViewMode();
        var allocator = _renderSystem.Globals.Allocator;

        // Depth has a single mip level and is also sampled, so later passes can read it.
        if (inConfig.DepthFormat is { } depthFormat)
        {
            Depth = new RenderImage(new RenderImageCreateInfo
            {
                Name = Name + ".Depth",
                Allocator = allocator,
                Device = _device,
                Width = Size,
                Height = Size,
                Depth = 1,
                MipLevels = 1,
                ArrayLayers = LayerCount,
                Format = depthFormat,
                Usage = VkImageUsageFlags.DepthStencilAttachment | VkImageUsageFlags.Sampled,
                ViewMode = imageViewMode,
            });
        }
        else
        {
            Depth = null;
        }

        if (inConfig.ColorFormat is { } colorFormat)
        {
            // The mip count is floor(log2(Size)) + 1. For example, Size 1024 gives 11 levels and
            // Size 1000 gives 10.
            ColorMipLevels = inConfig.UseMipChain
                ? (int)(MathF.Floor(MathF.Log2(Size)) + 1)
                : 1;

            Color = new RenderImage(new RenderImageCreateInfo
            {
                Name = Name + ".Color",
                Allocator = allocator,
                Device = _device,
                Width = Size,
                Height = Size,
                Depth = 1,
                MipLevels = ColorMipLevels,
                ArrayLayers = LayerCount,
                Format = colorFormat,
                Usage = VkImageUsageFlags.ColorAttachment | VkImageUsageFlags.Sampled | inConfig.ExtraColorUsageFlags,
                ViewMode = imageViewMode,
            });
        }
        else
        {
            ColorMipLevels = 1;
            Color = null;
        }

        // With ReverseZ, MinDepth and MaxDepth are swapped, so near maps to 1 and far to 0.
        var rect = new VkExtent2D(inSize, inSize);
        Viewports = new NativeList<VkViewport>(1)
        {
            new VkViewport
            {
                X = 0,
                Y = 0,
                Width = inSize,
                Height = inSize,
                MinDepth = ReverseZ ? 1.0f : 0.0f,
                MaxDepth = ReverseZ ? 0.0f : 1.0f
            }
        };
        Scissors = new NativeList<VkRect2D>(1) { new(rect) };
    }

    /// <summary>
    /// Begins dynamic rendering into one layer (every layer at once for a multiview array). A
    /// clear sets depth to the far value (0 with reverse-Z, else 1) and colour to the technique's
    /// clear value; without it the earlier contents are loaded.
    /// </summary>
    public unsafe void BeginRendering(CommandBuffer inCmdBuffer, int inLayer, bool inClear)
    {
        // A multiview array is always addressed through index 0, because its full-array view and
        // barrier cover every layer.
        var layer = Mode == TextureMode.MultiViewArray ? 0 : inLayer;
        var loadOp = inClear ? VkAttachmentLoadOp.Clear : VkAttachmentLoadOp.Load;

        // Up to two barriers, one per existing image, are gathered on the stack and submitted
        // together before rendering starts.
        var barriers = new BarrierBatch(stackalloc VkImageMemoryBarrier2[2]);
        if (HasDepth)
            barriers.Add(Depth, ImageBarrierInfo.Presets.DepthStencilAttachmentReadWrite, layer);
        if (HasColor)
            barriers.Add(Color, ImageBarrierInfo.Presets.ColorAttachmentReadWrite, layer);
        barriers.SubmitAndFlush(inCmdBuffer);

        // The same attachment also serves as the stencil attachment when the depth format has
        // stencil.
        var depthAttachment = new VkRenderingAttachmentInfo
        {
            ImageView = HasDepth ? Depth.GetRenderView(layer) : default,
            ImageLayout = VkImageLayout.DepthStencilAttachmentOptimal,
            LoadOp = loadOp,
            StoreOp = VkAttachmentStoreOp.Store,
            ClearValue = new VkClearValue { DepthStencil = new VkClearDepthStencilValue { Depth = ReverseZ ? 0.0f : 1.0f } },
        };
        var colorAttachment = new VkRenderingAttachmentInfo
        {
            ImageView = HasColor ? Color.GetRenderView(layer) : default,
            ImageLayout = VkImageLayout.ColorAttachmentOptimal,
            LoadOp = loadOp,
            StoreOp = VkAttachmentStoreOp.Store,
            ClearValue = new VkClearValue { Color = TechniqueConfig.ColorClearValue },
        };

        // LayerCount stays 1 in multiview mode, where the view mask selects the layers; for
        // example, 6 layers give a mask of 63, binary 111111. Outside multiview the mask is 0 and
        // one layer is drawn.
        var renderingInfo = new VkRenderingInfo
        {
            RenderArea = new VkRect2D(new VkExtent2D(Size, Size)),
            LayerCount = 1,
            ViewMask = Mode != TextureMode.MultiViewArray ? 0 : (1 << LayerCount) - 1,
            ColorAttachmentCount = HasColor ? 1 : 0,
            ColorAttachments = HasColor ? &colorAttachment : null,
            DepthAttachment = HasDepth ? &depthAttachment : null,
            StencilAttachment = HasDepth && Depth.HasStencil ? &depthAttachment : null,
        };
        inCmdBuffer.BeginRendering(ref renderingInfo);
    }

    /// <summary>
    /// The layer should match the one passed to BeginRendering. After rendering ends, each image
    /// moves to a sampled-read state so later shading passes can read it.
    /// </summary>
    public void EndRendering(CommandBuffer inCmdBuffer, int inLayer = 0)
    {
        inCmdBuffer.EndRendering();

        var layer = Mode == TextureMode.MultiViewArray ? 0 : inLayer;

        var barriers = new BarrierBatch(stackalloc VkImageMemoryBarrier2[2]);
        if (HasDepth)
            barriers.Add(Depth, ImageBarrierInfo.Presets.DepthSampledReadVfc, layer);
        if (HasColor)
            barriers.Add(Color, ImageBarrierInfo.Presets.SampledReadVfc, layer);
        barriers.SubmitAndFlush(inCmdBuffer);
    }

    /// <summary>
    /// These own native copies of the structs, so pointers placed into the pipeline create info
    /// stay valid after SetupGraphicsPipeline returns.
    /// </summary>
    private PtrOwner<VkPipelineViewportStateCreateInfo>? _viewPortCreateInfoPtr;
    private PtrOwner<VkPipelineRenderingCreateInfo>? _renderingCreateInfoPtr;
    private PtrOwner<VkFormat>? _colorFormatPtr;

    public unsafe void SetupGraphicsPipeline(ref VkGraphicsPipelineCreateInfo inInfo)
    {
        // The viewport state is built on the first call and reused afterwards.
        _viewPortCreateInfoPtr ??= new PtrOwner<VkPipelineViewportStateCreateInfo>(new VkPipelineViewportStateCreateInfo
        {
            ViewportCount = (int)Viewports.Count,
            Viewports = Viewports.Ptr,
            ScissorCount = (int)Scissors.Count,
            Scissors = Scissors.Ptr
        });

        // The colour format and rendering info are rebuilt on each call and the previous ones
        // freed. A create info patched by an earlier call must therefore be used before the next
        // call.
        _colorFormatPtr?.Dispose();
        _colorFormatPtr = HasColor ? new(Color.Format) : null;

        var viewMask = Mode != TextureMode.MultiViewArray ? 0 : (1 << LayerCount) - 1;
        _renderingCreateInfoPtr?.Dispose();
        _renderingCreateInfoPtr =
            new PtrOwner<VkPipelineRenderingCreateInfo>(new VkPipelineRenderingCreateInfo
            {
                ColorAttachmentCount = HasColor ? 1 : 0,
                ColorAttachmentFormats = HasColor ? _colorFormatPtr : null,
                DepthAttachmentFormat = HasDepth ? Depth.Format : VkFormat.Undefined,
                StencilAttachmentFormat = HasDepth && Depth.HasStencil ? Depth.Format : VkFormat.Undefined,
                ViewMask = viewMask,
            });

        // Puts the rendering info at the front of the existing pNext chain and keeps whatever was
        // already linked there.
        _renderingCreateInfoPtr.Value.Next = inInfo.Next;
        inInfo.Next = _renderingCreateInfoPtr;

        inInfo.ViewportState = _viewPortCreateInfoPtr;
        inInfo.MultisampleState = Presets.Multisample.None;
    }

    /// <summary>
    /// Maps each texture mode to the image view layout it needs, and throws for any other value.
    /// </summary>
    private RenderImageViewMode GetRenderImageViewMode()
    {
        return Mode switch
        {
            TextureMode.SingleLayer => RenderImageViewMode.DefaultView,
            TextureMode.PerLayerArray => RenderImageViewMode.PerLayerViews,
            TextureMode.MultiViewArray => RenderImageViewMode.FullArrayView,
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// Does nothing when there is no depth image. In multiview mode the layer argument is replaced
    /// by 0, matching BeginRendering.
    /// </summary>
    public void TransitionDepthTo(CommandBuffer inCmdBuffer, ImageBarrierInfo inState, int layer = 0)
    {
        if (!HasDepth) return;
        var actualLayer = Mode == TextureMode.MultiViewArray ? 0 : layer;
        inCmdBuffer.PipelineBarrier2(Depth, inState, actualLayer);
    }

    public void TransitionColorTo(CommandBuffer inCmdBuffer, ImageBarrierInfo inState, int inLayer = 0)
    {
        if (!HasColor) return;
        var actualLayer = Mode == TextureMode.MultiViewArray ? 0 : inLayer;
        inCmdBuffer.PipelineBarrier2(Color, inState, actualLayer);
    }

    /// <summary>
    /// Frees the native pipeline structs first, then the images, then the viewport and scissor
    /// lists they pointed into.
    /// </summary>
    public void Dispose()
    {
        _viewPortCreateInfoPtr?.Dispose();
        _renderingCreateInfoPtr?.Dispose();
        _colorFormatPtr?.Dispose();

        Color?.Dispose();
        Depth?.Dispose();

        Viewports.Dispose();
        Scissors.Dispose();
    }

    /// <summary>
    /// PerLayerArray renders each layer in its own pass through a per-layer view. MultiViewArray
    /// renders all layers in one pass.
    /// </summary>
    public enum TextureMode
    {
        SingleLayer,
        PerLayerArray,
        MultiViewArray,
    }
}
