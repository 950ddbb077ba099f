namespace DORDEREN;

public static partial class OrbitLinePass
{
    /// <summary>
    /// Line strips over the scene: positions on binding 0 and normalized byte colours on binding
    /// 1, depth-tested against the scene without writing depth, alpha blended. The formats come
    /// from the offscreen target the lines are drawn into.
    /// </summary>
    private static unsafe void BuildPipeline()
    {
        var renderer = Program.GetRenderer();
        var vertexInput = new VertexInput(2, 2)
            .AddAttributeBinding<float3>(0, 0)
            .AddAttributeBinding<byte4>(1, 1, mode: Behavior.Normalize);
        var shaderStages = RenderCore.RenderTechnique.CreateShaderStages(renderer.Device,
            [ModLibrary.Get<ShaderReference>("OrbitLineVert"), ModLibrary.Get<ShaderReference>("OrbitLineFrag")]);

        var createInfo = new VkGraphicsPipelineCreateInfo
        {
            Layout = PipelineLayout,
            StageCount = shaderStages.Count,
            Stages = shaderStages,
            DynamicState = renderer.DynamicStateInfo,
            ViewportState = renderer.ViewportState,
            VertexInputState = vertexInput,
            InputAssemblyState = Presets.InputAssembly.LineStrip,
            RasterizationState = Presets.Rasterization.Line.CullNone,
            DepthStencilState = RenderingPresets.ReverseZDepthStencil.DepthTestNoWrite,
            ColorBlendState = Presets.BlendState.BlendColorAlpha,
        };
        Program.OffscreenTarget.SetupGraphicsPipeline(ref createInfo);
        Pipeline = renderer.Device.CreateGraphicsPipeline(default, createInfo);
    }
}
