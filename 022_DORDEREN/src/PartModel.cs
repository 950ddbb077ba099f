/*
 * Keeps one PartModel per template in a static registry and turns each frame's per-viewport
 * instances into GPU data drawn with a single indexed indirect draw. AddInstance sends each
 * instance to the raytracing path or to a per-model raster list. WriteInstancesToGpu then appends
 * a draw command, a PerDrawData entry and the instance data into the per-frame vectors of
 * Shared.ViewportData, and feeds shadow casters to the shadow cull. Shared.UpdateDescriptorSets
 * repoints descriptor sets at vectors that have moved, the WriteCommands methods bind them and
 * draw, and ClearFrameData empties a frame slot before it is reused.
 */
using System;
using System.Collections.Generic;
using System.Collections.Frozen;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CommunityToolkit.HighPerformance;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Core;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Lighting;

namespace DORDEREN;

public class PartModel : IDisposable
{
    /// <summary>
    /// Searches Instances linearly for a matching template Id and returns the first match.
    /// Otherwise the constructor builds a new model and registers it, so later calls with the same
    /// Id return that same object.
    /// </summary>
    public static PartModel Get(PartModelModule.Template template)
    {
        PartModel result = null;

        for (int i = 0; i < Instances.Count; i++)
        {
            // Uses Equals on the Id, so separate template objects that share an Id map to one
            // model.
            if (!Instances[i].Template.Id.Equals(template.Id))
                continue;
            
            result = Instances[i];
            break;
        }
        
        // model does not exist, make it
        
        result ??= new(template);

        return result;
    }

    /// <summary>
    /// Holds the result of template.Get() from the constructor, not the object passed in.
    /// </summary>
    public PartModelModule.Template Template;

    /// <summary>
    /// Every constructed model is appended here, and Shared.Dispose walks this list. Nothing in
    /// this class removes entries.
    /// </summary>
    public static List<PartModel> Instances = [];

    /// <summary>
    /// Holds the subset of Instances whose template RayTracing mode is not None.
    /// </summary>
    public static List<PartModel> InstancesRayTrace = [];

    /// <summary>
    /// Per-viewport GPU state shared by all models: every model appends its draws into the same
    /// vectors, so one indirect draw per pass covers them all.
    /// </summary>
    public static class Shared
    {
        public class ViewportData : IDisposable
        {
            /// <summary>
            /// One vector per frame in flight, indexed by frameIndex, so the frame being recorded
            /// writes to a different buffer than earlier frames.
            /// </summary>
            public DeviceVector[] DrawCommandVectors;

            public DeviceVector[] PerDrawDataVectors;

            public DeviceVector[] PerInstanceDataVectors;

            public DescriptorPoolEx DescriptorPool;

            /// <summary>
            /// Holds the renderer FrameCount at which each frame slot's per-instance set was last
            /// rewritten. It is compared with the vector's FullLastFrameMoved to decide whether the
            /// set must be rewritten.
            /// </summary>
            public ulong[] PerInstanceLastFrameUpdated;

            public VkDescriptorSet[] PerInstanceDescriptorSets;

            public ulong[] PerDrawLastFrameUpdated;

            public VkDescriptorSet[] PerDrawDescriptorSets;

            /// <summary>
            /// Creates the entry on first use. WriteInstancesToGpu calls this, while the draw
            /// methods call TryGet, so a viewport draws nothing until some model has uploaded
            /// instances to it.
            /// </summary>
            public static Shared.ViewportData Get(Viewport viewport)
            {
                if (!ViewportDataLookup.TryGetValue(viewport, out var result))
                {
                    result = new();
                    ViewportDataLookup.Add(viewport, result);
                }

                return result;
            }

            public static Shared.ViewportData TryGet(Viewport viewport)
            {
                ViewportDataLookup.TryGetValue(viewport, out var result);
                return result;
            }

            /// <summary>
            /// Allocates the vectors, one pool and two descriptor sets per frame in flight. Each
            /// set is written once here, pointing at the current buffer of its vector.
            /// </summary>
            public unsafe ViewportData()
            {
                ShadowCull = new PartModelShadowCull();

                // draw data
                var renderer = Program.GetRenderer();
                // The cast throws InvalidCastException if the renderer is not a
                // DORDERENDeviceContextEx.
                var ctxEx = (DORDERENDeviceContextEx)renderer;

                DrawCommandVectors = new DeviceVector[renderer.MaxFramesInFlight];
                for (int i = 0; i < renderer.MaxFramesInFlight; i++)
                {
                    DrawCommandVectors[i] = new DeviceVector(ByteSize.Of<VkDrawIndexedIndirectCommand>(), 2);
                }

                PerDrawDataVectors = new DeviceVector[renderer.MaxFramesInFlight];
                for (int i = 0; i < renderer.MaxFramesInFlight; i++)
                {
                    PerDrawDataVectors[i] = new DeviceVector(ByteSize.Of<PerDrawData>(), 2);
                }

                PerInstanceDataVectors = new DeviceVector[renderer.MaxFramesInFlight];
                for (int i = 0; i < renderer.MaxFramesInFlight; i++)
                {
                    PerInstanceDataVectors[i] = new DeviceVector(ByteSize.Of<PerInstanceData>(), 2);
                }

                // descriptor pool for per model color data
                DescriptorPoolEx.CreateInfo descriptorPoolCreateInfo;


                // Two sets per frame slot. Example with MaxFramesInFlight = 2: MaxSets 4, four
                // storage buffer descriptors (one per set) and two samplers (per-draw sets only).
                descriptorPoolCreateInfo = new DescriptorPoolEx.CreateInfo
                {
                    MaxSets = renderer.MaxFramesInFlight * 2,
                    PoolSizes =
                    [
                        new()
                        {
                            Type = VkDescriptorType.StorageBuffer,
                            DescriptorCount =  2 * renderer.MaxFramesInFlight
                        },
                        new()
                        {
                            Type = VkDescriptorType.Sampler,
                            DescriptorCount = 1 * renderer.MaxFramesInFlight
                        }
                    ]
                };

                DescriptorPool = ctxEx.Device.CreateDescriptorPool(descriptorPoolCreateInfo);

                // per instance descriptors

                PerInstanceLastFrameUpdated = new ulong[renderer.MaxFramesInFlight];
                PerInstanceDescriptorSets = new VkDescriptorSet[renderer.MaxFramesInFlight];
                for (int i = 0; i < renderer.MaxFramesInFlight; i++)
                {
                    // Per-instance sets hold a single storage buffer at binding 0, matching the
                    // per-instance layout.
                    PerInstanceDescriptorSets[i] = ctxEx.Device.AllocateDescriptorSet(DescriptorPool,
                        PartModelRenderer.ColorData.PerInstanceDataDescriptorSetLayout);
                    // The write takes the address of this local, which is valid because
                    // UpdateDescriptorSets consumes it within the same loop iteration.
                    VkDescriptorBufferInfo descriptorBufferInfo = PerInstanceDataVectors[i].VkDescriptorBufferInfo;
                    VkWriteDescriptorSet writeDescriptorSet = new()
                    {
                        DescriptorType = VkDescriptorType.StorageBuffer,
                        DstBinding = 0,
                        DescriptorCount = 1,
                        DstSet = PerInstanceDescriptorSets[i],
                        BufferInfo = &descriptorBufferInfo
                    };

                    ctxEx.Device.UpdateDescriptorSets([writeDescriptorSet]);
                }

                // per draw descriptors

                PerDrawLastFrameUpdated = new ulong[renderer.MaxFramesInFlight];
                PerDrawDescriptorSets = new VkDescriptorSet[renderer.MaxFramesInFlight];
                for (int i = 0; i < renderer.MaxFramesInFlight; i++)
                {
                    // Per-draw sets bind the PerDrawData storage buffer at binding 0 and the
                    // shared ColorData sampler at binding 1.
                    PerDrawDescriptorSets[i] = ctxEx.Device.AllocateDescriptorSet(DescriptorPool,
                        PartModelRenderer.ColorData.PerDrawDataDescriptorSetLayout);
                    VkDescriptorBufferInfo descriptorBufferInfo = PerDrawDataVectors[i].VkDescriptorBufferInfo;
                    VkDescriptorImageInfo descriptorImageInfo = new()
                    {
                        Sampler = PartModelRenderer.ColorData.Sampler
                    };
                    ReadOnlySpan<VkWriteDescriptorSet> writeDescriptorSets =
                    [
                        new()
                        {
                            DescriptorType = VkDescriptorType.StorageBuffer,
                            DstBinding = 0,
                            DescriptorCount = 1,
                            DstSet = PerDrawDescriptorSets[i],
                            BufferInfo = &descriptorBufferInfo
                        },
                        new()
                        {
                            DescriptorType = VkDescriptorType.Sampler,
                            DstBinding = 1,
                            DescriptorCount = 1,
                            DstSet = PerDrawDescriptorSets[i],
                            ImageInfo = &descriptorImageInfo
                        }
                    ];

                    ctxEx.Device.UpdateDescriptorSets(writeDescriptorSets);
                }
            }

            public readonly PartModelShadowCull ShadowCull;

            /// <summary>
            /// The finalizer runs the same teardown as an explicit Dispose; Dispose suppresses
            /// finalization so it does not run twice from the GC.
            /// </summary>
            ~ViewportData()
            {
                Dispose();
            }

            /// <summary>
            /// Releases the per-frame vectors and the shadow cull, then destroys the pool; under
            /// Vulkan, destroying a pool also frees every set allocated from it, so the sets are
            /// not freed one by one.
            /// </summary>
            public void Dispose()
            {
                GC.SuppressFinalize(this);

                var renderer = Program.GetRenderer();

                DrawCommandVectors.Dispose();
                PerDrawDataVectors.Dispose();
                PerInstanceDataVectors.Dispose();
                ShadowCull.Dispose();

                ((DORDERENDeviceContextEx)renderer).Device.DestroyDescriptorPool(DescriptorPool);
            }

            /// <summary>
            /// Rewrites binding 0 only when the vector moved after the set was last written.
            /// Example: set written at frame 10, vector moved at frame 15; since 10 &lt; 15 it is
            /// rewritten and stamped 15, and the next check (15 &lt; 15) skips. Run it after the
            /// frame's uploads and before the sets are bound.
            /// </summary>
            public unsafe void UpdateDescriptorSets(int frameIndex)
            {
                VkWriteDescriptorSet writeDescriptorSet;
                if (PerInstanceLastFrameUpdated[frameIndex] < PerInstanceDataVectors[frameIndex].FullLastFrameMoved)
                {
                    VkDescriptorBufferInfo descriptorBufferInfo = PerInstanceDataVectors[frameIndex].VkDescriptorBufferInfo;
                    writeDescriptorSet = new()
                    {
                        DescriptorType = VkDescriptorType.StorageBuffer,
                        DstBinding = 0,
                        DescriptorCount = 1,
                        DstSet = PerInstanceDescriptorSets[frameIndex],
                        BufferInfo = &descriptorBufferInfo
                    };
                    ((DORDERENDeviceContextEx)Program.GetRenderer()).Device.UpdateDescriptorSets([writeDescriptorSet]);
                    PerInstanceLastFrameUpdated[frameIndex] = Program.GetRenderer().FrameCount;
                }

                // The sampler at binding 1 never moves, so only the storage buffer binding is
                // refreshed.
                if (PerDrawLastFrameUpdated[frameIndex] < PerDrawDataVectors[frameIndex].FullLastFrameMoved)
                {
                    VkDescriptorBufferInfo descriptorBufferInfo = PerDrawDataVectors[frameIndex].VkDescriptorBufferInfo;
                    writeDescriptorSet = new()
                    {
                        DescriptorType = VkDescriptorType.StorageBuffer,
                        DstBinding = 0,
                        DescriptorCount = 1,
                        DstSet = PerDrawDescriptorSets[frameIndex],
                        BufferInfo = &descriptorBufferInfo
                    };
                    ((DORDERENDeviceContextEx)Program.GetRenderer()).Device.UpdateDescriptorSets([writeDescriptorSet]);
                    PerDrawLastFrameUpdated[frameIndex] = Program.GetRenderer().FrameCount;
                }
            }

            /// <summary>
            /// Resets the slot so the next upload for this frameIndex starts at element 0, which
            /// the FirstInstance values computed in WriteInstancesToGpu depend on.
            /// </summary>
            public void ClearFrameData(int frameIndex)
            {
                // make sure these happen after we've used them
                PerInstanceDataVectors[frameIndex].Clear();
                PerDrawDataVectors[frameIndex].Clear();
                DrawCommandVectors[frameIndex].Clear();

                ShadowCull.ClearFrameData();
                
            }
        }

        /// <summary>
        /// Keyed by viewport. Entries are created by ViewportData.Get and are never removed in this
        /// class.
        /// </summary>
        public static Dictionary<Viewport, ViewportData> ViewportDataLookup = new();

        public static void Build()
        {
        }

        public static void Rebuild()
        {
        }

        /// <summary>
        /// Disposes each viewport's shared data and then each model; neither the dictionary nor
        /// Instances is emptied.
        /// </summary>
        public static void Dispose()
        {
            foreach (var kv in ViewportDataLookup)
            {
                kv.Value.Dispose();
            }

            foreach (var model in Instances)
            {
                model.Dispose();
            }
        }

        /// <summary>
        /// Does nothing for a viewport with no shared data yet.
        /// </summary>
        public static void UpdateDescriptorSets(Viewport viewport, int frameIndex)
        {
            var viewportData = Shared.ViewportData.TryGet(viewport);
            viewportData?.UpdateDescriptorSets(frameIndex);
        }

        public static void ClearFrameData(int frameIndex)
        {
            foreach (var kv in ViewportDataLookup)
            {
                kv.Value.ClearFrameData(frameIndex);
            }
        }

        /// <summary>
        /// Binds per-draw and per-instance sets as sets 2 and 3 of the color layout, binds the
        /// shared mesh buffers, then issues one indirect draw over all commands appended this
        /// frame.
        /// </summary>
        public static void WriteCommandsColor(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
        {
            Shared.ViewportData viewportData = Shared.ViewportData.TryGet(viewport);
            if (viewportData == null)
                return;
            
            // upon drawing, instance index tells which part of the storage buffer to get data from

            // make sure descriptor set is bound
            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PartModelRenderer.ColorData.PipelineLayout,
                2, [viewportData.PerDrawDescriptorSets[frameIndex], viewportData.PerInstanceDescriptorSets[frameIndex]]);

            // bind buffers
            DeviceMeshInterleaved.Shared.BindBuffers(commandBuffer);

            // The stride equals the size of one command, since WriteInstancesToGpu appends them
            // tightly packed.
            commandBuffer.DrawIndexedIndirect(viewportData.DrawCommandVectors[frameIndex].VkBuffer,
                viewportData.DrawCommandVectors[frameIndex].Offset,
                (int)viewportData.DrawCommandVectors[frameIndex].ElementCount,
                ByteSize.Of<VkDrawIndexedIndirectCommand>());
        }

        /// <summary>
        /// Depth needs no textures, so only the per-instance set is bound, as set 1 of the caller's
        /// layout.
        /// </summary>
        public static void WriteCommandsDepth(CommandBuffer commandBuffer, VkPipelineLayout layout,
            Viewport viewport, int frameIndex)
        {
            Shared.ViewportData viewportData = Shared.ViewportData.TryGet(viewport);
            if (viewportData == null)
                return;
            
            // upon drawing, instance index tells which part of the storage buffer to get data from
            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, layout, 1,
                [viewportData.PerInstanceDescriptorSets[frameIndex]]);

            // bind buffers
            DeviceMeshInterleaved.Shared.BindBuffers(commandBuffer);

            commandBuffer.DrawIndexedIndirect(viewportData.DrawCommandVectors[frameIndex].VkBuffer,
                viewportData.DrawCommandVectors[frameIndex].Offset,
                (int)viewportData.DrawCommandVectors[frameIndex].ElementCount,
                ByteSize.Of<VkDrawIndexedIndirectCommand>());
        }

        /// <summary>
        /// Same binding and draw as the color pass, but against the pre-pass pipeline layout.
        /// </summary>
        public static void WriteCommandsPrePass(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
        {
            Shared.ViewportData viewportData = Shared.ViewportData.TryGet(viewport);
            if (viewportData == null)
                return;
            
            // upon drawing, instance index tells which part of the storage buffer to get data from

            // make sure descriptor set is bound
            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PartModelRenderer.PrePassData.PipelineLayout, 2,
                [viewportData.PerDrawDescriptorSets[frameIndex], viewportData.PerInstanceDescriptorSets[frameIndex]]);

            // bind buffers
            DeviceMeshInterleaved.Shared.BindBuffers(commandBuffer);

            commandBuffer.DrawIndexedIndirect(viewportData.DrawCommandVectors[frameIndex].VkBuffer,
                viewportData.DrawCommandVectors[frameIndex].Offset,
                (int)viewportData.DrawCommandVectors[frameIndex].ElementCount,
                ByteSize.Of<VkDrawIndexedIndirectCommand>());
        }

        /// <summary>
        /// Unlike the other passes, this does not bind mesh buffers; the caller must have bound
        /// them already.
        /// </summary>
        public static void WriteCommandsSetAndDraw(CommandBuffer commandBuffer, VkPipelineLayout layout,
            Viewport viewport, int frameIndex)
        {
            Shared.ViewportData viewportData = Shared.ViewportData.TryGet(viewport);
            if (viewportData == null)
                return;
            
            // upon drawing, instance index tells which part of the storage buffer to get data from
            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, layout, 1,
                [viewportData.PerInstanceDescriptorSets[frameIndex]]);

            commandBuffer.DrawIndexedIndirect(viewportData.DrawCommandVectors[frameIndex].VkBuffer,
                viewportData.DrawCommandVectors[frameIndex].Offset,
                (int)viewportData.DrawCommandVectors[frameIndex].ElementCount,
                ByteSize.Of<VkDrawIndexedIndirectCommand>());
        }

        /// <summary>
        /// Skips lights with no shadow draws; otherwise the shadow cull issues that light's draws.
        /// </summary>
        public static void WriteShadowCommandsSetAndDraw(CommandBuffer commandBuffer, VkPipelineLayout layout,
            Viewport viewport, int frameIndex, int lightIndex)
        {
            Shared.ViewportData viewportData = Shared.ViewportData.TryGet(viewport);
            if (viewportData == null || !viewportData.ShadowCull.LightHasDraws(lightIndex))
                return;

            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, layout, 1,
                [viewportData.PerInstanceDescriptorSets[frameIndex]]);

            viewportData.ShadowCull.Draw(commandBuffer, frameIndex, lightIndex);
        }

        /// <summary>
        /// Returns false when the viewport has no shared data, otherwise whether the cull produced
        /// any draws after building for the given lights.
        /// </summary>
        public static bool BuildShadowDraws(Viewport viewport, ReadOnlySpan<Light> castingLights, int frameIndex)
        {
            Shared.ViewportData viewportData = Shared.ViewportData.TryGet(viewport);
            if (viewportData == null)
                return false;

            viewportData.ShadowCull.Build(castingLights, frameIndex);
            return viewportData.ShadowCull.HasDraws;
        }

        /// <summary>
        /// Is false for unknown viewports instead of creating their data.
        /// </summary>
        public static bool LightHasShadowDraws(Viewport viewport, int lightIndex)
        {
            Shared.ViewportData viewportData = Shared.ViewportData.TryGet(viewport);
            return viewportData != null && viewportData.ShadowCull.LightHasDraws(lightIndex);
        }
    }

    /// <summary>
    /// One entry per draw command, at the same index as the command, because WriteInstancesToGpu
    /// appends one of each per call. Five ints give 20 bytes with sequential layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PerDrawData
    {
        public int DiffuseTextureIndex;
        public int NormalTextureIndex;
        public int PbrTextureIndex;
        /// <summary>
        /// Set to -1 when the material has no emissive map.
        /// </summary>
        public int EmissiveTextureIndex;
        // Optional thin-film iridescence multiplier/tint map (bindless index, <0 = none).
        public int TfiTextureIndex;
    }

    /// <summary>
    /// With sequential layout, ModelMatrix takes 64 bytes at offset 0, StateBitFlag sits at 64,
    /// EmissiveColor at 68, packing1 at 72 and Wetness at 76, giving an 80-byte stride.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PerInstanceData
    {
        public float4x4 ModelMatrix;
        public int StateBitFlag;
        public uint EmissiveColor;
        int packing1;
        public float Wetness;
    }

    /// <summary>
    /// A model's instances for one viewport: InstanceList feeds raster uploads and is cleared after
    /// each upload, while RayTraceTransforms collects raytraced instances.
    /// </summary>
    public class ViewportData
    {
        public List<PerInstanceData> InstanceList;
        public List<PerInstanceData> RayTraceTransforms;

        /// <summary>
        /// Creates the model's entry for the viewport on first use.
        /// </summary>
        public static ViewportData Get(PartModel partModel, Viewport viewport)
        {
            if (!partModel.ViewportDataLookup.TryGetValue(viewport, out var result))
            {
                result = new();
                partModel.ViewportDataLookup.Add(viewport, result);
            }

            return result;
        }

        public ViewportData()
        {
            InstanceList = [];
            RayTraceTransforms = [];
        }
    }


    public Dictionary<Viewport, ViewportData> ViewportDataLookup = [];

    /// <summary>
    /// Only reachable through Get or a subclass; it registers the model in Instances, and in
    /// InstancesRayTrace when raytracing is enabled for the template.
    /// </summary>
    protected PartModel(PartModelModule.Template template)
    {
        Template = template.Get();
        Instances.Add(this);
        if (Template.RayTracing != PartModelModule.RaytracingMode.None)
            InstancesRayTrace.Add(this);
    }

    ~PartModel()
    {
        Dispose();
    }

    public void Rebuild()
    {
    }

    /// <summary>
    /// Holds no GPU resources itself, so disposing only suppresses the finalizer.
    /// </summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Routes one instance. Example: with raytracing active and the main viewport in IVA mode, a
    /// ShadowProxy template only records the transform, while other raytraced templates also go to
    /// the raytracing renderer and skip raster. Outside that case, ShadowProxy templates are
    /// dropped, and Internal templates are drawn only in IVA viewports.
    /// </summary>
    public void AddInstance(PerInstanceData instanceData, Viewport viewport, int frameIndex)
    {
        var viewportData = ViewportData.Get(this, viewport);

        if (Program.Instance.IsRaytracingActive && viewport == Program.MainViewport
                                                && Program.MainViewport.Mode == CameraMode.IVA
                                                && Template.RayTracing != PartModelModule.RaytracingMode.None)
        {
            viewportData.RayTraceTransforms.Add(instanceData);
            if (Template.RayTracing == PartModelModule.RaytracingMode.ShadowProxy)
                return;
            // Without a raytracing renderer, the instance is kept only in RayTraceTransforms.
            Program.Instance.RaytracingRenderer?.PartRaytracingDataOpaque.AddInstance(this, instanceData, frameIndex);
            return;
        }
        if (Template.RayTracing == PartModelModule.RaytracingMode.ShadowProxy)
            return;

        if (Template.Internal && viewport.Mode != CameraMode.IVA)
            return;

        viewportData.InstanceList.Add(instanceData);
    }

    /// <summary>
    /// Appends this model's draw for one viewport and frame. It returns early when there are no
    /// instances, so no zero-count command is written.
    /// </summary>
    public unsafe void WriteInstancesToGpu(Viewport viewport, int frameIndex)
    {
        var viewportData = ViewportData.Get(this, viewport);
        if (viewportData.InstanceList.Count <= 0)
            return;
        var viewportShared = PartModel.Shared.ViewportData.Get(viewport);

        // Read before this model's instances are appended, so it is where they will start.
        // Example: model A with 3 instances gets FirstInstance 0; model B with 2 then gets
        // FirstInstance 3.
        var instanceStartIndex = viewportShared.PerInstanceDataVectors[frameIndex].ElementCount;

        // upload draw args
        var drawData = new VkDrawIndexedIndirectCommand
        {
            FirstIndex = (int)(Template.Mesh.DeviceMeshInterleaved.IndicesOffset / Template.Mesh.DeviceMeshInterleaved.IndicesStride),
            IndexCount = Template.Mesh.DeviceMeshInterleaved.IndexCount,
            FirstInstance = (int)instanceStartIndex,
            InstanceCount = viewportData.InstanceList.Count,
            VertexOffset = (int)(Template.Mesh.DeviceMeshInterleaved.VerticesOffset / Template.Mesh.DeviceMeshInterleaved.VertexStride)
        };
        var drawDataSpan = new Span<VkDrawIndexedIndirectCommand>(&drawData, 1);
        viewportShared.DrawCommandVectors[frameIndex].Add(drawDataSpan.AsBytes());

        // Shadow casters give the cull the same command and one bounding sphere per instance,
        // using the mesh's local radius with each model matrix, in upload order.
        if (Template.ShadowCaster)
        {
            var shadowCull = viewportShared.ShadowCull;
            shadowCull.BeginSource(drawData);

            float radiusLocal = (float)Template.Mesh.BoundingSphereRadius;
            var instanceSpan = viewportData.InstanceList.AsSpan();
            for (int i = 0; i < instanceSpan.Length; i++)
            {
                ref readonly var instance = ref instanceSpan[i];
                shadowCull.AddInstanceBounds(instance.ModelMatrix, radiusLocal);
            }
        }

        // Diffuse, normal and PBR handles are read without a null check, so a null reference there
        // throws; the emissive and thin-film maps fall back to -1.
        PerDrawData perDrawData = new()
        {
            DiffuseTextureIndex = Template.Material.DiffuseReference.BindlessHandle,
            NormalTextureIndex = Template.Material.NormalReference.BindlessHandle,
            PbrTextureIndex = Template.Material.PBRMap.BindlessHandle,
            EmissiveTextureIndex = Template.Material.EmissiveMap?.BindlessHandle ?? -1,
            TfiTextureIndex = Template.Material.ThinFilmMap?.BindlessHandle ?? -1
        };
        var perDrawDataSpan = new Span<PerDrawData>(&perDrawData, 1);
        viewportShared.PerDrawDataVectors[frameIndex].Add(perDrawDataSpan.AsBytes());

        viewportShared.PerInstanceDataVectors[frameIndex]
            .Add(viewportData.InstanceList.AsSpan().AsBytes());

        // Clears the raster list so the next frame's AddInstance calls start empty; without a call
        // here for a viewport, its instances keep piling up.
        viewportData.InstanceList.Clear();
    }
}
