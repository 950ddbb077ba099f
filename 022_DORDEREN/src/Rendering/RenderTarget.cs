/*
 * A render target owns up to one color and one depth image, plus an optional multisampled twin of
 * each that is resolved into it. Each image is wrapped in a TargetImage, and the two slots resolve
 * differently: color averages samples, depth takes the maximum. BeginRendering records barriers
 * and starts dynamic rendering. EndRendering stops it and moves the output images to their final
 * states. Between the two calls the `_isRendering` flag rejects a second begin, Rebuild and
 * Dispose. Rebuild changes size and sample count in place, and Dispose releases the images and the
 * native buffers the class holds.
 */
using System;
using Ellatix.Memory;
using Ellatix.VulkanApi;

using RenderCore;

namespace DORDEREN.Rendering;

public sealed partial class RenderTarget : IDisposable, IRenderPassInfo
{
    private readonly IVulkanContext _context;
    private TargetImage? _color;
    private TargetImage? _depth;
    /// <summary>
    /// When false, multisampled attachments are stored with DontCare, so only the resolved output
    /// keeps data after rendering.
    /// </summary>
    private readonly bool _preserveMultisampleAttachments;
    private PtrOwner<VkFormat>? _colorFormatPtr;
    private bool _disposed;
    private bool _isRendering;
    private const int ViewMask = 0;

    /// <summary>
    /// Native copies of Vulkan structs, released in Dispose.
    /// </summary>
    private PtrOwner<VkRenderingAttachmentInfo> _colorInfoPtr = new(new VkRenderingAttachmentInfo());
    private PtrOwner<VkRenderingAttachmentInfo> _depthInfoPtr = new(new VkRenderingAttachmentInfo());
    private PtrOwner<VkPipelineRenderingCreateInfo> _renderingCreateInfoPtr = new(new VkPipelineRenderingCreateInfo());
    private PtrOwner<VkPipelineMultisampleStateCreateInfo> _multisampleStatePtr = new(new VkPipelineMultisampleStateCreateInfo());

    public RenderTarget(
        IVulkanContext inContext,
        string inName,
        VkExtent2D inExtent,
        VkFormat inColorFormat,
        VkFormat inDepthFormat,
        int inMipLevels = 1,
        VkSampleCountFlags inSamples = VkSampleCountFlags.Count1,
        bool inPreserveMultisampleAttachments = true)
    {
        if (string.IsNullOrEmpty(inName))
        {
            throw new ArgumentException("RenderTarget name must not be null or empty.", nameof(inName));
        }

        // At least one slot must exist. A format of Undefined means that slot is left null.
        if (inColorFormat is VkFormat.Undefined && inDepthFormat is VkFormat.Undefined)
        {
            throw new ArgumentException("RenderTarget must have a color or depth format.");
        }

        _context = inContext;
        Name = inName;
        _preserveMultisampleAttachments = inPreserveMultisampleAttachments;
        // With Count1 samples the MSAA image is null, and the target renders straight into the
        // output image.
        _color = inColorFormat is not VkFormat.Undefined
               ? new TargetImage(
                   CreateColorImage(inContext, inName, inExtent, inColorFormat, inMipLevels),
                   CreateColorMsaa(inContext, inName, inExtent, inColorFormat, inSamples),
                   VkResolveModeFlags.Average)
               : null;
        _depth = inDepthFormat is not VkFormat.Undefined
               ? new TargetImage(
                   CreateDepthImage(inContext, inName, inExtent, inDepthFormat),
                   CreateDepthMsaa(inContext, inName, inExtent, inDepthFormat, inSamples),
                   VkResolveModeFlags.Max)
               : null;
    }

    public string Name { get; }

    // Public render target interface.
    public RenderImage? ColorImage => _color?.Output;
    public RenderImage? DepthImage => _depth?.Output;
    public RenderImage? ColorAttachment => _color?.Attachment;
    public RenderImage? DepthAttachment => _depth?.Attachment;
    public RenderImage? ColorMsaa => _color?.Msaa;
    public RenderImage? DepthMsaa => _depth?.Msaa;
    /// <summary>
    /// The output images share one size, so the color image is read first and the depth image is
    /// used for depth-only targets.
    /// </summary>
    public VkExtent2D Extent => _color?.Output is { } colorImage
                              ? new VkExtent2D(colorImage.Width, colorImage.Height)
                              : _depth?.Output is { } depthImage
                              ? new VkExtent2D(depthImage.Width, depthImage.Height)
                              : default;
    /// <summary>
    /// The color slot's sample count wins when both slots exist. With neither slot, the count falls
    /// back to Count1.
    /// </summary>
    public VkSampleCountFlags Samples => _color?.Samples
                                      ?? _depth?.Samples
                                      ?? VkSampleCountFlags.Count1;

    // Derived properties for Vulkan state.
    private VkFormat ColorFormat => _color is null ? VkFormat.Undefined : _color.Output.Format;
    private VkFormat DepthFormat => _depth is null ? VkFormat.Undefined : _depth.Output.Format;
    /// <summary>
    /// A combined depth/stencil format serves both aspects, so the stencil format equals the depth
    /// format only when the depth image has stencil.
    /// </summary>
    private VkFormat StencilFormat => _depth?.Output is { HasStencil: true }
                                    ? DepthFormat
                                    : VkFormat.Undefined;
    private int ColorAttachmentCount => _color is null ? 0 : 1;

    /// <summary>
    /// Single-sampled attachments are always stored, because they are the output itself. Example: a
    /// 4x color slot built with inPreserveMultisampleAttachments false gets DontCare.
    /// </summary>
    private VkAttachmentStoreOp GetStoreOp(TargetImage inSlot) =>
        inSlot.IsMultisampled && !_preserveMultisampleAttachments
            ? VkAttachmentStoreOp.DontCare
            : VkAttachmentStoreOp.Store;
    
    private static RenderImage CreateColorImage(IVulkanContext inContext, string inName, VkExtent2D inExtent, VkFormat inFormat, int inMipLevels) =>
        new(new RenderImageCreateInfo
        {
            Name = $"{inName}.Color",
            Allocator = inContext.Allocator,
            Device = inContext.Device,
            Width = inExtent.Width,
            Height = inExtent.Height,
            Format = inFormat,
            Usage = VkImageUsageFlags.ColorAttachment | VkImageUsageFlags.Storage | VkImageUsageFlags.Sampled,
            MipLevels = inMipLevels,
        });

    /// <summary>
    /// TransferDst lets ClearDepthImages clear this image outside a render pass.
    /// </summary>
    private static RenderImage CreateDepthImage(IVulkanContext inContext, string inName, VkExtent2D inExtent, VkFormat inFormat) =>
        new(new RenderImageCreateInfo
        {
            Name = $"{inName}.Depth",
            Allocator = inContext.Allocator,
            Device = inContext.Device,
            Width = inExtent.Width,
            Height = inExtent.Height,
            Format = inFormat,
            Usage = VkImageUsageFlags.DepthStencilAttachment
                  | VkImageUsageFlags.Sampled
                  | VkImageUsageFlags.TransferDst,
            MipLevels = 1,
            ArrayLayers = 1,
            ViewMode = RenderImageViewMode.DefaultView,
        });

    private static RenderImage? CreateColorMsaa(IVulkanContext inContext, string inName, VkExtent2D inExtent, VkFormat inFormat, VkSampleCountFlags inSamples) =>
        inSamples == VkSampleCountFlags.Count1
            ? null
            : TargetImage.CreateImage(
                inContext,
                ColorMsaaName(inName),
                inExtent,
                inFormat,
                inSamples,
                ColorMsaaUsage(inContext));

    private static RenderImage? CreateDepthMsaa(IVulkanContext inContext, string inName, VkExtent2D inExtent, VkFormat inFormat, VkSampleCountFlags inSamples) =>
        inSamples == VkSampleCountFlags.Count1
            ? null
            : TargetImage.CreateImage(
                inContext,
                DepthMsaaName(inName),
                inExtent,
                inFormat,
                inSamples,
                DepthMsaaUsage());

    private static string ColorMsaaName(string inName) =>
        $"{inName}.ColorMSAA";

    private static string DepthMsaaName(string inName) =>
        $"{inName}.DepthMSAA";

    /// <summary>
    /// Storage usage is requested only when the device reports the shaderStorageImageMultisample
    /// feature. TransferSrc allows copying out of the MSAA image.
    /// </summary>
    private static VkImageUsageFlags ColorMsaaUsage(IVulkanContext inContext) =>
        VkImageUsageFlags.ColorAttachment
        | (inContext.GetFeatures().ShaderStorageImageMultisample
            ? VkImageUsageFlags.Storage
            : VkImageUsageFlags.None)
        | VkImageUsageFlags.TransferSrc;

    private static VkImageUsageFlags DepthMsaaUsage() =>
        VkImageUsageFlags.DepthStencilAttachment
        | VkImageUsageFlags.Sampled
        | VkImageUsageFlags.TransferDst
        | VkImageUsageFlags.TransferSrc;

    // Public functions.
    public void Rebuild(int inWidth, int inHeight) =>
        Rebuild(inWidth, inHeight, Samples);

    /// <summary>
    /// The images are resized only when the requested size differs from Extent. The sample count is
    /// then updated on its own, so a same-size call can still switch MSAA on or off.
    /// </summary>
    public void Rebuild(int inWidth, int inHeight, VkSampleCountFlags inSamples)
    {
        ThrowIfDisposed();
        ThrowIfRendering();

        if (Extent.Width != inWidth || Extent.Height != inHeight)
        {
            _color?.Rebuild(inWidth, inHeight);
            _depth?.Rebuild(inWidth, inHeight);
        }

        Rebuild(inSamples);
    }

    public void Rebuild(VkSampleCountFlags inSamples)
    {
        ThrowIfDisposed();
        ThrowIfRendering();

        // An unchanged sample count returns early and keeps the current MSAA images.
        if (Samples == inSamples)
        {
            return;
        }

        _color?.SetSamples(_context, ColorMsaaName(Name), inSamples, ColorMsaaUsage(_context));
        _depth?.SetSamples(_context, DepthMsaaName(Name), inSamples, DepthMsaaUsage());
    }

    // Rendering interface.
    public void BeginRendering(
        CommandBuffer inCmdBuffer,
        VkClearValue inColorClear,
        VkClearValue inDepthClear,
        VkAttachmentLoadOp inColorLoadOp = VkAttachmentLoadOp.Clear,
        VkAttachmentLoadOp inDepthLoadOp = VkAttachmentLoadOp.Clear)
    {
        // All checks run before anything is recorded, so a rejected call leaves the command buffer
        // untouched.
        ThrowIfDisposed();

        if (_isRendering)
        {
            throw new InvalidOperationException("RenderTarget is already rendering.");
        }
        ValidateLoadOps(inColorLoadOp, inDepthLoadOp);

        RenderAttachment? colorAttachment = null;
        RenderAttachment? depthAttachment = null;
        // Four slots cover the worst case of two barriers per slot: the resolve output plus the
        // attachment, for both color and depth.
        BarrierBatch barriers = new(stackalloc VkImageMemoryBarrier2[4]);

        if (_color is not null)
        {
            colorAttachment = _color.AsColorAttachment(
                inColorLoadOp,
                GetStoreOp(_color),
                inColorClear);

            // With MSAA, the output image is the resolve target, so it also needs an
            // attachment-write state before rendering.
            if (_color.IsMultisampled)
            {
                barriers.Add(
                    _color.Output,
                    ImageBarrierInfo.Presets.ColorAttachmentWrite);
            }

            barriers.Add(
                _color.Attachment,
                ImageBarrierInfo.Presets.ColorAttachmentReadWrite,
                0,
                true);
        }

        if (_depth is not null)
        {
            depthAttachment = _depth.AsDepthAttachment(
                inDepthLoadOp,
                GetStoreOp(_depth),
                inDepthClear);

            if (_depth.IsMultisampled)
            {
                barriers.Add(
                    _depth.Output,
                    ImageBarrierInfo.Presets.DepthStencilAttachmentWriteWithResolve);
            }

            barriers.Add(
                _depth.Attachment,
                ImageBarrierInfo.Presets.DepthStencilAttachmentReadWrite,
                0,
                true);
        }

        // The barriers must be recorded before BeginRendering, because layout transitions cannot
        // be recorded inside a dynamic rendering scope.
        barriers.SubmitAndFlush(inCmdBuffer);

        VkRenderingInfo info = BuildRenderingInfo(colorAttachment, depthAttachment);
        inCmdBuffer.BeginRendering(ref info);
        
        // The flag is set only after the begin command is recorded, so a throw above leaves the
        // target reusable.
        _isRendering = true;
    }

    /// <summary>
    /// EndRenderingCore throws first when no rendering is active, so no barriers are recorded in
    /// that case. Only the output images get final states; MSAA images keep their attachment
    /// layouts.
    /// </summary>
    public void EndRendering(
        CommandBuffer inCmdBuffer,
        ImageBarrierInfo inFinalColorState,
        ImageBarrierInfo inFinalDepthState)
    {
        EndRenderingCore(inCmdBuffer);

        BarrierBatch barriers = new(stackalloc VkImageMemoryBarrier2[2]);

        if (ColorImage is not null)
        {
            barriers.Add(ColorImage, inFinalColorState);
        }

        if (DepthImage is not null)
        {
            barriers.Add(DepthImage, inFinalDepthState);
        }

        barriers.SubmitAndFlush(inCmdBuffer);
    }

    /// <summary>
    /// By default both outputs end in sampled-read states, so later passes can read them.
    /// </summary>
    public void EndRendering(CommandBuffer inCmdBuffer)
    {
        EndRendering(inCmdBuffer,
            ImageBarrierInfo.Presets.SampledReadVfc,
            ImageBarrierInfo.Presets.DepthSampledReadVfc);
    }

    private void EndRenderingCore(CommandBuffer inCmdBuffer)
    {
        ThrowIfDisposed();

        if (!_isRendering)
        {
            throw new InvalidOperationException("RenderTarget is not currently rendering.");
        }

        inCmdBuffer.EndRendering();
        _isRendering = false;
    }

    private void ValidateLoadOps(VkAttachmentLoadOp inColorLoadOp, VkAttachmentLoadOp inDepthLoadOp)
    {
        // When MSAA contents are stored, loading them is valid, and no check is needed.
        if (_preserveMultisampleAttachments)
        {
            return;
        }

        // A DontCare store leaves the MSAA contents undefined after the last pass, so loading them
        // would read garbage.
        if (_color?.IsMultisampled == true && inColorLoadOp == VkAttachmentLoadOp.Load)
        {
            throw new InvalidOperationException("Loading a discarded automatic-resolve MSAA color attachment is not supported.");
        }

        if (_depth?.IsMultisampled == true && inDepthLoadOp == VkAttachmentLoadOp.Load)
        {
            throw new InvalidOperationException("Loading a discarded automatic-resolve MSAA depth attachment is not supported.");
        }
    }

    // Internal Disposable members.
    private void ThrowIfDisposed() =>
        ObjectDisposedException.ThrowIf(_disposed, Name);

    private void ThrowIfRendering()
    {
        if (_isRendering)
        {
            throw new InvalidOperationException("RenderTarget cannot be modified while rendering.");
        }
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (_disposed)
        {
            return;
        }

        // Throwing while rendering happens before anything is released and leaves `_disposed`
        // false, so Dispose can be retried after EndRendering.
        ThrowIfRendering();
        _color?.Dispose();
        _depth?.Dispose();

        _colorInfoPtr.Dispose();
        _depthInfoPtr.Dispose();
        _renderingCreateInfoPtr.Dispose();
        _multisampleStatePtr.Dispose();
        _colorFormatPtr?.Dispose();
        _colorFormatPtr = null;

        _disposed = true;
    }
}
