/*
 * Builds and records the Vulkan draws for static object models. The state is a sampler, two
 * descriptor set layouts, two pipeline layouts and four graphics pipelines: one depth pre-pass
 * pipeline plus opaque, terrain and blended colour pipelines. Build runs BuildPrePass first
 * because the colour layout reuses the per-draw and per-instance set layouts that BuildPrePass
 * creates. Each frame, UpdateRenderData writes instance data, and the WriteCommands methods bind
 * shared sets and hand each bucket to StaticObjectModel.Shared. Rebuild swaps only the pipelines,
 * and Dispose releases the models, pipelines, layouts and sampler.
 */
using DORDEREN.Rendering;
using Ellatix.VulkanApi;
using DORDEREN.Rendering.PBR.PushConstants;
using Ellatix.Logging;
using DORDEREN.Rendering.Lighting;
using System.Linq;
using DORDEREN.Atmosphere.Rendering;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.ShaderCApi;
using static Ellatix.VulkanApi.Abstractions.Presets;
using VertexInput = Ellatix.VulkanApi.Abstractions.VertexInput;
using Ellatix.Numerics;
using Ellatix.Pointers.Extensions;
using CommunityToolkit.HighPerformance;
using RenderCore.Shaders;
using RenderCore;

namespace DORDEREN
{
    public static class StaticObjectRenderer
    {
        public static VkSampler Sampler;
        /// <summary>
        /// Set 3 of both pipeline layouts: one storage buffer at binding 0, visible to the vertex
        /// stage only.
        /// </summary>
        public static DescriptorSetLayoutEx PerInstanceDataDescriptorSetLayout;
        /// <summary>
        /// Set 2 of both pipeline layouts: a storage buffer at binding 0 and a standalone sampler
        /// descriptor at binding 1, both fragment-only.
        /// </summary>
        public static DescriptorSetLayoutEx PerDrawDataDescriptorSetLayout;
        /// <summary>
        /// Ten sets (0–9) plus a fragment push constant range, shared by all three colour pipelines
        /// and used for every bind in WriteCommandsColor.
        /// </summary>
        public static VkPipelineLayout PipelineLayout;
        public static VkPipeline Pipeline;
        public static VkPipeline TerrainPipeline;
        public static VkPipeline BlendedPipeline;
        /// <summary>
        /// Holds only sets 0–3 and no push constants, so the pre-pass shaders cannot read the
        /// shadow, light, occlusion, cloud or planet sets.
        /// </summary>
        public static VkPipelineLayout PrePassPipelineLayout;
        public static VkPipeline PrePassPipeline;

        public static void Build()
        {
            // Must run first: it creates PerDrawDataDescriptorSetLayout and
            // PerInstanceDataDescriptorSetLayout, which sit at sets 2 and 3 below; without it
            // those entries would be default handles.
            BuildPrePass();
            var renderer = Program.GetRenderer();

            // Covers exactly one PBRPushConstants.Data from offset 0, matching the single
            // PushConstants call in WriteCommandsColor.
            VkPushConstantRange pushConstantRange = new()
            {
                StageFlags = VkShaderStageFlags.Fragment,
                Offset = Ellatix.ByteSize.Zero,
                Size = Ellatix.ByteSize.Of<PBRPushConstants.Data>(),
            };

            // These indices are the set numbers used in WriteCommandsColor: 0–1, 4–5, 6, 7, 8 and
            // 9 are bound there, while 2 and 3 are not bound in this class.
            PipelineLayout = renderer.Device.CreatePipelineLayout(
                [
                    GlobalShaderBindings.DescriptorSetLayout, // 0
                    Program.Instance.TextureSystem.Layout, // 1
                    PerDrawDataDescriptorSetLayout, // 2
                    PerInstanceDataDescriptorSetLayout, // 3
                    Program.GetCSMSystem().DescriptorSetLayout, // 4
                    Program.SunShadowSystem.TerrainShadowMap.MainSetLayout, // 5
                    Program.LightSystem.DescriptorSetLayout, // 6
                    AmbientOcclusionRenderer.DescriptorSetLayout, // 7
                    Program.GetCloudShadowsRenderer().CloudShadowDescriptorSetLayout, // 8
                    Program.GetPlanetRenderer().RenderDescriptorSetLayout, // 9
                ],
                [pushConstantRange, ]
            );

            // The layout above must exist first, because the pipeline builders read
            // PipelineLayout.
            BuildColorPipelines();
        }

        /// <summary>
        /// What the opaque pre-pass draws static objects with: the sampler, the per-draw and
        /// per-instance layouts, the pre-pass layout and pipeline. Build adds the colour pipelines,
        /// whose layout needs the planet renderer's set.
        /// </summary>
        public static void BuildPrePass()
        {
            var renderer = Program.GetRenderer();

            // Trilinear filtering with Repeat on every axis, so UVs outside 0–1 tile. Anisotropy
            // is capped at 8 and LOD is clamped to 0–16. Since compare is disabled and nothing
            // clamps to the border, CompareOp and BorderColor have no effect.
            VkSamplerCreateInfo sampler_ci = new()
            {
                MagFilter = VkFilter.Linear,
                MinFilter = VkFilter.Linear,
                MipmapMode = VkSamplerMipmapMode.Linear,

                AddressModeU = VkSamplerAddressMode.Repeat,
                AddressModeV = VkSamplerAddressMode.Repeat,
                AddressModeW = VkSamplerAddressMode.Repeat,

                MipLodBias = 0,

                AnisotropyEnable = true,
                MaxAnisotropy = 8,

                CompareEnable = false,
                CompareOp = VkCompareOp.Never,

                MinLod = 0,
                MaxLod = 16,

                BorderColor = VkBorderColor.FloatOpaqueBlack,
                UnnormalizedCoordinates = false,
            };

            Sampler = renderer.Device.CreateSampler(ref sampler_ci);

            DescriptorSetLayoutEx.CreateInfo layoutInstanceBuffer = new() { Bindings = [Rendering.Utils.CreateDescriptorSetLayoutBinding(0, VkDescriptorType.StorageBuffer, VkShaderStageFlags.Vertex)] };
            PerInstanceDataDescriptorSetLayout = renderer.Device.CreateDescriptorSetLayout(layoutInstanceBuffer);

            // Binding 1 is a bare Sampler, not a combined image sampler, so the shader must pair
            // it with images from another binding.
            DescriptorSetLayoutEx.CreateInfo perDrawLayout = new() { Bindings = [
                Rendering.Utils.CreateDescriptorSetLayoutBinding(0, VkDescriptorType.StorageBuffer, VkShaderStageFlags.Fragment),
                new VkDescriptorSetLayoutBinding
                {
                    Binding = 1,
                    DescriptorType = VkDescriptorType.Sampler,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.Fragment,
                }
            ] };

            PerDrawDataDescriptorSetLayout = renderer.Device.CreateDescriptorSetLayout(perDrawLayout);

            // Created after both set layouts above, since it lists them at sets 2 and 3.
            PrePassPipelineLayout = renderer.Device.CreatePipelineLayout(
                [
                    GlobalShaderBindings.DescriptorSetLayout, // 0
                    Program.Instance.TextureSystem.Layout, // 1
                    PerDrawDataDescriptorSetLayout, // 2
                    PerInstanceDataDescriptorSetLayout, // 3
                ],
                []
            );

            // Built last because the pipeline reads PrePassPipelineLayout.
            BuildPrePassPipeline();
        }

        /// <summary>
        /// Overwrites the three fields without destroying what they held, so callers that already
        /// built them must destroy the old handles first, as Rebuild does.
        /// </summary>
        public static void BuildColorPipelines()
        {
            Pipeline = BuildColorPipeline(StaticObjectModel.DrawBucket.Opaque);
            TerrainPipeline = BuildColorPipeline(StaticObjectModel.DrawBucket.OpaqueTerrain);
            BlendedPipeline = BuildColorPipeline(StaticObjectModel.DrawBucket.Blended);
        }

        /// <summary>
        /// One pipeline per bucket, all sharing PipelineLayout. OpaqueTerrain adds the
        /// SAMPLE_TERRAIN macro to the fragment shader. Blended tests depth without writing it.
        /// Opaque gets neither change.
        /// </summary>
        private static unsafe VkPipeline BuildColorPipeline(StaticObjectModel.DrawBucket bucket)
        {
            var renderer = Program.GetRenderer();
            var device = renderer.Device;
            var isBlended = bucket == StaticObjectModel.DrawBucket.Blended;
            var isTerrain = bucket == StaticObjectModel.DrawBucket.OpaqueTerrain;
            
            // Both shaders are compiled anew on every call, so building the three colour pipelines
            // compiles the vertex shader three times.
            var vert = ModLibrary.Get<ShaderReference>("StaticObjectVert");
            var frag = ModLibrary.Get<ShaderReference>("StaticObjectFrag");

            var vertex_shader = vert.CompileVariantWithCustomOptions(ShaderCompilerResolve.GetCompileOptionsWithIncludeCallback()).Value;

            var fragOptions = ShaderCompilerResolve.GetCompileOptionsWithIncludeCallback();
            // Defined with an empty value, so the fragment source sees the macro as merely
            // defined; the vertex shader is unaffected.
            if (isTerrain)
                fragOptions.AddMacroDefinition("SAMPLE_TERRAIN"u8, ReadOnlySpan<byte>.Empty);
            var fragment_shader = frag.CompileVariantWithCustomOptions(fragOptions).Value;

            Span<VkPipelineShaderStageCreateInfo> shader_stages = [
                new()
                {
                    Name = "main"u8.AsPointer(),
                    Module = vertex_shader,
                    Stage = vert.Stage,
                },
                new()
                {
                    Name = "main"u8.AsPointer(),
                    Module = fragment_shader,
                    Stage = frag.Stage,
                },
            ];

            // The filter setting is baked into the fragment shader as specialization constant 10
            // at creation time. A changed setting therefore takes effect only when the pipelines
            // are rebuilt. The map entry and data are stack locals, which stay valid because
            // CreateGraphicsPipeline runs inside this method.
            int cascadedShadowMapFilter = (int)GameSettings.GetCascadedShadowMapFilter();
            var csmFilterMapEntry = new VkSpecializationMapEntry()
            {
                ConstantID = 10,
                Offset = Ellatix.ByteSize.Zero,
                Size = Ellatix.ByteSize.Of<int>(),
            };
            var csmFilterSpecializationInfo = new VkSpecializationInfo()
            {
                MapEntryCount = 1,
                MapEntries = &csmFilterMapEntry,
                DataSize = Ellatix.ByteSize.Of<int>(),
                Data = &cascadedShadowMapFilter,
            };
            // Index 1 is the fragment stage; the vertex stage gets no specialization.
            shader_stages[1].SpecializationInfo = &csmFilterSpecializationInfo;

            VkPipelineInputAssemblyStateCreateInfo input_assembly = new()
            {
                Topology = VkPrimitiveTopology.TriangleList,
            };

            // Back faces are culled with counter-clockwise as front, so meshes wound the other way
            // are not drawn.
            VkPipelineRasterizationStateCreateInfo rasterizer = new()
            {
                CullMode = VkCullModeFlags.Back,
                FrontFace = VkFrontFace.CounterClockwise,
                PolygonMode = VkPolygonMode.Fill,
                LineWidth = 1f,
            };

            // One interleaved vertex binding with position-sized, second three-float and two-float
            // attributes. With float3 at 12 bytes and float2 at 8, the stride is 32 and locations
            // 0, 1, 2 start at offsets 0, 12 and 24. Blended surfaces use the reverse-Z no-write
            // preset, so they do not hide what is drawn behind them later. Every bucket, including
            // opaque, uses BlendColorAlpha.
            VkGraphicsPipelineCreateInfo pipeline_ci = new()
            {
                Layout = PipelineLayout,
                StageCount = shader_stages.Length,
                Stages = shader_stages.AsPointer(),
                DynamicState = renderer.DynamicStateInfo,
                ViewportState = renderer.ViewportState,
                VertexInputState = new VertexInput(1, 3).AddBinding(0, Ellatix.ByteSize.Of<float3>(2) + Ellatix.ByteSize.Of<float2>(), VkVertexInputRate.Vertex)
                .AddAttribute(location: 0, binding: 0, format: VkFormat.R32G32B32Sfloat, offset: Ellatix.ByteSize.Zero)
                .AddAttribute(location: 1, binding: 0, format: VkFormat.R32G32B32Sfloat, offset: Ellatix.ByteSize.Of<float3>())
                .AddAttribute(location: 2, binding: 0, format: VkFormat.R32G32Sfloat, offset: Ellatix.ByteSize.Of<float3>(2)),
                InputAssemblyState = &input_assembly,
                RasterizationState = &rasterizer,
                DepthStencilState = isBlended ? RenderingPresets.ReverseZDepthStencil.DepthTestNoWrite : RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
                ColorBlendState = BlendState.BlendColorAlpha,
            };
            
            // Passed by ref so the offscreen target can complete the create info for its
            // attachments before the pipeline is created.
            Program.OffscreenTarget.SetupGraphicsPipeline(ref pipeline_ci);

            var pipeline = device.CreateGraphicsPipeline(default, pipeline_ci);

            // The modules are only needed during pipeline creation, so they are released once it
            // returns.
            device.DestroyShaderModule(vertex_shader);
            device.DestroyShaderModule(fragment_shader);

            return pipeline;
        }

        /// <summary>
        /// Uses the same vertex shader and vertex layout as the colour pipelines, with the
        /// PrePassIndirectFrag fragment shader, no macros and no specialization constant. It writes
        /// depth, disables blending and is set up for the opaque pre-pass target instead of the
        /// offscreen one.
        /// </summary>
        public static unsafe void BuildPrePassPipeline()
        {
            var renderer = Program.GetRenderer();
            var device = renderer.Device;

            var vert = ModLibrary.Get<ShaderReference>("StaticObjectVert");
            var frag = ModLibrary.Get<ShaderReference>("PrePassIndirectFrag");

            var vertex_shader = vert.CompileVariantWithCustomOptions(ShaderCompilerResolve.GetCompileOptionsWithIncludeCallback()).Value;
            var fragment_shader = frag.CompileVariantWithCustomOptions(ShaderCompilerResolve.GetCompileOptionsWithIncludeCallback()).Value;

            Span<VkPipelineShaderStageCreateInfo> shader_stages = [
                new()
                {
                    Name = "main"u8.AsPointer(),
                    Module = vertex_shader,
                    Stage = vert.Stage,
                },
                new()
                {
                    Name = "main"u8.AsPointer(),
                    Module = fragment_shader,
                    Stage = frag.Stage,
                },
            ];

            VkPipelineInputAssemblyStateCreateInfo input_assembly = new()
            {
                Topology = VkPrimitiveTopology.TriangleList,
            };

            VkPipelineRasterizationStateCreateInfo rasterizer = new()
            {
                CullMode = VkCullModeFlags.Back,
                FrontFace = VkFrontFace.CounterClockwise,
                PolygonMode = VkPolygonMode.Fill,
                LineWidth = 1f,
            };

            VkGraphicsPipelineCreateInfo pipeline_ci = new()
            {
                Layout = PrePassPipelineLayout,
                StageCount = shader_stages.Length,
                Stages = shader_stages.AsPointer(),
                DynamicState = renderer.DynamicStateInfo,
                ViewportState = renderer.ViewportState,
                VertexInputState = new VertexInput(1, 3).AddBinding(0, Ellatix.ByteSize.Of<float3>(2) + Ellatix.ByteSize.Of<float2>(), VkVertexInputRate.Vertex)
                .AddAttribute(location: 0, binding: 0, format: VkFormat.R32G32B32Sfloat, offset: Ellatix.ByteSize.Zero)
                .AddAttribute(location: 1, binding: 0, format: VkFormat.R32G32B32Sfloat, offset: Ellatix.ByteSize.Of<float3>())
                .AddAttribute(location: 2, binding: 0, format: VkFormat.R32G32Sfloat, offset: Ellatix.ByteSize.Of<float3>(2)),
                InputAssemblyState = &input_assembly,
                RasterizationState = &rasterizer,
                DepthStencilState = RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
                ColorBlendState = BlendState.BlendNone,
            };

            Program.Instance.PrePassRenderer.OpaquePrePassData.Target.SetupGraphicsPipeline(ref pipeline_ci);

            PrePassPipeline = device.CreateGraphicsPipeline(default, pipeline_ci);

            device.DestroyShaderModule(vertex_shader);
            device.DestroyShaderModule(fragment_shader);
        }

        /// <summary>
        /// Only the pipelines are recreated (the colour ones when Build made them); the layouts and
        /// sampler are kept. This is the path that picks up a changed CSM filter setting.
        /// </summary>
        public static void Rebuild()
        {
            // The pre-pass pipeline is always replaced.
            var device = Program.GetRenderer().Device;
            device.DestroyPipeline(PrePassPipeline);
            BuildPrePassPipeline();
            // A null PipelineLayout means only BuildPrePass has run, so there are no colour
            // pipelines to replace.
            if (PipelineLayout.IsNull())
                return;
            device.DestroyPipeline(Pipeline);
            device.DestroyPipeline(TerrainPipeline);
            device.DestroyPipeline(BlendedPipeline);
            BuildColorPipelines();
        }

        /// <summary>
        /// Model data goes first, then the pipelines before the layouts they were built with, and
        /// finally the set layouts and sampler. After Instances is cleared, UpdateRenderData has
        /// nothing to iterate.
        /// </summary>
        public static void Dispose()
        {
            var renderer = Program.GetRenderer();

            StaticObjectModel.Shared.Dispose();
            StaticObjectModel.Instances.Clear();

            renderer.Device.DestroyPipeline(Pipeline);
            renderer.Device.DestroyPipeline(TerrainPipeline);
            renderer.Device.DestroyPipeline(BlendedPipeline);
            renderer.Device.DestroyPipeline(PrePassPipeline);

            renderer.Device.DestroyPipelineLayout(PipelineLayout);
            renderer.Device.DestroyPipelineLayout(PrePassPipelineLayout);

            renderer.Device.DestroyDescriptorSetLayout(PerInstanceDataDescriptorSetLayout);
            renderer.Device.DestroyDescriptorSetLayout(PerDrawDataDescriptorSetLayout);

            renderer.Device.DestroySampler(Sampler);
        }

        public static void UpdateRenderData(Viewport viewport, int frameIndex)
        {
            // The span views the list's current storage, so the list must not be added to or
            // removed from while this loop runs.
            var span = StaticObjectModel.Instances.AsSpan();
            for (var i = 0; i < span.Length; i++)
            {
                var instance = span[i];
                instance.WriteInstancesToGpu(viewport, frameIndex);
            }
        }

        public static void UpdateDescriptorSets(Viewport viewport, int frameIndex)
        {
            StaticObjectModel.Shared.UpdateDescriptorSets(viewport, frameIndex);
        }

        public static void ClearFrameData(int frameIndex)
        {
            StaticObjectModel.Shared.ClearFrameData(frameIndex);
        }

        /// <summary>
        /// Opaque is recorded before terrain, each with its own pipeline; the blended bucket is
        /// recorded separately in WriteCommandsBlended.
        /// </summary>
        public static void WriteCommands(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
        {
            WriteCommandsColor(commandBuffer, viewport, frameIndex, Pipeline, StaticObjectModel.DrawBucket.Opaque);
            WriteCommandsColor(commandBuffer, viewport, frameIndex, TerrainPipeline, StaticObjectModel.DrawBucket.OpaqueTerrain);
        }

        public static void WriteCommandsBlended(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
        {
            WriteCommandsColor(commandBuffer, viewport, frameIndex, BlendedPipeline, StaticObjectModel.DrawBucket.Blended);
        }

        private static void WriteCommandsColor(CommandBuffer commandBuffer, Viewport viewport, int frameIndex, VkPipeline pipeline, StaticObjectModel.DrawBucket bucket)
        {
            // Without a nearby celestial nothing is recorded for any colour bucket, although the
            // pre-pass has no such check.
            var nearbyCelestial = viewport.GetCamera().NearbyCelestial;
            if (nearbyCelestial == null)
                return;

            var planetRenderer = Program.GetPlanetRenderer();
            var planetUboSlot = planetRenderer.RenderUboSlot(nearbyCelestial);

            // Terrain additionally needs a planet UBO slot and a billboarded celestial. Other
            // buckets still draw when the slot is negative, with set 9 left unbound.
            if (bucket == StaticObjectModel.DrawBucket.OpaqueTerrain &&
                (planetUboSlot < 0 || !nearbyCelestial.IsBillboarded()))
                return;

            commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, pipeline);

            Program.SetViewport(commandBuffer);

            // Dynamic offset selecting this viewport's slice of the global uniform buffer; it
            // pairs with the one dynamic descriptor in sets 0–1.
            var uboOffset = GlobalShaderBindings.DynamicOffset(viewport.Index);

            var isMainViewport = viewport == Program.MainViewport;

            var cascadedShadowSystem = Program.GetCSMSystem();

            var commandBufferBindHandle = commandBuffer;
            var shadowMapSystem = Program.SunShadowSystem;
            commandBufferBindHandle.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 0,
                [GlobalShaderBindings.DescriptorSet, Program.Instance.TextureSystem.DescriptorSet],
                [uboOffset]);
            // Sets 4 and 5 in one call, with offsets in the same order. Viewports other than the
            // main one get the unshadowed CSM set and its own offset.
            commandBufferBindHandle.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 4,
                [
                    isMainViewport ? cascadedShadowSystem.DescriptorSet : cascadedShadowSystem.UnShadowedDescriptorSet,
                    shadowMapSystem.TerrainShadowMap.MainSet
                ],
                [
                    isMainViewport ? cascadedShadowSystem.DescriptorDynamicOffset.Value : cascadedShadowSystem.UnShadowedDescriptorDynamicOffset.Value,
                    (uint)shadowMapSystem.TerrainMainDynamicOffset
                ]);

            // Set 6: the main viewport gets the primary light set, every other viewport the
            // secondary one.
            if (isMainViewport)
            {
                Program.LightSystem.BindDescriptorSet(commandBuffer, PipelineLayout, 6);
            }
            else
            {
                Program.LightSystem.BindSecondaryDescriptorSet(commandBuffer, PipelineLayout, 6);
            }

            commandBuffer.BindDescriptorSet(VkPipelineBindPoint.Graphics, PipelineLayout, 7, AmbientOcclusionRenderer.GetDescriptorSet());

            // Set 8's offset steps one stride per frame, e.g. frameIndex 2 gives 2 ×
            // DynamicUboStride.
            commandBuffer.BindDescriptorSet(VkPipelineBindPoint.Graphics, PipelineLayout, 8, Program.GetCloudShadowsRenderer().GetDescriptorSet(nearbyCelestial), (uint)(frameIndex * CloudShadowRenderData.DynamicUboStride));

            if (planetUboSlot >= 0)
            {
                // The planet offset picks this slot inside the frame's block of NumCelestials
                // entries, e.g. 4 celestials, frame 1, slot 2 gives (4×1+2) = 6 strides. The UV
                // offsets buffer advances one stride per frame.
                commandBuffer.BindDescriptorSet(VkPipelineBindPoint.Graphics, PipelineLayout, 9, 
                    nearbyCelestial.TextureSet,
                    [
                        (uint)(planetRenderer.NumCelestials * frameIndex + planetUboSlot) * planetRenderer.PlanetUboStride,
                        (uint)(planetRenderer.UvOffsetsBufferStride * frameIndex),
                    ]);
            }

            // Requires both the graphics setting and an atmosphere reference on the body's
            // template.
            var showAtmosphereScatter = GameSettings.Current.Graphics.Atmosphere && nearbyCelestial.BodyTemplate.AtmosphereReference != null;

            var showGlobalReflections = GameSettings.ShowReflections();

            // The star and atmosphere flags are set only when reflections are enabled; the third
            // flag is always false, and the fourth is true only without an editor.
            commandBuffer.PushConstants(PipelineLayout, VkShaderStageFlags.Fragment, Ellatix.ByteSize.Zero,
                new PBRPushConstants.Data(
                    showGlobalReflections && GameSettings.ShowStars(),
                    showGlobalReflections && GameSettings.ShowAtmosphere(),
                    false,
                    Program.Editor == null,
                    showAtmosphereScatter)
                );

            // Shared receives PipelineLayout and the bucket, so it draws only that bucket with the
            // sets bound above.
            StaticObjectModel.Shared.WriteCommands(commandBuffer, PipelineLayout, viewport, frameIndex, bucket);
        }

        /// <summary>
        /// Binds only sets 0 and 1 and pushes no constants. It draws Opaque and OpaqueTerrain with
        /// one pipeline and leaves Blended out. Unlike the colour pass, it has no celestial or
        /// planet-slot checks, so terrain-bucket objects reach the pre-pass even when the colour
        /// pass skips them.
        /// </summary>
        public static void WriteCommandsPrePass(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
        {
            commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, PrePassPipeline);

            Program.SetViewport(commandBuffer);

            var uboOffset = GlobalShaderBindings.DynamicOffset(viewport.Index);

            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PrePassPipelineLayout, 0,
                [GlobalShaderBindings.DescriptorSet, Program.Instance.TextureSystem.DescriptorSet],
                [uboOffset]);

            StaticObjectModel.Shared.WriteCommands(commandBuffer, PrePassPipelineLayout, viewport, frameIndex, StaticObjectModel.DrawBucket.Opaque);
            StaticObjectModel.Shared.WriteCommands(commandBuffer, PrePassPipelineLayout, viewport, frameIndex, StaticObjectModel.DrawBucket.OpaqueTerrain);
        }
    }
}
