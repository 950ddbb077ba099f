using RenderCore;
using System;
using Ellatix.Logging;
using Ellatix.VulkanApi;

namespace DORDEREN.Rendering;

/// <summary>
/// Represents render target image that is composed of an optional multisampled image and a single-sampled output image.
/// </summary>
public sealed class TargetImage : IDisposable
{
    /// <summary>
    /// Single-sampled image that is the final destination of rendering.
    /// </summary>
    public RenderImage Output { get; }
    /// <summary>
    /// Multisampled attachment that resolves to the output image. Null when MSAA is disabled.
    /// </summary>
    public RenderImage? Msaa { get; private set; }
    /// <summary>
    /// Resolve mode used when <see cref="IsMultisampled"/> is true.
    /// </summary>
    public VkResolveModeFlags ResolveMode { get; }
    /// <summary>
    /// Image that rendering actually targets.
    /// </summary>
    public RenderImage Attachment => Msaa ?? Output;
    /// <summary>
    /// Whether rendering is multisampled.
    /// </summary>
    public bool IsMultisampled => Msaa != null;
    /// <summary>
    /// Sample count of the rendering attachment.
    /// </summary>
    public VkSampleCountFlags Samples => Attachment.Samples;
    /// <summary>
    /// Set only at the end of Dispose. Rebuild and SetSamples throw once it is set, and a second
    /// Dispose does nothing.
    /// </summary>
    bool _disposed;

    /// <summary>
    /// Takes ownership of both images, since Dispose releases them. Output must be single-sampled,
    /// and an MSAA image, when given, must pass ValidatePair.
    /// </summary>
    public TargetImage(RenderImage inOutput, RenderImage? inMsaa, VkResolveModeFlags inResolveMode)
    {
        ArgumentNullException.ThrowIfNull(inOutput);
        if (inOutput.Samples != VkSampleCountFlags.Count1)
            throw new ArgumentException("TargetImage output image must be single-sampled.", nameof(inOutput));
        if (inMsaa != null) ValidatePair(inOutput, inMsaa);
        Output = inOutput;
        Msaa = inMsaa;
        ResolveMode = inResolveMode;
    }

    /// <summary>
    /// The pair invariant: the MSAA image has more than one sample, and its format and width/height
    /// equal the output's, so it can resolve into the output.
    /// </summary>
    static void ValidatePair(RenderImage inOutput, RenderImage inMsaa)
    {
        if (inMsaa.Samples == VkSampleCountFlags.Count1)
            throw new ArgumentException("TargetImage MSAA attachment must be multisampled.", nameof(inMsaa));
        if (inOutput.Format != inMsaa.Format)
            throw new ArgumentException("TargetImage MSAA attachment and output image formats must match.");
        if (inOutput.Width != inMsaa.Width || inOutput.Height != inMsaa.Height)
            throw new ArgumentException("TargetImage MSAA attachment and output image extents must match.");
    }

    /// <summary>
    /// Builds a color rendering attachment, resolving through the MSAA attachment.
    /// </summary>
    public RenderAttachment AsColorAttachment(VkAttachmentLoadOp inLoadOp, VkAttachmentStoreOp inStoreOp,
        VkClearValue inClearValue, int inLayer = 0)
    {
        // Checks the image actually rendered to, which is the MSAA image when present and the
        // output otherwise.
        RenderImageEx.ThrowIfNotColor(Attachment);
        // When single-sampled, the resolve fields stay default or null, so the attachment renders
        // straight into the output with no resolve.
        return new RenderAttachment
        {
            ImageView = Attachment.GetRenderView(inLayer),
            Layout = VkImageLayout.ColorAttachmentOptimal,
            ResolveMode = IsMultisampled ? ResolveMode : default,
            ResolveImageView = IsMultisampled ? Output.GetRenderView(inLayer) : VkImageView.NullHandle,
            ResolveImageLayout = IsMultisampled ? VkImageLayout.ColorAttachmentOptimal : default,
            LoadOp = inLoadOp,
            StoreOp = inStoreOp,
            ClearValue = inClearValue,
        };
    }

    /// <summary>
    /// Builds a depth rendering attachment, resolving through the MSAA attachment.
    /// </summary>
    public RenderAttachment AsDepthAttachment(VkAttachmentLoadOp inLoadOp, VkAttachmentStoreOp inStoreOp,
        VkClearValue inClearValue, int inLayer = 0)
    {
        RenderImageEx.ThrowIfNotDepth(Attachment);
        // Depth layouts come from each image, so the MSAA and resolve images may get different
        // depth layouts.
        return new RenderAttachment
        {
            ImageView = Attachment.GetRenderView(inLayer),
            Layout = RenderImageEx.DepthAttachmentLayout(Attachment),
            ResolveMode = IsMultisampled ? ResolveMode : default,
            ResolveImageView = IsMultisampled ? Output.GetRenderView(inLayer) : VkImageView.NullHandle,
            ResolveImageLayout = IsMultisampled ? RenderImageEx.DepthAttachmentLayout(Output) : default,
            LoadOp = inLoadOp,
            StoreOp = inStoreOp,
            ClearValue = inClearValue,
        };
    }

    /// <summary>
    /// Recreates the output and MSAA images to match a new viewport size.
    /// </summary>
    public void Rebuild(int inWidth, int inHeight)
    {
        ThrowIfDisposed();
        // Both images get the same size, which keeps the extents matching as ValidatePair
        // requires.
        Output.Rebuild(inWidth, inHeight);
        Msaa?.Rebuild(inWidth, inHeight);
    }

    /// <summary>
    /// Recreates or frees the MSAA attachment to match a new sample count.
    /// </summary>
    public void SetSamples(IVulkanContext inContext, string inMsaaName, VkSampleCountFlags inSamples,
        VkImageUsageFlags inMsaaUsage)
    {
        ThrowIfDisposed();
        // Samples is Count1 when there is no MSAA image, so asking for Count1 then is a no-op. An
        // equal count keeps the existing image even if the name or usage differs.
        if (Samples == inSamples) return;
        // The old attachment is disposed at once here, not through RetiredResourceQueue.
        Msaa?.Dispose();
        Msaa = null;
        // Count1 leaves Msaa null, so rendering targets the output directly.
        if (inSamples == VkSampleCountFlags.Count1) return;
        // Takes the output's current extent and format so the new pair satisfies ValidatePair.
        Msaa = CreateImage(inContext, inMsaaName, new VkExtent2D(Output.Width, Output.Height), Output.Format,
            inSamples, inMsaaUsage);
        ValidatePair(Output, Msaa);
    }

    /// <summary>
    /// Creates a disposable single-view render image.
    /// </summary>
    public static RenderImage CreateImage(IVulkanContext inContext, string inName, VkExtent2D inExtent,
        VkFormat inFormat, VkSampleCountFlags inSamples, VkImageUsageFlags inUsage)
    {
        RenderImageCreateInfo create = new()
        {
            Name = inName,
            Allocator = inContext.Allocator,
            Device = inContext.Device,
            Width = inExtent.Width,
            Height = inExtent.Height,
            Format = inFormat,
            Usage = inUsage,
            Samples = inSamples,
            // One mip level and one array layer only.
            MipLevels = 1,
            ArrayLayers = 1,
            ViewMode = RenderImageViewMode.DefaultView,
        };
        return new RenderImage(in create);
    }

    /// <summary>
    /// Releases the owned multisampled attachment and output image.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        Msaa?.Dispose();
        Output.Dispose();
        _disposed = true;
    }

    void ThrowIfDisposed()
        => ObjectDisposedException.ThrowIf(_disposed, nameof(TargetImage));
}
