using Ellatix.Memory;
using Ellatix.VulkanApi;

namespace DORDEREN.Rendering;

public sealed partial class RenderTarget
{
    /// <summary>
    /// Pipelines for this target use dynamic rendering: its formats are chained ahead of the
    /// create info's Next, with no render pass, its sample count and the renderer's dynamic
    /// viewport state. The chained structs live in this target until it is disposed.
    /// </summary>
    public unsafe void SetupGraphicsPipeline(ref VkGraphicsPipelineCreateInfo info)
    {
        ThrowIfDisposed();
        _colorFormatPtr ??= new PtrOwner<VkFormat>(default(VkFormat));
        _colorFormatPtr.Value = ColorFormat;
        _renderingCreateInfoPtr.Value = new VkPipelineRenderingCreateInfo
        {
            ViewMask = ViewMask,
            ColorAttachmentCount = ColorAttachmentCount,
            ColorAttachmentFormats = _colorFormatPtr,
            DepthAttachmentFormat = DepthFormat,
            StencilAttachmentFormat = StencilFormat,
            Next = info.Next,
        };
        info.Next = _renderingCreateInfoPtr;
        info.RenderPass = VkRenderPass.NullHandle;

        _multisampleStatePtr.Value = new VkPipelineMultisampleStateCreateInfo { RasterizationSamples = Samples };
        info.MultisampleState = _multisampleStatePtr;
        info.ViewportState = _context.RenderContext.GetViewportState();
    }

    /// <summary>
    /// The whole target, one layer; the depth attachment also serves the stencil when the format
    /// has one.
    /// </summary>
    private unsafe VkRenderingInfo BuildRenderingInfo(RenderAttachment? inColor, RenderAttachment? inDepth)
    {
        var info = new VkRenderingInfo
        {
            RenderArea = new VkRect2D(Extent),
            LayerCount = 1,
            ViewMask = ViewMask,
        };

        if (inColor is { } color)
        {
            _colorInfoPtr.Value = color.ToAttachmentInfo();
            info.ColorAttachmentCount = 1;
            info.ColorAttachments = _colorInfoPtr;
        }

        if (inDepth is { } depth)
        {
            _depthInfoPtr.Value = depth.ToAttachmentInfo();
            info.DepthAttachment = _depthInfoPtr;
            if (StencilFormat != VkFormat.Undefined)
            {
                info.StencilAttachment = _depthInfoPtr;
            }
        }

        return info;
    }
}
