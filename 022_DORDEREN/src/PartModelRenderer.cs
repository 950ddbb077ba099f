/*
 * Builds, rebuilds and tears down the Vulkan objects that draw part models in three passes: a lit
 * color pass, a depth-only opaque prepass, and shadow depth passes for cascaded shadow maps and
 * the light system. It also forwards per-frame work to the shared state of PartModel,
 * PartModelDynamic and PartModelGlass. Each nested static class keeps its samplers, descriptor set
 * layouts, pipeline layouts and pipelines in static fields. Build creates them, Rebuild recreates
 * only the pipelines, and Dispose destroys them. The outer Build, Rebuild and Dispose call the
 * nested classes in a fixed order, and PrePassData reuses two of ColorData's descriptor set
 * layouts. Each pass binds its pipeline and shared descriptor sets, lets the model types record
 * their draws, then switches to a second pipeline for PartModelDynamic.
 */
using System;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.Pointers.Extensions;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Core;
using DORDEREN.Rendering.Lighting;
using DORDEREN.Rendering.PBR.PushConstants;
using RenderCore;
using RenderCore.Shaders;
using Ellatix.Monitor;

namespace DORDEREN
{
    /// <summary>
    /// Holds no fields of its own; every GPU object lives in the static fields of the nested
    /// classes or in the model types' shared state.
    /// </summary>
    public static class PartModelRenderer
    {
        /// <summary>
        /// Order matters: PrePassData.Build copies ColorData.PerInstanceDataDescriptorSetLayout and
        /// reads ColorData.PerDrawDataDescriptorSetLayout, so ColorData must be built before it.
        /// The three pass classes are built before the shared state of the three model types.
        /// </summary>
        public static void Build()
        {
            ColorData.Build();
            DepthData.Build();
            PrePassData.Build();
            PartModel.Shared.Build();
            PartModelDynamic.Shared.Build();
            PartModelGlass.Shared.Build();
        }

        /// <summary>
        /// In the three pass classes this recreates only pipelines; samplers, descriptor set
        /// layouts and pipeline layouts stay. Shader variants and the shadow filter are read from
        /// GameSettings at pipeline build time, so this is how changed vessel water, frost or
        /// shadow-filter settings reach the shaders.
        /// </summary>
        public static void Rebuild()
        {
            ColorData.Rebuild();
            DepthData.Rebuild();
            PrePassData.Rebuild();
            PartModel.Shared.Rebuild();
            PartModelDynamic.Shared.Rebuild();
            PartModelGlass.Shared.Rebuild();
        }

        /// <summary>
        /// Destroys what Build created. PrePassData.Dispose leaves alone the descriptor set layouts
        /// it borrowed from ColorData, so each of those is destroyed once, by ColorData.Dispose.
        /// Vulkan requires that no pending GPU work still uses these objects when they are
        /// destroyed.
        /// </summary>
        public static void Dispose()
        {
            ColorData.Dispose();
            DepthData.Dispose();
            PrePassData.Dispose();
            PartModel.Shared.Dispose();
            PartModelDynamic.Shared.Dispose();
            PartModelGlass.Shared.Dispose();
        }

        /// <summary>
        /// Walks the Instances collection of each of the three model types, glass included, and has
        /// every instance write its data for this viewport and frame index to GPU memory; nothing
        /// is recorded into a command buffer here.
        /// </summary>
        public static void UpdateRenderData(Viewport viewport, int frameIndex)
        {
            foreach (var item in PartModel.Instances)
            {
                item.WriteInstancesToGpu(viewport, frameIndex);
            }

            foreach (var item in PartModelDynamic.Instances)
            {
                item.WriteInstancesToGpu(viewport, frameIndex);
            }

            foreach (var item in PartModelGlass.Instances)
            {
                item.WriteInstancesToGpu(viewport, frameIndex);
            }
        }

        /// <summary>
        /// Forwards descriptor set updates for this viewport and frame index to the shared state of
        /// each model type, glass included.
        /// </summary>
        public static void UpdateDescriptorSets(Viewport viewport, int frameIndex)
        {
            PartModel.Shared.UpdateDescriptorSets(viewport, frameIndex);
            PartModelDynamic.Shared.UpdateDescriptorSets(viewport, frameIndex);
            PartModelGlass.Shared.UpdateDescriptorSets(viewport, frameIndex);
        }

        /// <summary>
        /// Forwards per-frame cleanup for frameIndex to each model type. PartModelGlass takes part
        /// in build, instance writes, descriptor updates and cleanup, but none of the
        /// command-writing methods in this file draws it.
        /// </summary>
        public static void ClearFrameData(int frameIndex)
        {
            PartModel.Shared.ClearFrameData(frameIndex);
            PartModelDynamic.Shared.ClearFrameData(frameIndex);
            PartModelGlass.Shared.ClearFrameData(frameIndex);
        }

        /// <summary>
        /// Objects for the lit color pass: a sampler, the two per-model descriptor set layouts that
        /// PrePassData also uses, one pipeline layout with eight sets and a fragment push-constant
        /// range, and two pipelines that differ only in shader macros.
        /// </summary>
        public static class ColorData
        {
            /// <summary>
            /// Created in Build with linear filtering and linear mip blending, repeat wrapping on
            /// all three axes, 8x anisotropy and an LOD range of 0 to 16; destroyed in Dispose.
            /// </summary>
            public static VkSampler Sampler;
            /// <summary>
            /// Set 3 of PipelineLayout: one storage buffer at binding 0, visible to the vertex
            /// stage only. PrePassData aliases this handle and does not destroy it.
            /// </summary>
            public static DescriptorSetLayoutEx PerInstanceDataDescriptorSetLayout;
            /// <summary>
            /// Set 2 of PipelineLayout: a storage buffer at binding 0 and a standalone sampler at
            /// binding 1, both fragment-only. PrePassData's layout uses it at set 2 as well.
            /// </summary>
            public static DescriptorSetLayoutEx PerDrawDataDescriptorSetLayout;
            /// <summary>
            /// Shared by Pipeline and PipelineDynamic, so the descriptor sets and push constants
            /// recorded in WriteCommands stay valid when the pipeline is switched between the two
            /// model types.
            /// </summary>
            public static VkPipelineLayout PipelineLayout;
            public static VkPipeline Pipeline;
            /// <summary>
            /// Built like Pipeline, but ENABLE_TEMPERATURE replaces ENABLE_EMISSIVE in both shader
            /// stages; WriteCommands uses it for PartModelDynamic.
            /// </summary>
            public static VkPipeline PipelineDynamic;

            public static void Build()
            {
                var renderer = Program.GetRenderer();
                var inDevice = renderer.Device;

                // MaxLod 16 allows mip levels 0 through 16, enough for the full chain of a texture
                // 65536 texels wide (log2 65536 = 16). Comparison is off, so this is an ordinary
                // filtering sampler, not a depth-compare one.
                VkSamplerCreateInfo info = new VkSamplerCreateInfo();
                info.MagFilter = VkFilter.Linear;
                info.MinFilter = VkFilter.Linear;
                info.MipmapMode = VkSamplerMipmapMode.Linear;
                info.AddressModeU = VkSamplerAddressMode.Repeat;
                info.AddressModeV = VkSamplerAddressMode.Repeat;
                info.AddressModeW = VkSamplerAddressMode.Repeat;
                info.MipLodBias = 0.0f;
                info.AnisotropyEnable = true;
                info.MaxAnisotropy = 8;
                info.CompareEnable = false;
                info.CompareOp = VkCompareOp.Never;
                info.MinLod = 0.0f;
                info.MaxLod = 16.0f;
                info.BorderColor = VkBorderColor.FloatOpaqueBlack;
                info.UnnormalizedCoordinates = false;
                Sampler = inDevice.CreateSampler(ref info);

                inDevice = renderer.Device;
                // scoped confines this ref-struct local to the method, which lets its Bindings
                // refer to the collection expression and the stackalloc span assigned below.
                scoped DescriptorSetLayoutEx.CreateInfo storageLayoutCreateInfo = new DescriptorSetLayoutEx.CreateInfo();
                VkDescriptorSetLayoutBinding storageBuffer = new VkDescriptorSetLayoutBinding
                {
                    Binding = 0,
                    DescriptorType = VkDescriptorType.StorageBuffer,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.Vertex
                };
                // The collection expression needs to live only until CreateDescriptorSetLayout on
                // the next statement reads it.
                storageLayoutCreateInfo.Bindings = [storageBuffer];

                PerInstanceDataDescriptorSetLayout = inDevice.CreateDescriptorSetLayout(storageLayoutCreateInfo);

                inDevice = renderer.Device;
                storageLayoutCreateInfo = new DescriptorSetLayoutEx.CreateInfo();
                // Per-draw bindings: binding 0 is a storage buffer and binding 1 a standalone
                // sampler (not a combined image sampler), both visible only to the fragment stage.
                Span<VkDescriptorSetLayoutBinding> descriptorSetBindings = stackalloc VkDescriptorSetLayoutBinding[]
                {
                    new VkDescriptorSetLayoutBinding
                    {
                        Binding = 0,
                        DescriptorType = VkDescriptorType.StorageBuffer,
                        DescriptorCount = 1,
                        StageFlags = VkShaderStageFlags.Fragment
                    },
                    new VkDescriptorSetLayoutBinding
                    {
                        Binding = 1,
                        DescriptorType = VkDescriptorType.Sampler,
                        DescriptorCount = 1,
                        StageFlags = VkShaderStageFlags.Fragment
                    }
                };
                storageLayoutCreateInfo.Bindings = descriptorSetBindings;

                PerDrawDataDescriptorSetLayout = inDevice.CreateDescriptorSetLayout(storageLayoutCreateInfo);

                // One range starting at offset 0, sized to PBRPushConstants.Data and visible to
                // the fragment stage; WriteCommands pushes one such struct at offset zero.
                VkPushConstantRange pcRange = new VkPushConstantRange
                {
                    StageFlags = VkShaderStageFlags.Fragment,
                    Offset = (ByteSize32)ByteSize.Zero,
                    Size = (ByteSize32)ByteSize.Of<PBRPushConstants.Data>()
                };

                inDevice = renderer.Device;
                // Array order sets the set numbers used in WriteCommands: 0 global bindings, 1
                // texture system, 2 per-draw data, 3 per-instance data, 4 selected-part texture, 5
                // CSM, 6 lights, 7 ambient occlusion. Reordering it shifts every firstSet index
                // there and must match the shaders' set numbers.
                PipelineLayout = inDevice.CreatePipelineLayout(stackalloc VkDescriptorSetLayout[]
                {
                    GlobalShaderBindings.DescriptorSetLayout,
                    Program.Instance.TextureSystem.Layout,
                    PerDrawDataDescriptorSetLayout,
                    PerInstanceDataDescriptorSetLayout,
                    PartSelectedRenderer.SelectedTextureDescriptorSetLayout,
                    Program.GetCSMSystem().DescriptorSetLayout,
                    Program.LightSystem.DescriptorSetLayout,
                    AmbientOcclusionRenderer.DescriptorSetLayout
                }, stackalloc VkPushConstantRange[] { pcRange });

                // Both pipelines are created against PipelineLayout, so they must be built after
                // it.
                BuildPipelineModel();
                BuildPipelineDynamic();
            }

            /// <summary>
            /// Compiles a shader variant for the current graphics settings and creates Pipeline,
            /// which WriteCommands uses for PartModel. The compiled modules are owned by this
            /// method and destroyed once the pipeline exists.
            /// </summary>
            public static unsafe void BuildPipelineModel()
            {
                var renderer = Program.GetRenderer();
                var inDevice = renderer.Device;

                ShaderReference vertexShaderText = ModLibrary.Get<ShaderReference>("MeshIndirectVert");
                ShaderReference fragmentShaderText = ModLibrary.Get<ShaderReference>("MeshIndirectFrag");
                // Each stage gets its own fresh options. Emissive and thin film are always
                // defined, while wetness and frost follow the current vessel graphics settings, so
                // a change to those settings takes effect only after Rebuild.
                var vertexOptions = ShaderCompilerResolve.GetCompileOptionsWithIncludeCallback();
                vertexOptions.AddMacroDefinition("ENABLE_EMISSIVE"u8, ReadOnlySpan<byte>.Empty);
                vertexOptions.AddMacroDefinition("ENABLE_THIN_FILM"u8, ReadOnlySpan<byte>.Empty);
                if (GameSettings.Current.Graphics.VesselWater)
                    vertexOptions.AddMacroDefinition("ENABLE_WETNESS"u8, ReadOnlySpan<byte>.Empty);
                if (GameSettings.Current.Graphics.VesselFrost)
                    vertexOptions.AddMacroDefinition("ENABLE_FROST"u8, ReadOnlySpan<byte>.Empty);
                var vertexShader = vertexShaderText.CompileVariantWithCustomOptions(vertexOptions);
                // The fragment stage receives exactly the same macro set as the vertex stage, so
                // both halves of the variant are compiled under the same feature switches.
                var fragmentOptions = ShaderCompilerResolve.GetCompileOptionsWithIncludeCallback();
                fragmentOptions.AddMacroDefinition("ENABLE_EMISSIVE"u8, ReadOnlySpan<byte>.Empty);
                fragmentOptions.AddMacroDefinition("ENABLE_THIN_FILM"u8, ReadOnlySpan<byte>.Empty);
                if (GameSettings.Current.Graphics.VesselWater)
                    fragmentOptions.AddMacroDefinition("ENABLE_WETNESS"u8, ReadOnlySpan<byte>.Empty);
                if (GameSettings.Current.Graphics.VesselFrost)
                    fragmentOptions.AddMacroDefinition("ENABLE_FROST"u8, ReadOnlySpan<byte>.Empty);
                var fragmentShader = fragmentShaderText.CompileVariantWithCustomOptions(fragmentOptions);

                // Index 0 is the vertex stage and index 1 the fragment stage; the specialization
                // info below is attached by index, so this order must be kept.
                Span<VkPipelineShaderStageCreateInfo> shaderStages = stackalloc VkPipelineShaderStageCreateInfo[]
                {
                    new VkPipelineShaderStageCreateInfo
                    {
                        // UTF-8 string literals are null-terminated and backed by static data,
                        // which the C-string entry-point name Vulkan reads requires.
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

                // The shadow-map filter setting reaches the fragment shader as specialization
                // constant 10, a 4-byte int at offset 0 of filterSc. The create info stores the
                // addresses of filterSc, specEntry and specInfo, so these locals must stay alive
                // until CreateGraphicsPipeline below, which holds because that call is in this
                // same method.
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
                // Only the fragment stage is specialized; the vertex stage has no specialization
                // info.
                shaderStages[1].SpecializationInfo = &specInfo;

                var topology = new VkPipelineInputAssemblyStateCreateInfo
                {
                    Topology = VkPrimitiveTopology.TriangleList
                };

                // Back faces are culled and counter-clockwise winding is front-facing, so visible
                // triangles must be wound counter-clockwise.
                var rasterizer = new VkPipelineRasterizationStateCreateInfo
                {
                    CullMode = VkCullModeFlags.Back,
                    FrontFace = VkFrontFace.CounterClockwise,
                    PolygonMode = VkPolygonMode.Fill,
                    LineWidth = 1.0f,
                };

                // One per-vertex binding with a 32-byte stride (two float3 of 12 bytes each plus
                // one 8-byte float2), read as attributes 0, 1 and 2: a float3 at offset 0, a
                // float3 at offset 12 and a float2 at offset 24. Dynamic and viewport state come
                // from the renderer, depth uses the reverse-Z test-and-write preset and blending
                // uses the color-alpha preset.
                VkGraphicsPipelineCreateInfo pipelineCreateInfo = new VkGraphicsPipelineCreateInfo
                {
                    Layout = PipelineLayout,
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
                    DepthStencilState = (VkPipelineDepthStencilStateCreateInfo*)RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
                    ColorBlendState = (VkPipelineColorBlendStateCreateInfo*)Presets.BlendState.BlendColorAlpha
                };

                // Runs after every other field is set and before creation, because the offscreen
                // target receives the create info by reference and may change it.
                Program.OffscreenTarget.SetupGraphicsPipeline(ref pipelineCreateInfo);

                // No pipeline cache is passed, so every build and rebuild creates the pipeline
                // without reusing earlier pipeline-creation work.
                Pipeline = inDevice.CreateGraphicsPipeline(default(VkPipelineCache), pipelineCreateInfo);

                // Vulkan allows shader modules to be destroyed once pipelines have been created
                // from them. These modules came from CompileVariantWithCustomOptions and belong to
                // this method, unlike the ShaderReference.Shader modules used elsewhere in this
                // file, which are never destroyed here.
                inDevice.DestroyShaderModule(vertexShader.Value);
                inDevice.DestroyShaderModule(fragmentShader.Value);
            }

            /// <summary>
            /// Same steps as BuildPipelineModel, except ENABLE_TEMPERATURE replaces ENABLE_EMISSIVE
            /// in both stages and the result goes to PipelineDynamic. Both pipelines draw with the
            /// same layout and descriptor sets in WriteCommands, so changes to the vertex layout,
            /// culling or specialization should be made in both methods.
            /// </summary>
            public static unsafe void BuildPipelineDynamic()
            {
                var renderer = Program.GetRenderer();
                var inDevice = renderer.Device;

                ShaderReference vertexShaderText = ModLibrary.Get<ShaderReference>("MeshIndirectVert");
                ShaderReference fragmentShaderText = ModLibrary.Get<ShaderReference>("MeshIndirectFrag");
                var vertexOptions = ShaderCompilerResolve.GetCompileOptionsWithIncludeCallback();
                vertexOptions.AddMacroDefinition("ENABLE_TEMPERATURE"u8, ReadOnlySpan<byte>.Empty);
                vertexOptions.AddMacroDefinition("ENABLE_THIN_FILM"u8, ReadOnlySpan<byte>.Empty);
                if (GameSettings.Current.Graphics.VesselWater)
                    vertexOptions.AddMacroDefinition("ENABLE_WETNESS"u8, ReadOnlySpan<byte>.Empty);
                if (GameSettings.Current.Graphics.VesselFrost)
                    vertexOptions.AddMacroDefinition("ENABLE_FROST"u8, ReadOnlySpan<byte>.Empty);
                var vertexShader = vertexShaderText.CompileVariantWithCustomOptions(vertexOptions);
                var fragmentOptions = ShaderCompilerResolve.GetCompileOptionsWithIncludeCallback();
                fragmentOptions.AddMacroDefinition("ENABLE_TEMPERATURE"u8, ReadOnlySpan<byte>.Empty);
                fragmentOptions.AddMacroDefinition("ENABLE_THIN_FILM"u8, ReadOnlySpan<byte>.Empty);
                if (GameSettings.Current.Graphics.VesselWater)
                    fragmentOptions.AddMacroDefinition("ENABLE_WETNESS"u8, ReadOnlySpan<byte>.Empty);
                if (GameSettings.Current.Graphics.VesselFrost)
                    fragmentOptions.AddMacroDefinition("ENABLE_FROST"u8, ReadOnlySpan<byte>.Empty);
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

                // The shadow filter is read again here, so a Rebuild after a settings change gives
                // both color pipelines the same value for constant 10.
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
                    Layout = PipelineLayout,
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
                    DepthStencilState = (VkPipelineDepthStencilStateCreateInfo*)RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
                    ColorBlendState = (VkPipelineColorBlendStateCreateInfo*)Presets.BlendState.BlendColorAlpha
                };

                // As in BuildPipelineModel, the target may adjust the create info by reference, so
                // this must stay the last step before creation.
                Program.OffscreenTarget.SetupGraphicsPipeline(ref pipelineCreateInfo);

                PipelineDynamic = inDevice.CreateGraphicsPipeline(default(VkPipelineCache), pipelineCreateInfo);

                inDevice.DestroyShaderModule(vertexShader.Value);
                inDevice.DestroyShaderModule(fragmentShader.Value);
            }

            /// <summary>
            /// Recreates both color pipelines under the current settings. The pipeline layout,
            /// descriptor set layouts and sampler are kept, so this works only after Build. No
            /// submitted command buffer may still use the old pipelines when they are destroyed.
            /// </summary>
            public static void Rebuild()
            {
                Program.GetRenderer().Device.DestroyPipeline(Pipeline);
                BuildPipelineModel();

                Program.GetRenderer().Device.DestroyPipeline(PipelineDynamic);
                BuildPipelineDynamic();
            }

            /// <summary>
            /// Pipelines are destroyed before the layout they were created with. This class
            /// destroys both descriptor set layouts, including the ones PrePassData borrowed.
            /// </summary>
            public static void Dispose()
            {
                var renderer = Program.GetRenderer();
                renderer.Device.DestroyPipeline(Pipeline);
                renderer.Device.DestroyPipeline(PipelineDynamic);
                renderer.Device.DestroyPipelineLayout(PipelineLayout);
                renderer.Device.DestroyDescriptorSetLayout(PerInstanceDataDescriptorSetLayout);
                renderer.Device.DestroyDescriptorSetLayout(PerDrawDataDescriptorSetLayout);
                renderer.Device.DestroySampler(Sampler);
            }

            /// <summary>
            /// Records the color pass for one viewport: binds Pipeline, the viewport and sets 0, 1
            /// and 4 to 7, pushes the PBR flags and lets PartModel record its draws, then switches
            /// to PipelineDynamic for PartModelDynamic. Sets 2 and 3 are not bound in this method.
            /// </summary>
            public static void WriteCommands(CommandBuffer inCommandBuffer, Viewport viewport, int frameIndex)
            {
                // Begin Color Pass
                using var __ = inCommandBuffer.TagRegion(Profiler.GpuTag.VehicleInstancing);

                inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, Pipeline);

                Program.SetViewport(inCommandBuffer);

                var CsmSystem = Program.GetCSMSystem();
                var LightSystem = Program.LightSystem;

                // Binds sets 0 and 1 with a single dynamic offset chosen by the viewport's index.
                // Vulkan requires the offset count to equal the number of dynamic descriptors in
                // the sets bound, so these two sets must hold exactly one.
                inCommandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 0, [
                    GlobalShaderBindings.DescriptorSet,
                    Program.Instance.TextureSystem.DescriptorSet
                ], [(ByteSize32)GlobalShaderBindings.DynamicOffset(viewport.Index)]);

                // Only the main viewport gets shadowed lighting, binding the CSM set with its
                // dynamic offset and the primary light set at 6. Other viewports bind the
                // unshadowed CSM set with its own offset and the secondary light set. Set 4, the
                // selected-part image, is the same in both branches.
                if (viewport == Program.MainViewport)
                {
                    inCommandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 4, [
                        PartSelectedRenderer.SelectedImageDescriptorSet,
                        CsmSystem.DescriptorSet
                    ], [(ByteSize32)CsmSystem.DescriptorDynamicOffset.Value]);
                    LightSystem.BindDescriptorSet(inCommandBuffer, PipelineLayout, 6);
                }
                else
                {
                    inCommandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 4, [
                        PartSelectedRenderer.SelectedImageDescriptorSet,
                        CsmSystem.UnShadowedDescriptorSet
                    ], [(ByteSize32)CsmSystem.UnShadowedDescriptorDynamicOffset.Value]);
                    LightSystem.BindSecondaryDescriptorSet(inCommandBuffer, PipelineLayout, 6);
                }
                // Set 7 is bound for every viewport after the branch, which completes sets 4 to 7.
                inCommandBuffer.BindDescriptorSet(VkPipelineBindPoint.Graphics, PipelineLayout, 7, AmbientOcclusionRenderer.GetDescriptorSet());
                // The star and atmosphere flags each also require ShowReflections: reflections off
                // with stars on gives false for the first flag. isVab is true when Program.Editor
                // is null, and the last argument is always false here.
                var showReflections = GameSettings.ShowReflections();
                var showStars = GameSettings.ShowStars();
                var showAtmosphere = GameSettings.ShowAtmosphere();
                var showThinFilmInterference = GameSettings.ShowThinFilmInterference();
                var isVab = Program.Editor == null;
                PBRPushConstants.Data pcData = new PBRPushConstants.Data(
                    showReflections && showStars,
                    showReflections && showAtmosphere,
                    showThinFilmInterference,
                    isVab,
                    false
                    );
                // Pushed once, before both draw batches; both pipelines share this layout's range,
                // so PipelineDynamic sees the same values.
                inCommandBuffer.PushConstants(PipelineLayout, VkShaderStageFlags.Fragment, ByteSize.Zero, pcData);

                PartModel.Shared.WriteCommandsColor(inCommandBuffer, viewport, frameIndex);

                // Binding a pipeline with the same layout leaves the descriptor sets and push
                // constants recorded above in place, so nothing is re-bound before
                // PartModelDynamic draws.
                inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, PipelineDynamic);
                PartModelDynamic.Shared.WriteCommandsColor(inCommandBuffer, viewport, frameIndex);
            }
        }

        /// <summary>
        /// Objects for depth-only shadow passes: one instance-data layout owned here, a
        /// cascaded-shadow pipeline whose layout carries a cascade-index push constant, and a
        /// light-system shadow pipeline whose layout has no push constants.
        /// </summary>
        public static class DepthData
        {
            /// <summary>
            /// A separate object from ColorData's per-instance layout but with the same shape, one
            /// vertex-stage storage buffer at binding 0; it is set 1 in both depth pipeline
            /// layouts.
            /// </summary>
            public static DescriptorSetLayoutEx InstanceDataDescriptorSetLayout;
            public static VkPipelineLayout CsmPipelineLayout;
            public static VkPipeline CsmPipeline;
            public static VkPipelineLayout LightSystemPipelineLayout;
            public static VkPipeline LightSystemPipeline;

            /// <summary>
            /// Uses the same 32-byte stride as the color pipelines, so the same vertex buffers can
            /// be read, but declares only attribute 0, the float3 at offset 0. The remaining 20
            /// bytes of each vertex are skipped by the stride.
            /// </summary>
            static public VertexInput VertexInput = new VertexInput(1, 1).AddBinding(0, ByteSize.Of<float3>((ElementCount)2) + ByteSize.Of<float2>(), VkVertexInputRate.Vertex)
                .AddAttribute(0, 0, VkFormat.R32G32B32Sfloat, new ByteSize(0));

            public static void Build()
            {
                var renderer = Program.GetRenderer();
                var inDevice = renderer.Device;

                scoped DescriptorSetLayoutEx.CreateInfo storageLayoutCreateInfo = new DescriptorSetLayoutEx.CreateInfo();

                VkDescriptorSetLayoutBinding storageBuffer = new VkDescriptorSetLayoutBinding
                {
                    Binding = 0,
                    DescriptorType = VkDescriptorType.StorageBuffer,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.Vertex
                };
                storageLayoutCreateInfo.Bindings = [storageBuffer];

                InstanceDataDescriptorSetLayout = inDevice.CreateDescriptorSetLayout(storageLayoutCreateInfo);

                // A 4-byte int visible to the vertex stage; AddCommandsCSM pushes the cascade
                // index into it.
                VkPushConstantRange pcRange = new VkPushConstantRange
                {
                    StageFlags = VkShaderStageFlags.Vertex,
                    Offset = (ByteSize32)ByteSize.Zero,
                    Size = (ByteSize32)ByteSize.Of<int>()
                };

                // CSM layout: set 0 is the CSM system's layout and set 1 the instance data.
                // AddCommandsCSM binds set 0 and passes this layout to the model types.
                CsmPipelineLayout = inDevice.CreatePipelineLayout(stackalloc VkDescriptorSetLayout[] {
                    Program.GetCSMSystem().DescriptorSetLayout,
                    InstanceDataDescriptorSetLayout
                }, stackalloc VkPushConstantRange[] { pcRange });

                CreateCsmPipeline(inDevice);

                // Light-system layout: set 0 is the light system's shadow layout and set 1 the
                // instance data, with no push-constant range.
                LightSystemPipelineLayout = inDevice.CreatePipelineLayout(stackalloc VkDescriptorSetLayout[] {
                    Program.LightSystem.GetShadowDescriptorSetLayout(),
                    InstanceDataDescriptorSetLayout
                }, default);

                CreateLightSystemPipeline(inDevice);
            }

            /// <summary>
            /// Both faces are rasterized and depth bias is on, with constant 1.25, slope 2.0 and
            /// clamp 0, which Vulkan treats as no clamping. Depth clamping keeps geometry beyond
            /// the near or far plane instead of clipping it, and needs the depthClamp device
            /// feature.
            /// </summary>
            public static VkPipelineRasterizationStateCreateInfo CreateRasterizationStateCreateInfo() => new VkPipelineRasterizationStateCreateInfo
            {
                RasterizerDiscardEnable = false,
                PolygonMode = VkPolygonMode.Fill,
                CullMode = VkCullModeFlags.None,
                FrontFace = VkFrontFace.CounterClockwise,
                DepthBiasEnable = true,
                DepthBiasConstantFactor = 1.25f,
                DepthBiasClamp = 0.0f,
                DepthBiasSlopeFactor = 2.00f,
                DepthClampEnable = true,
                LineWidth = 1.0f
            };

            /// <summary>
            /// Creates the CSM depth pipeline: a vertex stage only, no color blending and depth
            /// bias left dynamic. Because bias is dynamic, Vulkan ignores the 1.25 and 2.0 factors
            /// in the rasterizer state and uses whatever SetDepthBias records in AddCommandsCSM.
            /// </summary>
            public static unsafe void CreateCsmPipeline(DeviceEx inDevice)
            {
                var CsmSystem = Program.GetCSMSystem();

                // Uses the ShaderReference's prebuilt module, so nothing is compiled or destroyed
                // in this method.
                ShaderReference vertexShaderText = ModLibrary.Get<ShaderReference>("ShadowPassNoPushCSM");
                Span<VkPipelineShaderStageCreateInfo> shaderStages = stackalloc VkPipelineShaderStageCreateInfo[]
                {
                    new VkPipelineShaderStageCreateInfo
                    {
                        Name = (byte*)Presets.Entrypoint.Main,
                        Module = vertexShaderText.Shader.Value,
                        Stage = vertexShaderText.Stage
                    }
                };

                var rasterizer = CreateRasterizationStateCreateInfo();

                // Depth bias is the only dynamic state, so every other piece of state in this
                // create info is fixed when the pipeline is created.
                VkDynamicState* dynamicStates = stackalloc VkDynamicState[]
                {
                    VkDynamicState.DepthBias
                };

                VkPipelineDynamicStateCreateInfo dynamicState = new VkPipelineDynamicStateCreateInfo
                {
                    DynamicStateCount = 1,
                    DynamicStates = dynamicStates
                };

                VkGraphicsPipelineCreateInfo pipelineCreateInfo = new VkGraphicsPipelineCreateInfo
                {
                    Layout = CsmPipelineLayout,
                    StageCount = shaderStages.Length,
                    Stages = shaderStages.AsPointer(),
                    DynamicState = &dynamicState,
                    VertexInputState = (VkPipelineVertexInputStateCreateInfo*)VertexInput,
                    InputAssemblyState = (VkPipelineInputAssemblyStateCreateInfo*)Presets.InputAssembly.TriangleList,
                    RasterizationState = &rasterizer,
                    DepthStencilState = (VkPipelineDepthStencilStateCreateInfo*)Presets.DepthStencil.DepthTestWrite,
                    ColorBlendState = (VkPipelineColorBlendStateCreateInfo*)Presets.BlendState.BlendNone
                };

                // The CSM system receives the create info by reference after all other fields are
                // set and may change it before creation.
                CsmSystem.SetupGraphicsPipeline(ref pipelineCreateInfo);

                CsmPipeline = inDevice.CreateGraphicsPipeline(default(VkPipelineCache), pipelineCreateInfo);
            }

            /// <summary>
            /// Prepares only the vertex stage and lets the light system create the pipeline from
            /// this class's layout and vertex input, writing the handle straight into
            /// LightSystemPipeline.
            /// </summary>
            public static unsafe void CreateLightSystemPipeline(DeviceEx inDevice)
            {
                ShaderReference vertexShaderText = ModLibrary.Get<ShaderReference>("ShadowPassNoPush");
                Span<VkPipelineShaderStageCreateInfo> shaderStages = stackalloc VkPipelineShaderStageCreateInfo[]
                {
                    new VkPipelineShaderStageCreateInfo
                    {
                        Name = (byte*)Presets.Entrypoint.Main,
                        Module = vertexShaderText.Shader.Value,
                        Stage = vertexShaderText.Stage
                    }
                };

                Program.LightSystem.CreateShadowPipeline(out LightSystemPipeline, LightSystemPipelineLayout, shaderStages, VertexInput);
            }

            /// <summary>
            /// Recreates both shadow pipelines in place; the pipeline layouts and
            /// InstanceDataDescriptorSetLayout are kept, so Build must have run first.
            /// </summary>
            public static void Rebuild()
            {
                var inDevice = Program.GetRenderer().Device;
                inDevice.DestroyPipeline(CsmPipeline);
                CreateCsmPipeline(inDevice);

                inDevice.DestroyPipeline(LightSystemPipeline);
                CreateLightSystemPipeline(inDevice);
            }

            /// <summary>
            /// Each pipeline is destroyed before its layout, and the instance-data layout last,
            /// after both pipeline layouts that use it.
            /// </summary>
            public static void Dispose()
            {
                var renderer = Program.GetRenderer();
                renderer.Device.DestroyPipeline(CsmPipeline);
                renderer.Device.DestroyPipelineLayout(CsmPipelineLayout);
                renderer.Device.DestroyPipeline(LightSystemPipeline);
                renderer.Device.DestroyPipelineLayout(LightSystemPipelineLayout);
                renderer.Device.DestroyDescriptorSetLayout(InstanceDataDescriptorSetLayout);
            }

            /// <summary>
            /// Records depth draws for one cascade: binds CsmPipeline and sets the dynamic depth
            /// bias from the CSM system's current settings, with a bias clamp of 0. It then binds
            /// set 0 with its one dynamic offset and pushes inCascade as the 4-byte vertex
            /// constant. Both model types record with CsmPipelineLayout; PartModelGlass is not
            /// drawn.
            /// </summary>
            public static void AddCommandsCSM(CommandBuffer inCmdBuffer, Viewport viewport, int inFrameIndex, int inCascade)
            {
                var CsmSystem = Program.GetCSMSystem();

                inCmdBuffer.BindPipeline(VkPipelineBindPoint.Graphics, CsmPipeline);
                inCmdBuffer.SetDepthBias(CsmSystem.CurrentSettings.VkDepthBias, 0, CsmSystem.CurrentSettings.VkSlopeBias);

                inCmdBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, CsmPipelineLayout, 0,
                    [CsmSystem.DescriptorSet], [(ByteSize32)CsmSystem.DescriptorDynamicOffset.Value]);
                inCmdBuffer.PushConstants(CsmPipelineLayout, VkShaderStageFlags.Vertex, ByteSize.Zero, inCascade);

                PartModel.Shared.WriteCommandsDepth(inCmdBuffer, CsmPipelineLayout, viewport, inFrameIndex);
                PartModelDynamic.Shared.WriteCommandsDepth(inCmdBuffer, CsmPipelineLayout, viewport, inFrameIndex);
            }

            /// <summary>
            /// Binds DeviceMeshInterleaved's shared buffers on the given command buffer; no
            /// pipeline or descriptor set is bound here.
            /// </summary>
            public static void BindSharedBuffers(CommandBuffer inCmdBuffer)
            {
                DeviceMeshInterleaved.Shared.BindBuffers(inCmdBuffer);
            }

            /// <summary>
            /// Binds no pipeline: the caller must already have bound one compatible with
            /// LightSystemPipelineLayout, which is the layout the model types receive.
            /// </summary>
            public static void AddSetAndDrawCommands(CommandBuffer inCmdBuffer, Viewport viewport, int inFrameIndex)
            {
                PartModel.Shared.WriteCommandsSetAndDraw(inCmdBuffer, LightSystemPipelineLayout, viewport, inFrameIndex);
                PartModelDynamic.Shared.WriteCommandsSetAndDraw(inCmdBuffer, LightSystemPipelineLayout, viewport, inFrameIndex);
            }

            /// <summary>
            /// Like AddSetAndDrawCommands, but records the shadow draws for the single light chosen
            /// by inLightIndex.
            /// </summary>
            public static void AddSetAndDrawShadowCommands(CommandBuffer inCmdBuffer, Viewport viewport, int inFrameIndex, int inLightIndex)
            {
                PartModel.Shared.WriteShadowCommandsSetAndDraw(inCmdBuffer, LightSystemPipelineLayout, viewport, inFrameIndex, inLightIndex);
                PartModelDynamic.Shared.WriteShadowCommandsSetAndDraw(inCmdBuffer, LightSystemPipelineLayout, viewport, inFrameIndex, inLightIndex);
            }

            /// <summary>
            /// Builds shadow draws for the casting lights in both model types and reports whether
            /// either has any. |= is used rather than ||, so PartModelDynamic's build still runs
            /// when PartModel returned true; true then false runs both and returns true.
            /// </summary>
            public static bool BuildShadowDraws(Viewport inViewport, ReadOnlySpan<Light> inCastingLights, int inFrameIndex)
            {
                var hasDraws = PartModel.Shared.BuildShadowDraws(inViewport, inCastingLights, inFrameIndex);
                hasDraws |= PartModelDynamic.Shared.BuildShadowDraws(inViewport, inCastingLights, inFrameIndex);
                return hasDraws;
            }

            /// <summary>
            /// Short-circuits: PartModelDynamic is not queried when PartModel already has shadow
            /// draws for this light.
            /// </summary>
            public static bool LightHasShadowDraws(Viewport inViewport, int inLightIndex) =>
                PartModel.Shared.LightHasShadowDraws(inViewport, inLightIndex) ||
                PartModelDynamic.Shared.LightHasShadowDraws(inViewport, inLightIndex);
        }

        /// <summary>
        /// Objects for the opaque depth prepass: its own sampler, a pipeline layout made of four
        /// shared set layouts, and two pipelines with blending off and no push constants.
        /// </summary>
        public static class PrePassData
        {
            /// <summary>
            /// Created in Build with the same settings as ColorData.Sampler and destroyed in
            /// Dispose.
            /// </summary>
            public static VkSampler Sampler;
            /// <summary>
            /// An alias of ColorData.PerInstanceDataDescriptorSetLayout, not a new object; Dispose
            /// leaves it to ColorData.
            /// </summary>
            public static DescriptorSetLayoutEx InstanceDataDescriptorSetLayout;
            public static VkPipelineLayout PipelineLayout;
            public static VkPipeline Pipeline;
            public static VkPipeline PipelineDynamic;

            public static void Build()
            {
                var renderer = Program.GetRenderer();
                var inDevice = renderer.Device;

                VkSamplerCreateInfo info = new VkSamplerCreateInfo();
                info.MagFilter = VkFilter.Linear;
                info.MinFilter = VkFilter.Linear;
                info.MipmapMode = VkSamplerMipmapMode.Linear;
                info.AddressModeU = VkSamplerAddressMode.Repeat;
                info.AddressModeV = VkSamplerAddressMode.Repeat;
                info.AddressModeW = VkSamplerAddressMode.Repeat;
                info.MipLodBias = 0.0f;
                info.AnisotropyEnable = true;
                info.MaxAnisotropy = 8;
                info.CompareEnable = false;
                info.CompareOp = VkCompareOp.Never;
                info.MinLod = 0.0f;
                info.MaxLod = 16.0f;
                info.BorderColor = VkBorderColor.FloatOpaqueBlack;
                info.UnnormalizedCoordinates = false;
                Sampler = inDevice.CreateSampler(ref info);

                // Copies ColorData's handle, so ColorData.Build must have run first; before that
                // this would read an unset field.
                InstanceDataDescriptorSetLayout = ColorData.PerInstanceDataDescriptorSetLayout;

                // Sets 0 to 3 match ColorData's layout in content and order (global, texture
                // system, per-draw, per-instance). There are no sets 4 to 7 and no push-constant
                // range.
                PipelineLayout = inDevice.CreatePipelineLayout(stackalloc VkDescriptorSetLayout[]
                {
                    GlobalShaderBindings.DescriptorSetLayout,
                    Program.Instance.TextureSystem.Layout,
                    ColorData.PerDrawDataDescriptorSetLayout,
                    InstanceDataDescriptorSetLayout
                }, default);

                BuildPipelineModel(out Pipeline);
                BuildPipelineDynamic(out PipelineDynamic);
            }

            /// <summary>
            /// Builds the PartModel prepass pipeline from both ShaderReferences' prebuilt modules,
            /// so no shader is compiled or destroyed here; the handle is returned through the out
            /// parameter.
            /// </summary>
            public static unsafe void BuildPipelineModel(out VkPipeline outPipeline)
            {
                var renderer = Program.GetRenderer();
                var inDevice = renderer.Device;

                ShaderReference vertexShaderText = ModLibrary.Get<ShaderReference>("MeshIndirectVert");
                ShaderReference fragmentShaderText = ModLibrary.Get<ShaderReference>("PrePassIndirectFrag");
                Span<VkPipelineShaderStageCreateInfo> shaderStages = stackalloc VkPipelineShaderStageCreateInfo[]
                {
                    new VkPipelineShaderStageCreateInfo
                    {
                        Name = "main"u8.AsPointer(),
                        Module = vertexShaderText.Shader.Value,
                        Stage = vertexShaderText.Stage
                    },
                    new VkPipelineShaderStageCreateInfo
                    {
                        Name = "main"u8.AsPointer(),
                        Module = fragmentShaderText.Shader.Value,
                        Stage = fragmentShaderText.Stage
                    }
                };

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

                // Culling and vertex layout are the same as in the color pipelines, but blending
                // is off and the pipeline is set up for the opaque prepass target instead of the
                // offscreen target.
                VkGraphicsPipelineCreateInfo pipelineCreateInfo = new VkGraphicsPipelineCreateInfo
                {
                    Layout = PipelineLayout,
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
                    DepthStencilState = (VkPipelineDepthStencilStateCreateInfo*)RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
                    ColorBlendState = (VkPipelineColorBlendStateCreateInfo*)Presets.BlendState.BlendNone
                };

                // The prepass target receives the create info by reference after all other fields
                // are set and may change it before creation.
                Program.Instance.PrePassRenderer.OpaquePrePassData.Target.SetupGraphicsPipeline(ref pipelineCreateInfo);

                outPipeline = inDevice.CreateGraphicsPipeline(default(VkPipelineCache), pipelineCreateInfo);
            }

            /// <summary>
            /// Builds the PartModelDynamic prepass pipeline. Only the vertex shader is recompiled,
            /// with temperature, thin film and wetness always defined regardless of settings, while
            /// the fragment stage uses the prebuilt PrePassIndirectFrag module.
            /// </summary>
            public static unsafe void BuildPipelineDynamic(out VkPipeline outPipeline)
            {
                var renderer = Program.GetRenderer();
                var inDevice = renderer.Device;

                ShaderReference vertexShaderText = ModLibrary.Get<ShaderReference>("MeshIndirectVert");
                ShaderReference fragmentShaderText = ModLibrary.Get<ShaderReference>("PrePassIndirectFrag");
                var vertexOptions = ShaderCompilerResolve.GetCompileOptionsWithIncludeCallback();
                vertexOptions.AddMacroDefinition("ENABLE_TEMPERATURE"u8, ReadOnlySpan<byte>.Empty);
                vertexOptions.AddMacroDefinition("ENABLE_THIN_FILM"u8, ReadOnlySpan<byte>.Empty);
                vertexOptions.AddMacroDefinition("ENABLE_WETNESS"u8, ReadOnlySpan<byte>.Empty);
                var vertexShader = vertexShaderText.CompileVariantWithCustomOptions(vertexOptions);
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
                        Module = fragmentShaderText.Shader.Value,
                        Stage = fragmentShaderText.Stage
                    }
                };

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
                    Layout = PipelineLayout,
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
                    DepthStencilState = (VkPipelineDepthStencilStateCreateInfo*)RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
                    ColorBlendState = (VkPipelineColorBlendStateCreateInfo*)Presets.BlendState.BlendNone
                };

                Program.Instance.PrePassRenderer.OpaquePrePassData.Target.SetupGraphicsPipeline(ref pipelineCreateInfo);

                outPipeline = inDevice.CreateGraphicsPipeline(default(VkPipelineCache), pipelineCreateInfo);

                // Only the compiled vertex module belongs to this method; the fragment module
                // belongs to its ShaderReference and is left alone.
                inDevice.DestroyShaderModule(vertexShader.Value);
            }

            /// <summary>
            /// Destroys both pipelines, then recreates them through the out parameters. The
            /// pipeline layout and the borrowed set layouts remain.
            /// </summary>
            public static void Rebuild()
            {
                var renderer = Program.GetRenderer();

                renderer.Device.DestroyPipeline(Pipeline);
                renderer.Device.DestroyPipeline(PipelineDynamic);

                BuildPipelineModel(out Pipeline);
                BuildPipelineDynamic(out PipelineDynamic);
            }

            /// <summary>
            /// Destroys the two pipelines, this class's pipeline layout and its sampler.
            /// InstanceDataDescriptorSetLayout and ColorData's per-draw layout are left to
            /// ColorData.Dispose.
            /// </summary>
            public static void Dispose()
            {
                var renderer = Program.GetRenderer();
                renderer.Device.DestroyPipeline(Pipeline);
                renderer.Device.DestroyPipeline(PipelineDynamic);
                renderer.Device.DestroyPipelineLayout(PipelineLayout);
                renderer.Device.DestroySampler(Sampler);
            }

            /// <summary>
            /// Records the prepass for one viewport: binds Pipeline, the viewport and sets 0 and 1
            /// with the viewport's dynamic offset, lets PartModel draw, then switches to
            /// PipelineDynamic for PartModelDynamic. Both pipelines share PipelineLayout, so sets 0
            /// and 1 stay bound across the switch, and no push constants are recorded because the
            /// layout has no range.
            /// </summary>
            public static void WriteCommands(CommandBuffer inCommandBuffer, Viewport viewport, int frameIndex)
            {
                // Prepass
                inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, Pipeline);

                Program.SetViewport(inCommandBuffer);

                inCommandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 0, [
                    GlobalShaderBindings.DescriptorSet,
                    Program.Instance.TextureSystem.DescriptorSet
                ], [(ByteSize32)GlobalShaderBindings.DynamicOffset(viewport.Index)]);

                PartModel.Shared.WriteCommandsPrePass(inCommandBuffer, viewport, frameIndex);

                inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, PipelineDynamic);
                PartModelDynamic.Shared.WriteCommandsPrePass(inCommandBuffer, viewport, frameIndex);
            }
        }
    }
}
