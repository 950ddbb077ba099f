using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using RenderCore.Shaders;

namespace DORDEREN
{
    public partial class PartModelGlass
    {
        public static partial class Shared
        {
            /// <summary>
            /// The glass colour pipeline: the part meshes' indirect vertex stage with the glass
            /// fragment stage, in the part models' colour layout, drawn over the finished scene with
            /// alpha blending and a depth test that does not write, so glass hides nothing behind
            /// it. Shader variants follow the graphics settings read now; Rebuild recompiles.
            /// </summary>
            private static unsafe void BuildPipeline()
            {
                var renderer = Program.GetRenderer();
                var device = renderer.Device;

                ShaderReference vertexShaderText = ModLibrary.Get<ShaderReference>("MeshIndirectVert");
                ShaderReference fragmentShaderText = ModLibrary.Get<ShaderReference>("MeshGlassIndirectRaytracedFrag");
                var vertexOptions = ShaderCompilerResolve.GetCompileOptionsWithIncludeCallback();
                vertexOptions.AddMacroDefinition("ENABLE_THIN_FILM"u8, ReadOnlySpan<byte>.Empty);
                var vertexShader = vertexShaderText.CompileVariantWithCustomOptions(vertexOptions);
                var fragmentOptions = ShaderCompilerResolve.GetCompileOptionsWithIncludeCallback();
                fragmentOptions.AddMacroDefinition("ENABLE_THIN_FILM"u8, ReadOnlySpan<byte>.Empty);
                var fragmentShader = fragmentShaderText.CompileVariantWithCustomOptions(fragmentOptions);

                Span<VkPipelineShaderStageCreateInfo> shaderStages = stackalloc VkPipelineShaderStageCreateInfo[]
                {
                    new VkPipelineShaderStageCreateInfo
                    {
                        Name = "main"u8.AsPointer(),
                        Module = vertexShader.Value,
                        Stage = vertexShaderText.Stage
                    },
                    new VkPipelineShaderStageCreateInfo
                    {
                        Name = "main"u8.AsPointer(),
                        Module = fragmentShader.Value,
                        Stage = fragmentShaderText.Stage
                    }
                };

                // Constant 10 of the fragment stage is the cascaded shadow map filter, as for the
                // opaque part models.
                int filterSc = (int)GameSettings.GetCascadedShadowMapFilter();
                var specEntry = new VkSpecializationMapEntry
                {
                    ConstantID = 10,
                    Offset = (ByteSize32)ByteSize.Zero,
                    Size = (ByteSize64)ByteSize.Of<int>()
                };
                var specInfo = new VkSpecializationInfo
                {
                    MapEntryCount = 1,
                    MapEntries = &specEntry,
                    DataSize = (ByteSize64)ByteSize.Of<int>(),
                    Data = &filterSc
                };
                shaderStages[1].SpecializationInfo = &specInfo;

                var topology = new VkPipelineInputAssemblyStateCreateInfo
                {
                    Topology = VkPrimitiveTopology.TriangleList
                };

                var rasterizer = new VkPipelineRasterizationStateCreateInfo
                {
                    CullMode = VkCullModeFlags.Back,
                    FrontFace = VkFrontFace.CounterClockwise,
                    PolygonMode = VkPolygonMode.Fill,
                    LineWidth = 1.0f,
                };

                VkGraphicsPipelineCreateInfo pipelineCreateInfo = new VkGraphicsPipelineCreateInfo
                {
                    Layout = PartModelRenderer.ColorData.PipelineLayout,
                    StageCount = shaderStages.Length,
                    Stages = shaderStages.AsPointer(),
                    DynamicState = (VkPipelineDynamicStateCreateInfo*)renderer.DynamicStateInfo,
                    ViewportState = (VkPipelineViewportStateCreateInfo*)renderer.ViewportState,
                    VertexInputState = (VkPipelineVertexInputStateCreateInfo*)new VertexInput(1, 3)
                        .AddBinding(0, ByteSize.Of<float3>((ElementCount)2) + ByteSize.Of<float2>(), VkVertexInputRate.Vertex)
                        .AddAttribute(0, 0, VkFormat.R32G32B32Sfloat, new ByteSize(0))
                        .AddAttribute(1, 0, VkFormat.R32G32B32Sfloat, new ByteSize(12))
                        .AddAttribute(2, 0, VkFormat.R32G32Sfloat, new ByteSize(24)),
                    InputAssemblyState = &topology,
                    RasterizationState = &rasterizer,
                    DepthStencilState = (VkPipelineDepthStencilStateCreateInfo*)RenderingPresets.ReverseZDepthStencil.DepthTestNoWrite,
                    ColorBlendState = (VkPipelineColorBlendStateCreateInfo*)Presets.BlendState.BlendColorAlpha
                };

                Program.OffscreenTarget.SetupGraphicsPipeline(ref pipelineCreateInfo);

                Pipeline = device.CreateGraphicsPipeline(default(VkPipelineCache), pipelineCreateInfo);

                device.DestroyShaderModule(vertexShader.Value);
                device.DestroyShaderModule(fragmentShader.Value);
            }
        }
    }
}
