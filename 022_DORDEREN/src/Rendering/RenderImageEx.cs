/*
 * Extension helpers that turn render images into attachment descriptions for dynamic rendering and
 * record image work into a command buffer. That work is building the mip chain of a color image
 * and clearing a target's depth image. Each helper first checks the image is of the right kind
 * (color or depth) and throws InvalidOperationException otherwise. The recording helpers bracket
 * their transfer commands with whole-image barriers, so the image leaves in a state ready to
 * sample or to render into.
 */
using System;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN.Rendering;

public static class RenderImageEx
{
    /// <summary>
    /// Builds a color attachment on the view for `inLayer` with no resolve step. Any MSAA resolve
    /// must be set up by the caller.
    /// </summary>
    public static RenderAttachment AsColorAttachment(
        this IRenderImage inImage,
        VkAttachmentLoadOp inLoadOp,
        VkAttachmentStoreOp inStoreOp,
        VkClearValue inClearValue,
        int inLayer = 0)
    {
        inImage.ThrowIfNotColor();
        return new RenderAttachment
        {
            ImageView = inImage.GetRenderView(inLayer),
            Layout = VkImageLayout.ColorAttachmentOptimal,
            ResolveMode = VkResolveModeFlags.None,
            ResolveImageView = VkImageView.NullHandle,
            ResolveImageLayout = VkImageLayout.Undefined,
            LoadOp = inLoadOp,
            StoreOp = inStoreOp,
            ClearValue = inClearValue,
        };
    }

    /// <summary>
    /// Same as the color variant, except the layout depends on whether the format carries stencil.
    /// </summary>
    public static RenderAttachment AsDepthAttachment(
        this IRenderImage inImage,
        VkAttachmentLoadOp inLoadOp,
        VkAttachmentStoreOp inStoreOp,
        VkClearValue inClearValue,
        int inLayer = 0)
    {
        inImage.ThrowIfNotDepth();
        return new RenderAttachment
        {
            ImageView = inImage.GetRenderView(inLayer),
            Layout = inImage.DepthAttachmentLayout(),
            ResolveMode = VkResolveModeFlags.None,
            ResolveImageView = VkImageView.NullHandle,
            ResolveImageLayout = VkImageLayout.Undefined,
            LoadOp = inLoadOp,
            StoreOp = inStoreOp,
            ClearValue = inClearValue,
        };
    }

    public static VkImageLayout DepthAttachmentLayout(this IRenderImage inImage) =>
        inImage.HasStencil
            ? VkImageLayout.DepthStencilAttachmentOptimal
            : VkImageLayout.DepthAttachmentOptimal;

    /// <summary>
    /// Fills mip levels 1..MipLevels-1 by blitting each level down from the one above it. With
    /// MipLevels 1 the loop does not run, and only the two whole-image barriers are recorded.
    /// </summary>
    public static void GenerateMipmaps(this RenderImage inImage, CommandBuffer inCmdBuffer)
    {
        inImage.ThrowIfNotColor();
        // The whole image starts in TransferSrc, so level 0 can be read by the first blit.
        inCmdBuffer.PipelineBarrier2(inImage, ImageBarrierInfo.Presets.TransferSrc);

        VkExtent3D source = inImage.Extent;
        VkImageSubresourceRange fullRange = inImage.GetFullRange();
        // The batch has room for one barrier, so each barrier is added and flushed before the next
        // one is built.
        BarrierBatch barriers = new(stackalloc VkImageMemoryBarrier2[1]);

        for (int level = 1; level < inImage.MipLevels; level++)
        {
            VkImageSubresourceRange destinationRange = fullRange;
            destinationRange.BaseMipLevel = level;
            destinationRange.LevelCount = 1;

            // Moving the destination level from Undefined discards its old contents, which is fine
            // because the blit overwrites the whole level.
            VkImageMemoryBarrier2 copyBarrier = new()
            {
                SrcStageMask = VkPipelineStageFlags2.Transfer,
                SrcAccessMask = VkAccessFlags2.None,
                DstStageMask = VkPipelineStageFlags2.Transfer,
                DstAccessMask = VkAccessFlags2.TransferWrite,
                OldLayout = VkImageLayout.Undefined,
                NewLayout = VkImageLayout.TransferDstOptimal,
                SrcQueueFamilyIndex = -1,
                DstQueueFamilyIndex = -1,
                Image = inImage.Image,
                SubresourceRange = destinationRange,
            };

            barriers.Add(copyBarrier);
            barriers.SubmitAndFlush(inCmdBuffer);

            VkImageBlit blit = new()
            {
                SrcSubresource = new VkImageSubresourceLayers
                {
                    AspectMask = fullRange.AspectMask,
                    LayerCount = fullRange.LayerCount,
                    MipLevel = level - 1,
                },
                DstSubresource = new VkImageSubresourceLayers
                {
                    AspectMask = fullRange.AspectMask,
                    LayerCount = fullRange.LayerCount,
                    MipLevel = level,
                },
            };

            // The source region covers all of the previous level. For example, a 256x128x1 image
            // at level 1 reads (256,128,1) from level 0 and writes (128,64,1). Math.Max keeps
            // every axis at least 1 once it has shrunk to a single texel: at level 8, Height is
            // max(128>>8,1) = 1.
            blit.SrcOffsets[1] = new VkOffset3D
            {
                X = Math.Max(source.Width >> (level - 1), 1),
                Y = Math.Max(source.Height >> (level - 1), 1),
                Z = Math.Max(source.Depth >> (level - 1), 1),
            };

            blit.DstOffsets[1] = new VkOffset3D
            {
                X = Math.Max(source.Width >> level, 1),
                Y = Math.Max(source.Height >> level, 1),
                Z = Math.Max(source.Depth >> level, 1),
            };

            // Linear filtering averages source texels as each level is halved.
            inCmdBuffer.BlitImage(
                inImage.Image, VkImageLayout.TransferSrcOptimal,
                inImage.Image, VkImageLayout.TransferDstOptimal,
                new ReadOnlySpan<VkImageBlit>(in blit),
                VkFilter.Linear);

            // Returning the finished level to TransferSrc lets the next iteration read it as its
            // source. After the loop, every level shares one layout for the final barrier.
            VkImageMemoryBarrier2 sampleBarrier = new()
            {
                SrcStageMask = VkPipelineStageFlags2.Transfer,
                SrcAccessMask = VkAccessFlags2.TransferWrite,
                DstStageMask = VkPipelineStageFlags2.Transfer,
                DstAccessMask = VkAccessFlags2.TransferRead,
                OldLayout = VkImageLayout.TransferDstOptimal,
                NewLayout = VkImageLayout.TransferSrcOptimal,
                SrcQueueFamilyIndex = -1,
                DstQueueFamilyIndex = -1,
                Image = inImage.Image,
                SubresourceRange = destinationRange,
            };

            barriers.Add(sampleBarrier);
            barriers.SubmitAndFlush(inCmdBuffer);
        }

        inCmdBuffer.PipelineBarrier2(inImage, ImageBarrierInfo.Presets.SampledReadF);
    }

    /// <summary>
    /// Clears only the depth aspect of the target's depth attachment image, leaving any stencil
    /// data untouched. The image goes to TransferDst before the clear and to a depth/stencil
    /// read-write attachment state after it. The clear value is a zero-initialized
    /// VkClearDepthStencilValue (depth 0.0). `unsafe` is needed to pass the local's address.
    /// </summary>
    public static unsafe void ClearDepthImages(this RenderTarget inTarget, CommandBuffer inCmdBuffer)
    {
        RenderImage depth = inTarget.DepthAttachment ?? throw new InvalidOperationException($"{inTarget.Name} has no depth image.");
        inCmdBuffer.PipelineBarrier2(depth, ImageBarrierInfo.Presets.TransferDst);

        VkImageSubresourceRange depthRange = depth.GetFullRange();
        depthRange.AspectMask = VkImageAspectFlags.Depth;
        VkClearDepthStencilValue clearValues = new();
        inCmdBuffer.ClearDepthStencilImage(depth.Image, VkImageLayout.TransferDstOptimal, &clearValues, new ReadOnlySpan<VkImageSubresourceRange>(in depthRange));

        inCmdBuffer.PipelineBarrier2(depth, ImageBarrierInfo.Presets.DepthStencilAttachmentReadWrite);
    }

    /// <summary>
    /// Guard shared by the color helpers. The message names the image so the failing target can be
    /// identified.
    /// </summary>
    public static void ThrowIfNotColor(this IRenderImage inImage)
    {
        if (!inImage.IsColor)
        {
            throw new InvalidOperationException($"{inImage.Name} is not a color image.");
        }
    }

    public static void ThrowIfNotDepth(this IRenderImage inImage)
    {
        if (!inImage.IsDepth)
        {
            throw new InvalidOperationException($"{inImage.Name} is not a depth image.");
        }
    }
}
