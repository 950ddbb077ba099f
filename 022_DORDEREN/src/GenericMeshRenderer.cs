/*
 * Batches generic meshes into per-viewport GPU buffers and draws each viewport's batch with a
 * single indexed indirect draw per pass. Each AddInstance call appends one InstanceData, one
 * PerDrawData and one VkDrawIndexedIndirectCommand to the vectors for a viewport and
 * frame-in-flight slot. UpdateDescriptorSets then re-points descriptor sets at any vector that
 * moved, and WriteCommandsPrePass and WriteCommands bind a pipeline and the sets and issue the
 * indirect draw. ClearFrameData empties a frame slot for reuse. Build must run before the first
 * AddInstance, because ViewportData reads the static layouts and Sampler; Dispose releases
 * everything Build and the viewports created.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.HighPerformance;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.Pointers.Extensions;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Lighting;
using RenderCore;

namespace DORDEREN;

public static class GenericMeshRenderer
{
    /// <summary>
    /// Entries are created lazily the first time AddInstance sees a viewport. They are removed only
    /// by Dispose, which clears the whole map.
    /// </summary>
    private static readonly Dictionary<Viewport, ViewportData> ViewportDataLookup = [];

    /// <summary>
    /// Created in Build and written into binding 1 of every per-draw descriptor set when a
    /// ViewportData is constructed. Rebuild does not recreate it, so those sets never need that
    /// binding rewritten.
    /// </summary>
    public static VkSampler Sampler;

    // Per-viewport data
    private class ViewportData : System.IDisposable
    {
        /// <summary>
        /// Each array has one vector per frame in flight, indexed by frameIndex. Within one frame
        /// slot, element i of the instance vector and element i of the per-draw vector were
        /// appended by the same AddInstance call as draw command i.
        /// </summary>
        public DeviceVector[] InstanceDataVector;
        public DeviceVector[] PerDrawDataVector;
        public DeviceVector[] DrawCommandVector;

        /// <summary>
        /// Owns every descriptor set allocated below, so destroying it in Dispose frees those sets
        /// as well.
        /// </summary>
        public DescriptorPoolEx DescriptorPool;

        /// <summary>
        /// Holds the renderer FrameCount at which the instance set for each slot was last
        /// rewritten; it starts at 0.
        /// </summary>
        public ulong[] InstanceLastFrameUpdated;
        public VkDescriptorSet[] InstanceDescriptorSets;

        public ulong[] PerDrawLastFrameUpdated;
        public VkDescriptorSet[] PerDrawDescriptorSets;

        /// <summary>
        /// Builds the buffers, the pool and the descriptor sets for one viewport. The descriptor
        /// sets are written at once, so they are valid even if no instance is ever added for a
        /// slot.
        /// </summary>
        public unsafe ViewportData(DescriptorSetLayoutEx instanceDataDSL, DescriptorSetLayoutEx perDrawDataDSL)
        {
            var renderer = Program.GetRenderer();
            int numFrames = renderer.MaxFramesInFlight;

            InstanceDataVector = new DeviceVector[numFrames];
            PerDrawDataVector  = new DeviceVector[numFrames];
            DrawCommandVector  = new DeviceVector[numFrames];

            InstanceLastFrameUpdated = new ulong[numFrames];
            PerDrawLastFrameUpdated  = new ulong[numFrames];

            for (int i = 0; i < numFrames; ++i)
            {
                // Each vector starts with room for 4 elements. The element size is the byte size
                // of the struct it stores, so the byte offsets and counts used later line up with
                // whole structs.
                InstanceDataVector[i] = new DeviceVector(ByteSize.Of<InstanceData>(),  ElementCount.New(4));
                PerDrawDataVector[i]  = new DeviceVector(ByteSize.Of<PerDrawData>(),   ElementCount.New(4));
                DrawCommandVector[i]  = new DeviceVector(ByteSize.Of<VkDrawIndexedIndirectCommand>(), ElementCount.New(4));
            }

            // The pool holds two sets per frame slot: an instance set and a per-draw set. It needs
            // one storage-buffer descriptor per set and one sampler descriptor per per-draw set.
            // For example, with MaxFramesInFlight = 2 it holds 4 sets, 4 storage-buffer
            // descriptors and 2 samplers.
            DescriptorPool = renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
            {
                MaxSets = numFrames * 2,
                PoolSizes = [
                    new VkDescriptorPoolSize
                    {
                        Type = VkDescriptorType.StorageBuffer,
                        DescriptorCount = numFrames * 2,
                    },
                    new VkDescriptorPoolSize
                    {
                        Type = VkDescriptorType.Sampler,
                        DescriptorCount = numFrames,
                    }
                ],
            });

            InstanceDescriptorSets = new VkDescriptorSet[numFrames];
            PerDrawDescriptorSets  = new VkDescriptorSet[numFrames];

            for (int i = 0; i < numFrames; ++i)
            {
                // Points binding 0 at this slot's current instance buffer. buffInfo is a local, so
                // its address stays valid until UpdateDescriptorSets returns.
                InstanceDescriptorSets[i] = renderer.Device.AllocateDescriptorSet(DescriptorPool, instanceDataDSL);
                {
                    var buffInfo = InstanceDataVector[i].VkDescriptorBufferInfo;
                    var writeInfo = new VkWriteDescriptorSet
                    {
                        DescriptorType  = VkDescriptorType.StorageBuffer,
                        DstBinding      = 0,
                        DescriptorCount = 1,
                        DstSet          = InstanceDescriptorSets[i],
                        BufferInfo      = &buffInfo,
                    };
                    renderer.Device.UpdateDescriptorSets(new ReadOnlySpan<VkWriteDescriptorSet>(in writeInfo));
                }

                // The per-draw set needs two writes: the storage buffer at binding 0 and the
                // shared sampler at binding 1.
                PerDrawDescriptorSets[i] = renderer.Device.AllocateDescriptorSet(DescriptorPool, perDrawDataDSL);
                var perDrawBuffInfo = PerDrawDataVector[i].VkDescriptorBufferInfo;
                // Only the sampler is filled in. A descriptor of type Sampler reads no image view
                // or layout.
                var imageInfo = new VkDescriptorImageInfo
                {
                    Sampler = GenericMeshRenderer.Sampler
                };

                renderer.Device.UpdateDescriptorSets([
                    new VkWriteDescriptorSet
                    {
                        DescriptorType  = VkDescriptorType.StorageBuffer,
                        DstBinding      = 0,
                        DescriptorCount = 1,
                        DstSet          = PerDrawDescriptorSets[i],
                        BufferInfo      = &perDrawBuffInfo,
                    },
                    new VkWriteDescriptorSet
                    {
                        DescriptorType  = VkDescriptorType.Sampler,
                        DstBinding      = 1,
                        DescriptorCount = 1,
                        DstSet          = PerDrawDescriptorSets[i],
                        ImageInfo       = &imageInfo,
                    }
                ]);
            }
        }

        /// <summary>
        /// Rewrites binding 0 of a set only when the vector's FullLastFrameMoved is newer than the
        /// frame recorded for that set. Example: the set was written at frame 10 and the buffer
        /// moves at frame 15. Since 10 &lt; 15, the set is rewritten and frame 15 is recorded; on
        /// the next check 15 &lt; 15 is false, so nothing is written until the buffer moves again.
        /// </summary>
        public unsafe void UpdateDescriptorSets(int frameIndex)
        {
            // Bind the buffer to the descriptor set
            if (InstanceLastFrameUpdated[frameIndex] < InstanceDataVector[frameIndex].FullLastFrameMoved)
            {
                var buffInfo = InstanceDataVector[frameIndex].VkDescriptorBufferInfo;
                var renderer = Program.GetRenderer();
                var writeInfo = new VkWriteDescriptorSet
                {
                    DescriptorType  = VkDescriptorType.StorageBuffer,
                    DstBinding      = 0,
                    DescriptorCount = 1,
                    DstSet          = InstanceDescriptorSets[frameIndex],
                    BufferInfo      = &buffInfo,
                };
                renderer.Device.UpdateDescriptorSets(new ReadOnlySpan<VkWriteDescriptorSet>(in writeInfo));

                // The current FrameCount is stored so that only a later move triggers another
                // write.
                InstanceLastFrameUpdated[frameIndex] = Program.GetRenderer().FrameCount;
            }

            // Same check and rewrite for the per-draw set. Only its storage-buffer binding
            // changes; the sampler binding written in the constructor stays as it is.
            if (PerDrawLastFrameUpdated[frameIndex] < PerDrawDataVector[frameIndex].FullLastFrameMoved)
            {
                var buffInfo = PerDrawDataVector[frameIndex].VkDescriptorBufferInfo;
                var renderer = Program.GetRenderer();
                var writeInfo = new VkWriteDescriptorSet
                {
                    DescriptorType  = VkDescriptorType.StorageBuffer,
                    DstBinding      = 0,
                    DescriptorCount = 1,
                    DstSet          = PerDrawDescriptorSets[frameIndex],
                    BufferInfo      = &buffInfo,
                };
                renderer.Device.UpdateDescriptorSets(new ReadOnlySpan<VkWriteDescriptorSet>(in writeInfo));

                PerDrawLastFrameUpdated[frameIndex] = Program.GetRenderer().FrameCount;
            }
        }

        /// <summary>
        /// Empties the three vectors of one slot. The descriptor sets are left untouched and are
        /// rechecked by UpdateDescriptorSets.
        /// </summary>
        public void ClearFrameData(int frameIndex)
        {
            InstanceDataVector[frameIndex].Clear();
            PerDrawDataVector[frameIndex].Clear();
            DrawCommandVector[frameIndex].Clear();
        }

        /// <summary>
        /// Disposes the vectors of every frame slot, then destroys the pool. Destroying the pool
        /// also frees all the descriptor sets allocated from it.
        /// </summary>
        public void Dispose()
        {
            System.GC.SuppressFinalize(this);

            for (int i = 0; i < InstanceDataVector.Length; ++i)
            {
                InstanceDataVector[i].Dispose();
                PerDrawDataVector[i].Dispose();
                DrawCommandVector[i].Dispose();
            }

            var renderer = Program.GetRenderer();
            renderer.Device.DestroyDescriptorPool(DescriptorPool);
        }
    }

    /// <summary>
    /// Returns the existing data, or creates and registers it. Creation reads the static layouts,
    /// so Build must have run first.
    /// </summary>
    private static ViewportData GetViewportData(in Viewport viewport)
    {
        if (ViewportDataLookup.TryGetValue(viewport, out var data))
        {
            return data;
        }
        var newData = new ViewportData(_instanceDataDescriptorSetLayout, _perDrawDataDescriptorSetLayout);
        ViewportDataLookup.Add(viewport, newData);
        return newData;
    }

    /// <summary>
    /// Returns null for a viewport that has never had an instance added. It never creates data.
    /// </summary>
    private static ViewportData TryGetViewportData(in Viewport viewport)
    {
        ViewportDataLookup.TryGetValue(viewport, out var data);
        return data;
    }

    /// <summary>
    /// Both layouts are created in Build. They are shared by every viewport's descriptor sets and
    /// by both pipeline layouts.
    /// </summary>
    private static DescriptorSetLayoutEx _perDrawDataDescriptorSetLayout;
    private static DescriptorSetLayoutEx _instanceDataDescriptorSetLayout;

    /// <summary>
    /// The lit pipeline and its layout, which has six sets.
    /// </summary>
    private static VkPipelineLayout _pipelineLayout;
    private static VkPipeline _pipeline;

    /// <summary>
    /// The depth prepass pipeline and its layout, which has the first four sets only.
    /// </summary>
    private static VkPipelineLayout _prePassPipelineLayout;
    private static VkPipeline _prePassPipeline;

    /// <summary>
    /// Creates everything in dependency order: sampler, descriptor set layouts, pipeline layouts,
    /// then the pipelines that use those layouts.
    /// </summary>
    public static void Build()
    {
        var renderer = Program.GetRenderer();

        // Linear filtering and mip blending, repeat addressing on all axes, 8x anisotropy, and LOD
        // clamped to the range 0 to 16.
        Sampler = renderer.Device.CreateSampler(new VkSamplerCreateInfo
        {
            MagFilter               = VkFilter.Linear,
            MinFilter               = VkFilter.Linear,
            MipmapMode              = VkSamplerMipmapMode.Linear,
            AddressModeU            = VkSamplerAddressMode.Repeat,
            AddressModeV            = VkSamplerAddressMode.Repeat,
            AddressModeW            = VkSamplerAddressMode.Repeat,
            MipLodBias              = 0f,
            AnisotropyEnable        = true,
            MaxAnisotropy           = 8f,
            MinLod                  = 0f,
            MaxLod                  = 16f,
            BorderColor             = VkBorderColor.FloatOpaqueBlack
        });

        // Instance data is read only by the vertex stage.
        _instanceDataDescriptorSetLayout = renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
        {
            Bindings =
            [
            new VkDescriptorSetLayoutBinding
            {
                Binding = 0,
                DescriptorType = VkDescriptorType.StorageBuffer,
                DescriptorCount = 1,
                StageFlags = VkShaderStageFlags.Vertex,
            },
            ]
        });

        // Per-draw data and the sampler are read only by the fragment stage.
        _perDrawDataDescriptorSetLayout = renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
        {
            Bindings =
            [
            new VkDescriptorSetLayoutBinding
            {
                Binding = 0,
                DescriptorType = VkDescriptorType.StorageBuffer,
                DescriptorCount = 1,
                StageFlags = VkShaderStageFlags.Fragment,
            },
            new VkDescriptorSetLayoutBinding
            {
                Binding = 1,
                DescriptorType = VkDescriptorType.Sampler,
                DescriptorCount = 1,
                StageFlags = VkShaderStageFlags.Fragment,
            },
            ]
        });

        // The set indices are: 0 global, 1 textures, 2 per-draw, 3 instance, 4 CSM, 5 lights.
        // WriteCommands binds sets 0 to 3 together and then sets 4 and 5 by these numbers, so the
        // order here must stay in step with those calls.
        _pipelineLayout = renderer.Device.CreatePipelineLayout([
                GlobalShaderBindings.DescriptorSetLayout,
                Program.Instance.TextureSystem.Layout,
                _perDrawDataDescriptorSetLayout,
                _instanceDataDescriptorSetLayout,
                Program.GetCSMSystem().DescriptorSetLayout,
                Program.LightSystem.DescriptorSetLayout,
            ], default);

        // The first four sets match the lit layout. This lets WriteCommandsPrePass bind the same
        // four descriptor sets.
        _prePassPipelineLayout = renderer.Device.CreatePipelineLayout([
                GlobalShaderBindings.DescriptorSetLayout,
                Program.Instance.TextureSystem.Layout,
                _perDrawDataDescriptorSetLayout,
                _instanceDataDescriptorSetLayout,
            ], default);

        BuildPipeline();
        BuildPrePassPipeline();
    }

    /// <summary>
    /// Creates the lit pipeline from the GenericMeshVert and GenericMeshFrag shaders.
    /// </summary>
    private static unsafe void BuildPipeline()
    {
        var renderer = Program.GetRenderer();

        var vertShader = ModLibrary.Get<ShaderReference>("GenericMeshVert");
        var fragShader = ModLibrary.Get<ShaderReference>("GenericMeshFrag");

        // The stage array lives on the stack. Its pointer is used only by CreateGraphicsPipeline,
        // which is called before this method returns.
        var shaderStages = stackalloc VkPipelineShaderStageCreateInfo[2]
        {
            new VkPipelineShaderStageCreateInfo
            {
                Name = "main"u8.AsPointer(),
                Module = vertShader.Shader.Value,
                Stage = vertShader.Stage
            },
            new ()
            {
                Name = "main"u8.AsPointer(),
                Module = fragShader.Shader.Value,
                Stage = fragShader.Stage
            }
        };

        Span<VkPipelineShaderStageCreateInfo> shaderStageSpan = new(shaderStages, 2);

        var inputAssemblyInfo = new VkPipelineInputAssemblyStateCreateInfo
        {
            Topology = VkPrimitiveTopology.TriangleList,
        };

        var rasterStateCreateInfo = new VkPipelineRasterizationStateCreateInfo
        {
            CullMode = VkCullModeFlags.Back,
            FrontFace = VkFrontFace.CounterClockwise,
            PolygonMode = VkPolygonMode.Fill,
            LineWidth = 1.0f,
        };

        // The vertex layout has one interleaved binding with a stride of 2 × 12 + 8 = 32 bytes. It
        // holds two float3 attributes at offsets 0 and 12 and a float2 attribute at offset 24,
        // which must match the layout of the meshes in DeviceMeshInterleaved.Shared.
        var graphicsPipelineCreateInfo = new VkGraphicsPipelineCreateInfo
        {
            Layout = _pipelineLayout,
            StageCount = shaderStageSpan.Length,
            Stages = shaderStageSpan.AsPointer(),
            DynamicState = renderer.DynamicStateInfo,
            ViewportState = renderer.ViewportState,
            VertexInputState = new VertexInput(bindingCapacity: 1, attributeCapacity: 3)
                .AddBinding(
                    binding: 0,
                    stride: ByteSize.Of<float3>(2) + ByteSize.Of<float2>(),
                    vertexInputRate: VkVertexInputRate.Vertex)
                .AddAttribute(
                    location: 0,
                    binding: 0,
                    format: VkFormat.R32G32B32Sfloat,
                    offset: new(0))
                .AddAttribute(
                    location: 1,
                    binding: 0,
                    format: VkFormat.R32G32B32Sfloat,
                    offset: new(12))
                .AddAttribute(
                    location: 2,
                    binding: 0,
                    format: VkFormat.R32G32Sfloat,
                    offset: new(24)),
            InputAssemblyState = &inputAssemblyInfo,
            RasterizationState = &rasterStateCreateInfo,
            DepthStencilState = RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
            ColorBlendState = Ellatix.VulkanApi.Abstractions.Presets.BlendState.BlendNone
        };

        // The create info is passed by ref, so the offscreen target can change it before the
        // pipeline is created.
        Program.OffscreenTarget.SetupGraphicsPipeline(ref graphicsPipelineCreateInfo);

        _pipeline = renderer.Device.CreateGraphicsPipeline(default, graphicsPipelineCreateInfo);
    }

    /// <summary>
    /// Uses the same vertex shader, vertex layout, rasterizer and depth state as the lit pipeline.
    /// It differs in the fragment shader, the four-set layout, and the opaque prepass target it is
    /// configured against.
    /// </summary>
    private static unsafe void BuildPrePassPipeline()
    {
        var renderer = Program.GetRenderer();

        var vertShader = ModLibrary.Get<ShaderReference>("GenericMeshVert");
        var fragShader = ModLibrary.Get<ShaderReference>("GenericMeshPrePassFrag");

        var shaderStages = stackalloc VkPipelineShaderStageCreateInfo[2]
        {
            new VkPipelineShaderStageCreateInfo
            {
                Name = "main"u8.AsPointer(),
                Module = vertShader.Shader.Value,
                Stage = vertShader.Stage
            },
            new ()
            {
                Name = "main"u8.AsPointer(),
                Module = fragShader.Shader.Value,
                Stage = fragShader.Stage
            }
        };

        Span<VkPipelineShaderStageCreateInfo> shaderStageSpan = new(shaderStages, 2);

        VkPipelineInputAssemblyStateCreateInfo inputAssemblyInfo = new()
        {
            Topology = VkPrimitiveTopology.TriangleList,
        };

        var rasterStateCreateInfo = new VkPipelineRasterizationStateCreateInfo
        {
            CullMode = VkCullModeFlags.Back,
            FrontFace = VkFrontFace.CounterClockwise,
            PolygonMode = VkPolygonMode.Fill,
            LineWidth = 1.0f,
        };

        VkGraphicsPipelineCreateInfo pipelineCreateInfo = new()
        {
            Layout = _prePassPipelineLayout,
            StageCount = shaderStageSpan.Length,
            Stages = shaderStageSpan.AsPointer(),
            DynamicState = renderer.DynamicStateInfo,
            ViewportState = renderer.ViewportState,
            VertexInputState = new VertexInput(bindingCapacity: 1, attributeCapacity: 3)
                .AddBinding(
                    binding: 0,
                    stride: ByteSize.Of<float3>(2) + ByteSize.Of<float2>(),
                    vertexInputRate: VkVertexInputRate.Vertex)
                .AddAttribute(
                    location: 0,
                    binding: 0,
                    format: VkFormat.R32G32B32Sfloat,
                    offset: new(0))
                .AddAttribute(
                    location: 1,
                    binding: 0,
                    format: VkFormat.R32G32B32Sfloat,
                    offset: new(12))
                .AddAttribute(
                    location: 2,
                    binding: 0,
                    format: VkFormat.R32G32Sfloat,
                    offset: new(24)),
            InputAssemblyState = &inputAssemblyInfo,
            RasterizationState = &rasterStateCreateInfo,
            DepthStencilState = RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
            ColorBlendState = Ellatix.VulkanApi.Abstractions.Presets.BlendState.BlendNone
        };

        Program.Instance.PrePassRenderer.OpaquePrePassData.Target.SetupGraphicsPipeline(ref pipelineCreateInfo);

        _prePassPipeline = renderer.Device.CreateGraphicsPipeline(default, pipelineCreateInfo);
    }

    /// <summary>
    /// Recreates only the two pipelines. The layouts, the sampler and every viewport's descriptor
    /// sets are kept and stay valid for the new pipelines.
    /// </summary>
    public static void Rebuild()
    {
        // Here the device is assumed to have been stopped already.

        var renderer = Program.GetRenderer();
        renderer.Device.DestroyPipeline(_pipeline);
        renderer.Device.DestroyPipeline(_prePassPipeline);

        // Pipeline layout shouldn't be destroyed here since its change isn't allowed at runtime.

        BuildPipeline();
        BuildPrePassPipeline();
    }

    /// <summary>
    /// Each element is 16 + 4 floats, which is 80 bytes. It is stored in the instance vector and
    /// read by the vertex stage through set 3.
    /// </summary>
    public struct InstanceData
    {
        public float4x4 ModelMatrix;
        public float4 Color;
    }

    /// <summary>
    /// Each element is three ints, which is 12 bytes. It is stored in the per-draw vector and read
    /// by the fragment stage through set 2.
    /// </summary>
    public struct PerDrawData
    {
        public int AlbedoTextureIndex;
        public int NormalTextureIndex;
        public int PbrTextureIndex;
    }

    /// <summary>
    /// Appends one instance and one draw command for it to the given viewport and frame slot,
    /// creating the viewport's data on first use. The mesh's byte offsets into the shared buffers
    /// are turned into element offsets. Example: IndicesOffset 6000 with IndicesStride 4 gives
    /// FirstIndex 1500, and VerticesOffset 3200 with VertexStride 32 gives VertexOffset 100.
    /// </summary>
    public static unsafe void AddInstance(
        MeshReference mesh,
        in InstanceData instanceData,
        in PerDrawData perDrawData,
        Viewport viewport,
        int frameIndex)
    {
        var viewportData = GetViewportData(viewport);
        var interleavedDeviceMesh = mesh.DeviceMeshInterleaved;

        // ========= Save instance data to the storage buffer ==============
        var matLen = viewportData.InstanceDataVector[frameIndex].ElementCount;
        // The in parameter is copied to a local so that a stack pointer to it can back the span.
        var matVal = instanceData;

        ReadOnlySpan<InstanceData> matSpan = new(&matVal, 1);

        viewportData.InstanceDataVector[frameIndex].Add(matSpan.AsBytes());

        // ========== Save per draw data to the storage buffer ==============
        var miaVal = perDrawData;
        ReadOnlySpan<PerDrawData> miaSpan = new(&miaVal, 1);

        viewportData.PerDrawDataVector[frameIndex].Add(miaSpan.AsBytes());

        // ========== Save draw command to the buffer ==============

        VkDrawIndexedIndirectCommand cmdVal = new ()
        {
            FirstIndex = (int)(interleavedDeviceMesh.IndicesOffset / interleavedDeviceMesh.IndicesStride),
            IndexCount = interleavedDeviceMesh.IndexCount,
            FirstInstance = (int)matLen,
            InstanceCount = 1,
            VertexOffset = (int)(interleavedDeviceMesh.VerticesOffset / interleavedDeviceMesh.VertexStride)
        };

        ReadOnlySpan<VkDrawIndexedIndirectCommand> span = new(&cmdVal, 1);

        viewportData.DrawCommandVector[frameIndex].Add(span.AsBytes());
    }

    /// <summary>
    /// Should run after the frame's AddInstance calls and before recording commands. This way any
    /// buffer move the vectors recorded is in the sets before they are bound.
    /// </summary>
    public static void UpdateDescriptorSets(Viewport viewport, int frameIndex)
    {
        // Get the viewport data, which may be null if the viewport hasn't been rendered in any frame yet
        var viewportData = TryGetViewportData(viewport);
        viewportData?.UpdateDescriptorSets(frameIndex);
    }

    /// <summary>
    /// Records the depth prepass draw. It does nothing if the viewport has no data or no commands
    /// for this slot.
    /// </summary>
    public static void WriteCommandsPrePass(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
    {
        var viewportData = TryGetViewportData(viewport);

        if (viewportData == null)
            return;

        if (viewportData.DrawCommandVector[frameIndex].ElementCount <= 0)
            return;

        commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _prePassPipeline);

        Program.SetViewport(commandBuffer);

        // Binds sets 0 to 3 starting at index 0. The dynamic offset for the global set is chosen
        // by the viewport's index.
        commandBuffer.BindDescriptorSets(
            VkPipelineBindPoint.Graphics,
            _prePassPipelineLayout,
            0,
            [GlobalShaderBindings.DescriptorSet, Program.Instance.TextureSystem.DescriptorSet, viewportData.PerDrawDescriptorSets[frameIndex], viewportData.InstanceDescriptorSets[frameIndex]],
            GlobalShaderBindings.DynamicOffset(viewport.Index));

        // Binds the shared vertex and index buffers. The FirstIndex and VertexOffset values from
        // AddInstance are relative to these buffers.
        DeviceMeshInterleaved.Shared.BindBuffers(commandBuffer);

        // Dispatch indirect
        commandBuffer.DrawIndexedIndirect(
            viewportData.DrawCommandVector[frameIndex].VkBuffer,
            viewportData.DrawCommandVector[frameIndex].Offset,
            (int)viewportData.DrawCommandVector[frameIndex].ElementCount,
            (ByteSize32)ByteSize.Of<VkDrawIndexedIndirectCommand>());
    }

    /// <summary>
    /// Records the lit draw. The profiler region is tagged before the early returns, so it is
    /// opened and closed even when nothing is drawn.
    /// </summary>
    public static void WriteCommands(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
    {
        using var region = commandBuffer.TagRegion(Profiler.GpuTag.GenericMesh);
        var viewportData = TryGetViewportData(viewport);

        if (viewportData == null)
            return;

        if (viewportData.DrawCommandVector[frameIndex].ElementCount <= 0)
            return;

        commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _pipeline);

        Program.SetViewport(commandBuffer);

        var csmSystem = Program.GetCSMSystem();
        var lightSystem = Program.LightSystem;

        commandBuffer.BindDescriptorSets(
            VkPipelineBindPoint.Graphics,
            _pipelineLayout,
            0,
            [GlobalShaderBindings.DescriptorSet, Program.Instance.TextureSystem.DescriptorSet, viewportData.PerDrawDescriptorSets[frameIndex], viewportData.InstanceDescriptorSets[frameIndex]],
            GlobalShaderBindings.DynamicOffset(viewport.Index));

        // Only the main viewport gets the shadowed CSM set and the primary light set. Every other
        // viewport binds the unshadowed CSM set and the secondary light set at the same indices 4
        // and 5.
        if (viewport == Program.MainViewport)
        {
            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics,
                _pipelineLayout,
                4,
                [csmSystem.DescriptorSet],
                [csmSystem.DescriptorDynamicOffset.Value]);

            // Only bind the shadow map for the main viewport
            lightSystem.BindDescriptorSet(commandBuffer, _pipelineLayout, 5);
        }
        else
        {
            // Bind the unshadowed descriptor set for other viewports
            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics,
                _pipelineLayout,
                4,
                [csmSystem.UnShadowedDescriptorSet],
                [csmSystem.UnShadowedDescriptorDynamicOffset.Value]);

            lightSystem.BindSecondaryDescriptorSet(commandBuffer, _pipelineLayout, 5);
        }

        DeviceMeshInterleaved.Shared.BindBuffers(commandBuffer);

        // Dispatch indirect
        commandBuffer.DrawIndexedIndirect(
            viewportData.DrawCommandVector[frameIndex].VkBuffer,
            viewportData.DrawCommandVector[frameIndex].Offset,
            (int)viewportData.DrawCommandVector[frameIndex].ElementCount,
            (ByteSize32)ByteSize.Of<VkDrawIndexedIndirectCommand>());
    }

    /// <summary>
    /// Empties this frame slot for every viewport. Add appends, so without this call a slot's
    /// commands would pile up across frames.
    /// </summary>
    public static void ClearFrameData(int frameIndex)
    {
        foreach (var kvp in ViewportDataLookup)
        {
            kvp.Value.ClearFrameData(frameIndex);
        }
    }

    /// <summary>
    /// Disposes every viewport's data first, then the pipelines, pipeline layouts, descriptor set
    /// layouts and sampler. Because the map is cleared, calling Build again would start from an
    /// empty set of viewports.
    /// </summary>
    public static void Dispose()
    {
        var renderer = Program.GetRenderer();
        foreach (var kvp in ViewportDataLookup)
        {
            kvp.Value.Dispose();
        }
        ViewportDataLookup.Clear();

        renderer.Device.DestroyPipeline(_pipeline);
        renderer.Device.DestroyPipeline(_prePassPipeline);
        renderer.Device.DestroyPipelineLayout(_pipelineLayout);
        renderer.Device.DestroyPipelineLayout(_prePassPipelineLayout);
        renderer.Device.DestroyDescriptorSetLayout(
                _instanceDataDescriptorSetLayout);
        renderer.Device.DestroyDescriptorSetLayout(
                _perDrawDataDescriptorSetLayout);
        renderer.Device.DestroySampler(Sampler);
    }
}
