/*
 * Adapts a classic render pass handle to IRenderPassInfo. When a graphics pipeline is being set
 * up, it supplies the stored pass and a multisample preset with no multisampling.
 */
using System.Diagnostics;
using Ellatix.VulkanApi;

namespace RenderCore;

public class LegacyRenderPassInfo : IRenderPassInfo
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    VkRenderPass _pass;

    public LegacyRenderPassInfo(VkRenderPass inPass) => _pass = inPass;

    public unsafe void SetupGraphicsPipeline(ref VkGraphicsPipelineCreateInfo info)
    {
        info.RenderPass = _pass;
        info.MultisampleState = (VkPipelineMultisampleStateCreateInfo*)Ellatix.VulkanApi.Abstractions.Presets.Multisample.None;
    }
}
