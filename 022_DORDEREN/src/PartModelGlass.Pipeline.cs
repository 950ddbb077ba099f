/*
 * Creates the one graphics pipeline used for glass parts and stores it in the shared Pipeline
 * field. Shader modules come from the mod library by name. The cascaded shadow filter is read from
 * the game settings once and baked into the fragment stage as a specialization constant. Fixed
 * states come from locals and shared presets. The offscreen target then fills in its part of the
 * create info before the device builds the pipeline.
 */
using System;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.Pointers.Extensions;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;

namespace DORDEREN
{
    public partial class PartModelGlass
    {
        public static partial class Shared
        {
            /// <summary>
            /// The glass pipeline on the part model colour layout (the sets WriteCommandsColor
            /// binds) and the shared interleaved vertex layout, built against the offscreen target:
            /// back faces culled, alpha blended over the scene, depth tested but not written so
            /// glass behind glass still draws. The fragment stage takes the cascaded shadow filter
            /// as the model pipeline does; a filter change needs Rebuild.
            /// </summary>
            private static unsafe void BuildPipeline()
            {
                var renderer = Program.GetRenderer();
                var device = renderer.Device;

                ShaderReference vertexShader = ModLibrary.Get<ShaderReference>("MeshIndirectVert");
                ShaderReference fragmentShader = ModLibrary.Get<ShaderReference>("MeshGlassIndirectFrag");

                // The filter is read once, here, so a later settings change has no effect on this
                // pipeline until it is built again.
                int filter = (int)GameSettings.GetCascadedShadowMapFilter();
                // The fragment stage gets one int constant at byte offset 0 of the data, with the
                // size of an int. The constant id tells the shader which constant it is.
                var specEntry = new VkSpecializationMapEntry
                {
                    ConstantID = ShaderSpecConstIds.CsmFilter,
                    Offset = (ByteSize32)ByteSize.Zero,
                    Size = (ByteSize64)ByteSize.Of<int>()
                };
                // The create info only keeps the addresses of the stack locals filter and
                // specEntry. Those locals live until the method returns, and the pipeline is
                // created before that, so the pointers are still good when they are read.
                var specInfo = new VkSpecializationInfo
                {
                    MapEntryCount = 1,
                    MapEntries = &specEntry,
                    DataSize = (ByteSize64)ByteSize.Of<int>(),
                    Data = &filter
                };

                // The vertex stage has no specialization, so only the fragment stage sees the
                // filter value.
                Span<VkPipelineShaderStageCreateInfo> shaderStages =
                [
                    new VkPipelineShaderStageCreateInfo
                    {
                        Name = "main"u8.AsPointer(),
                        Module = vertexShader.Shader!.Value,
                        Stage = vertexShader.Stage
                    },
                    new VkPipelineShaderStageCreateInfo
                    {
                        Name = "main"u8.AsPointer(),
                        Module = fragmentShader.Shader!.Value,
                        Stage = fragmentShader.Stage,
                        SpecializationInfo = &specInfo
                    }
                ];

                var topology = new VkPipelineInputAssemblyStateCreateInfo { Topology = VkPrimitiveTopology.TriangleList };
                // Glass triangles are expected to wind counter-clockwise from the front, so the
                // back faces of closed glass meshes are not drawn.
                var rasterizer = new VkPipelineRasterizationStateCreateInfo
                {
                    CullMode = VkCullModeFlags.Back,
                    FrontFace = VkFrontFace.CounterClockwise,
                    PolygonMode = VkPolygonMode.Fill,
                    LineWidth = 1.0f,
                };

                VkGraphicsPipelineCreateInfo pipelineCreateInfo = new()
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

                // The create info is passed by ref and changed in place, so this call has to come
                // before CreateGraphicsPipeline.
                Program.OffscreenTarget.SetupGraphicsPipeline(ref pipelineCreateInfo);

                // No pipeline cache is used. The result replaces whatever Pipeline held before.
                Pipeline = device.CreateGraphicsPipeline(default(VkPipelineCache), pipelineCreateInfo);
            }
        }
    }
}
