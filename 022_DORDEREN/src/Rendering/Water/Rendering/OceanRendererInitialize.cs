/*
 * Creates the ocean graphics pipeline from the depth-stencil, blend and shader state supplied by
 * the caller. It chooses line or fill polygons from the render mode and patch or triangle input
 * from the tessellation flag, and takes its sample count and attachment setup from the current
 * target.
 */
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering.Water.Rendering.ShaderStructs;
using RenderCore;
using Abstractions = Ellatix.VulkanApi.Abstractions;

namespace DORDEREN.Rendering.Water.Rendering;

public partial class OceanRenderer
{
    /// <summary>
    /// The create-info holds pointers to locals on this method's stack; they stay valid because the
    /// pipeline is created before the method returns.
    /// </summary>
    private unsafe VkPipeline CreateOceanPipeline(PtrOwner<VkPipelineDepthStencilStateCreateInfo> inDepthStencilState,
        PtrOwner<VkPipelineColorBlendStateCreateInfo> inColorBlendState, Abstractions.ShaderStages inshaders,
        VkPipelineLayout layout, OceanRenderMode oceanRenderMode, bool useTesselation)
    {
        var multisamplingState = new VkPipelineMultisampleStateCreateInfo
        {
            RasterizationSamples = _target.Samples,
        };

        // Three control points per patch, one triangle. Vulkan ignores this state for pipelines
        // without tessellation stages.
        var tesselationState = new VkPipelineTessellationStateCreateInfo
        {
            Flags = 0,
            PatchControlPoints = 3,
        };

        var useWireFrame = oceanRenderMode == OceanRenderMode.WireFrame;

        // Face culling is off so both sides of the surface are drawn. A small constant and slope
        // depth bias is applied to the ocean depth.
        var rasterState = new VkPipelineRasterizationStateCreateInfo
        {
            PolygonMode = useWireFrame ? VkPolygonMode.Line : VkPolygonMode.Fill,
            CullMode = VkCullModeFlags.None,
            DepthBiasEnable = true,
            DepthBiasConstantFactor = 0.1f,
            DepthBiasClamp = 1f,
            DepthBiasSlopeFactor = 0.1f
        };

        var createInfo = new VkGraphicsPipelineCreateInfo
        {
            Layout = layout,
            StageCount = inshaders.Count,
            Stages = inshaders,
            DynamicState = _renderer.DynamicStateInfo,
            ViewportState = _renderer.ViewportState,
            VertexInputState = new Abstractions.VertexInput(1, 1)
                .AddAttributeBinding<float4>(0, 0, VkVertexInputRate.Vertex),
            InputAssemblyState = useTesselation ? Abstractions.Presets.InputAssembly.PatchList : Abstractions.Presets.InputAssembly.TriangleList,
            TessellationState = &tesselationState,
            RasterizationState = &rasterState,
            DepthStencilState = inDepthStencilState,
            ColorBlendState = inColorBlendState,
            MultisampleState = &multisamplingState
        };

        // Lets the render target fill in its attachment formats before creation.
        _target.SetupGraphicsPipeline(ref createInfo);
        return _renderer.Device.CreateGraphicsPipeline(default, createInfo, null);
    }
}
