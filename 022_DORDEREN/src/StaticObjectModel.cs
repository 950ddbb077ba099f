/*
 * Keeps one model per part-model template id and turns the per-viewport transforms queued each
 * frame into indexed indirect draws. WriteInstancesToGpu writes a model's queued matrices into the
 * ViewportData for its viewport and draw bucket. It also adds one draw command whose FirstInstance
 * points at where those matrices land, plus one PerDrawData holding texture handles. Shared then
 * rewrites descriptor sets whose buffers have moved, records one DrawIndexedIndirect per bucket,
 * and empties a frame slot's vectors before that slot is reused. Offsets depend on order:
 * ClearFrameData must run before a frame's writes, or FirstInstance keeps counting from the
 * previous use of that slot.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Core;
using DORDEREN.Rendering;
using CommunityToolkit.HighPerformance;

// ReSharper disable once CheckNamespace
namespace DORDEREN;

public class StaticObjectModel
{
    /// <summary>
    /// Get scans this list linearly, and each new instance adds itself in the constructor.
    /// </summary>
    public static readonly List<StaticObjectModel> Instances = [];

    private sealed class PerViewportInstances
    {
        public readonly List<PerInstanceData> InstanceList = [];
    }

    /// <summary>
    /// A separate list per viewport keeps each viewport's draws to its own transforms.
    /// </summary>
    private readonly Dictionary<Viewport, PerViewportInstances> _viewportInstances = [];

    public readonly PartModelModule.Template Template;

    /// <summary>
    /// Matching is by Id only, so a later template with the same Id gets the first instance, which
    /// holds the first template. The first request for an Id creates and registers the model.
    /// </summary>
    public static StaticObjectModel Get(PartModelModule.Template template)
    {
        var instanceSpan = Instances.AsSpan();
        for (int i = 0; i < instanceSpan.Length; i++)
        {
            var instance = instanceSpan[i];
            if (instance.Template.Id.Equals(template.Id))
            {
                return instance;
            }
        }

        return new StaticObjectModel(template);
    }

    private StaticObjectModel(PartModelModule.Template template)
    {
        Template = template.Get(); // Pull everything into memory
        Instances.Add(this);
    }

    public enum DrawBucket
    {
        Opaque = 0,
        OpaqueTerrain = 1,
        Blended = 2,
    }

    /// <summary>
    /// Terrain takes priority, so a terrain model with an alpha map still goes to OpaqueTerrain.
    /// Blended needs a material with an alpha map; a null material gives Opaque.
    /// </summary>
    public DrawBucket Bucket =>
        Template.Terrain
            ? DrawBucket.OpaqueTerrain
            : Template.Material?.AlphaMap is not null
                ? DrawBucket.Blended
                : DrawBucket.Opaque;

    /// <summary>
    /// A viewport's list is created the first time it is seen; the same data added twice is drawn
    /// twice.
    /// </summary>
    public void AddInstance(PerInstanceData instanceData, Viewport viewport)
    {
        if (!_viewportInstances.TryGetValue(viewport, out var perViewportInstances))
        {
            perViewportInstances = new PerViewportInstances();
            _viewportInstances.Add(viewport, perViewportInstances);
        }
        perViewportInstances.InstanceList.Add(instanceData);
    }

    /// <summary>
    /// With nothing queued for the viewport, no draw command is emitted. FirstIndex and
    /// VertexOffset turn byte offsets in the shared interleaved buffers into element counts: an
    /// IndicesOffset of 4096 with an IndicesStride of 4 gives FirstIndex 1024.
    /// </summary>
    public void WriteInstancesToGpu(Viewport viewport, int frameIndex)
    {
        if (!_viewportInstances.TryGetValue(viewport, out var perViewportInstances) ||
            perViewportInstances.InstanceList.Count == 0)
        {
            return;
        }

        var drawBucket = Shared.ViewportData.Get(viewport, Bucket);
        var deviceMesh = Template.Mesh.DeviceMeshInterleaved;
        var indexedDrawCommand = new VkDrawIndexedIndirectCommand
        {
            FirstIndex = (int)(deviceMesh.IndicesOffset / deviceMesh.IndicesStride),
            IndexCount = deviceMesh.IndexCount,
            // The range of PerInstanceData entries used in the vertex shader is this range.
            FirstInstance = (int)drawBucket.PerInstanceDataVectors[frameIndex].ElementCount,
            InstanceCount = perViewportInstances.InstanceList.Count,
            VertexOffset = (int)(deviceMesh.VerticesOffset / deviceMesh.VertexStride),
        };

        // Each call appends exactly one command and one PerDrawData, so both vectors keep the same
        // length and order.
        drawBucket.DrawCommandVectors[frameIndex]
            .Add(new ReadOnlySpan<VkDrawIndexedIndirectCommand>(in indexedDrawCommand).AsBytes());

        var perDrawData = new PerDrawData
        {
            DiffuseTextureIndex = Template.Material!.DiffuseReference.BindlessHandle,
            NormalTextureIndex = Template.Material!.NormalReference.BindlessHandle,
            PbrTextureIndex = Template.Material!.PBRMap.BindlessHandle,
            EmissiveTextureIndex = Template.Material?.EmissiveMap?.BindlessHandle ?? -1,
            TfiTextureIndex = Template.Material?.ThinFilmMap?.BindlessHandle ?? -1,
            AlphaTextureIndex = Template.Material?.AlphaMap?.BindlessHandle ?? -1,
        };
        
        drawBucket.PerDrawDataVectors[frameIndex]
            .Add(new ReadOnlySpan<PerDrawData>(in perDrawData).AsBytes());
        
        // Appended after FirstInstance was taken, so the command's range covers exactly these
        // entries.
        drawBucket.PerInstanceDataVectors[frameIndex]
            .Add(perViewportInstances.InstanceList.AsSpan().AsBytes());

        // Clear instance data after writing it to device memory
        perViewportInstances.InstanceList.Clear();
    }

    /// <summary>
    /// Written as raw bytes, so the order of these fields is the byte layout the per-draw storage
    /// buffer receives.
    /// </summary>
    public struct PerDrawData
    {
        public int DiffuseTextureIndex;
        public int NormalTextureIndex;
        public int PbrTextureIndex;
        public int EmissiveTextureIndex;
        public int TfiTextureIndex;
        public int AlphaTextureIndex;
    }

    public struct PerInstanceData
    {
        public float4x4 ModelMatrix;
    }

    public static class Shared
    {
        /// <summary>
        /// TryGet is used, so buckets not yet created for this viewport are skipped rather than
        /// allocated.
        /// </summary>
        public static void UpdateDescriptorSets(Viewport viewport, int frameIndex)
        {
            ViewportData.TryGet(viewport, DrawBucket.Opaque)?.UpdateDescriptorSets(frameIndex);
            ViewportData.TryGet(viewport, DrawBucket.OpaqueTerrain)?.UpdateDescriptorSets(frameIndex);
            ViewportData.TryGet(viewport, DrawBucket.Blended)?.UpdateDescriptorSets(frameIndex);
        }

        /// <summary>
        /// Empties the given frame slot for every viewport and bucket.
        /// </summary>
        public static void ClearFrameData(int frameIndex)
        {
            foreach (var data in ViewportData.All)
            {
                data.ClearFrameData(frameIndex);
            }
        }

        /// <summary>
        /// Returns before binding anything when the bucket has no commands. Otherwise it binds
        /// per-draw and per-instance data as sets 2 and 3, then issues every command in one
        /// indirect call with a stride of one command.
        /// </summary>
        public static void WriteCommands(
            CommandBuffer commandBuffer,
            VkPipelineLayout pipelineLayout,
            Viewport viewport,
            int frameIndex,
            DrawBucket bucket)
        {
            var vpData = ViewportData.TryGet(viewport, bucket);

            if (vpData == null || (int)vpData.DrawCommandVectors[frameIndex].ElementCount == 0)
            {
                return;
            }

            commandBuffer.BindDescriptorSets(
                VkPipelineBindPoint.Graphics,
                pipelineLayout, 2,
                [
                    vpData.PerDrawDescriptorSets[frameIndex],
                    vpData.PerInstanceDescriptorSets[frameIndex],
                ]);

            DeviceMeshInterleaved.Shared.BindBuffers(commandBuffer);

            commandBuffer.DrawIndexedIndirect(
                vpData.DrawCommandVectors[frameIndex].VkBuffer,
                vpData.DrawCommandVectors[frameIndex].Offset,
                (int)vpData.DrawCommandVectors[frameIndex].ElementCount,
                ByteSize.Of<VkDrawIndexedIndirectCommand>());
        }
        
        /// <summary>
        /// After this, the next Get for any viewport and bucket allocates fresh buffers and
        /// descriptors.
        /// </summary>
        public static void Dispose()
        {
            foreach (var data in ViewportData.All)
            {
                data.Dispose();
            }
            ViewportData.Clear();
        }
        
        // Tied to a viewport and draw bucket; a draw command buffer can hold draws from all instances
        public class ViewportData : IDisposable
        {
            // Store these independently as there is no guarantee that every object will be drawn
            // One will be per frame in flight
            public readonly DeviceVector[] DrawCommandVectors;

            // PerDrawData
            public readonly DeviceVector[] PerDrawDataVectors;

            // PerInstanceData
            public readonly DeviceVector[] PerInstanceDataVectors;
            
            // Descriptors that point to the vectors of transforms, one per frame
            public readonly DescriptorPoolEx DescriptorPool;
            /// <summary>
            /// Frame count at which each slot's descriptor was last rewritten; starts at 0, and the
            /// constructor writes the initial descriptors.
            /// </summary>
            public readonly ulong[] PerInstanceLastFrameUpdated;
            public readonly VkDescriptorSet[] PerInstanceDescriptorSets;
            
            public readonly ulong[] PerDrawLastFrameUpdated;
            public readonly VkDescriptorSet[] PerDrawDescriptorSets;
            
            private static readonly Dictionary<(Viewport viewport, DrawBucket bucket), ViewportData> Lookup = [];

            /// <summary>
            /// Lazily creates the data on first request, which in this code comes from
            /// WriteInstancesToGpu.
            /// </summary>
            public static ViewportData Get(Viewport viewport, DrawBucket bucket)
            {
                if (Lookup.TryGetValue((viewport, bucket), out var cached))
                {
                    return cached;
                }

                var viewportData = new ViewportData();
                
                Lookup.Add((viewport, bucket), viewportData);
                
                return viewportData;
            }

            public static ViewportData? TryGet(Viewport viewport, DrawBucket bucket) => Lookup.GetValueOrDefault((viewport, bucket));
            
            public static IEnumerable<ViewportData> All => Lookup.Values;

            public static void Clear() => Lookup.Clear();

            /// <summary>
            /// Allocates per frame in flight: with 3 frames that is 6 descriptor sets, 6
            /// storage-buffer descriptors and 3 samplers. The pool matches this exactly.
            /// </summary>
            public unsafe ViewportData()
            {
                var renderer = Program.GetRenderer();

                int maxFramesInFlight = renderer.MaxFramesInFlight;

                DrawCommandVectors = new DeviceVector[maxFramesInFlight];
                PerDrawDataVectors = new DeviceVector[maxFramesInFlight];
                PerInstanceDataVectors = new DeviceVector[maxFramesInFlight];

                for (int i = 0; i < maxFramesInFlight; i++)
                {
                    DrawCommandVectors[i] = new DeviceVector(
                        ByteSize.Of<VkDrawIndexedIndirectCommand>(),
                        initialCapacity: 2);

                    PerDrawDataVectors[i] = new DeviceVector(ByteSize.Of<PerDrawData>(), initialCapacity: 2);
                    PerInstanceDataVectors[i] = new DeviceVector(ByteSize.Of<PerInstanceData>(), initialCapacity: 2);
                }

                DescriptorPool = renderer.Device.CreateDescriptorPool(
                    new DescriptorPoolEx.CreateInfo
                    {
                        MaxSets = maxFramesInFlight * 2,
                        PoolSizes =
                        [
                            new VkDescriptorPoolSize
                            {
                                Type = VkDescriptorType.StorageBuffer, // For PerInstanceData and PerDrawData
                                DescriptorCount = 2 * maxFramesInFlight,
                            },
                            new VkDescriptorPoolSize
                            {
                                Type = VkDescriptorType.Sampler, // For PerDrawData
                                DescriptorCount = maxFramesInFlight,
                            },
                        ],
                    });
                
                PerInstanceLastFrameUpdated = new ulong[maxFramesInFlight];
                PerInstanceDescriptorSets = new VkDescriptorSet[maxFramesInFlight];

                PerDrawLastFrameUpdated = new ulong[maxFramesInFlight];
                PerDrawDescriptorSets = new VkDescriptorSet[maxFramesInFlight];

                for (int i = 0; i < maxFramesInFlight; i++)
                {
                    PerInstanceDescriptorSets[i] = renderer.Device.AllocateDescriptorSet(DescriptorPool,
                        StaticObjectRenderer.PerInstanceDataDescriptorSetLayout);

                    // The address of this local is passed to the write below and stays valid for
                    // the whole synchronous call.
                    var perInstanceBufferInfo = PerInstanceDataVectors[i].VkDescriptorBufferInfo;

                    renderer.Device.UpdateDescriptorSets([
                        new VkWriteDescriptorSet
                        {
                            DescriptorType = VkDescriptorType.StorageBuffer,
                            DstBinding = 0,
                            DescriptorCount = 1,
                            DstSet = PerInstanceDescriptorSets[i],
                            BufferInfo = &perInstanceBufferInfo,
                        },
                    ]);
                    
                    PerDrawDescriptorSets[i] = renderer.Device.AllocateDescriptorSet(DescriptorPool,
                        StaticObjectRenderer.PerDrawDataDescriptorSetLayout);

                    var perDrawBufferInfo = PerDrawDataVectors[i].VkDescriptorBufferInfo;
                    // The sampler is written only here; UpdateDescriptorSets later rewrites
                    // binding 0 alone.
                    var samplerImageInfo = new VkDescriptorImageInfo { Sampler = StaticObjectRenderer.Sampler };

                    renderer.Device.UpdateDescriptorSets([
                        new VkWriteDescriptorSet()
                        {
                            DescriptorType = VkDescriptorType.StorageBuffer,
                            DstBinding = 0,
                            DescriptorCount = 1,
                            DstSet = PerDrawDescriptorSets[i],
                            BufferInfo = &perDrawBufferInfo,
                        },
                        new VkWriteDescriptorSet
                        {
                            DescriptorType = VkDescriptorType.Sampler,
                            DstBinding = 1,
                            DescriptorCount = 1,
                            DstSet = PerDrawDescriptorSets[i],
                            ImageInfo = &samplerImageInfo,
                        }
                    ]);
                }
            }

            public void Dispose()
            {
                DrawCommandVectors.Dispose();
                PerDrawDataVectors.Dispose();
                PerInstanceDataVectors.Dispose();
                
                Program.GetRenderer().Device.DestroyDescriptorPool(DescriptorPool);
            }
            
            // Binding 0 (the storage buffer) is rewritten whenever its vector has moved
            // Binding 1 (the per-draw sampler) is written once at creation
            public unsafe void UpdateDescriptorSets(int frameIndex)
            {
                var renderer = Program.GetRenderer();
                
                // A rewrite happens only when the vector moved after the last update. If the slot
                // was last written at frame 10 and its buffer moved at frame 12, binding 0 is
                // rewritten and the current frame count is recorded.
                if (PerInstanceLastFrameUpdated[frameIndex] < PerInstanceDataVectors[frameIndex].FullLastFrameMoved)
                {
                    var perInstanceBufferInfo = PerInstanceDataVectors[frameIndex].VkDescriptorBufferInfo;

                    renderer.Device.UpdateDescriptorSets([
                        new VkWriteDescriptorSet
                        {
                            DescriptorType = VkDescriptorType.StorageBuffer,
                            DstBinding = 0,
                            DescriptorCount = 1,
                            DstSet = PerInstanceDescriptorSets[frameIndex],
                            BufferInfo = &perInstanceBufferInfo,
                        },
                    ]);

                    PerInstanceLastFrameUpdated[frameIndex] = renderer.FrameCount;
                }

                // Same check as above, for the per-draw buffer's binding 0.
                if (PerDrawLastFrameUpdated[frameIndex] < PerDrawDataVectors[frameIndex].FullLastFrameMoved)
                {
                    var perDrawBufferInfo = PerDrawDataVectors[frameIndex].VkDescriptorBufferInfo;

                    renderer.Device.UpdateDescriptorSets([
                        new VkWriteDescriptorSet()
                        {
                            DescriptorType = VkDescriptorType.StorageBuffer,
                            DstBinding = 0,
                            DescriptorCount = 1,
                            DstSet = PerDrawDescriptorSets[frameIndex],
                            BufferInfo = &perDrawBufferInfo,
                        },
                    ]);

                    PerDrawLastFrameUpdated[frameIndex] = renderer.FrameCount;
                }
            }
            
            /// <summary>
            /// Resets the slot so the next frame's FirstInstance offsets start again from zero.
            /// </summary>
            public void ClearFrameData(int frameIndex)
            {
                PerInstanceDataVectors[frameIndex].Clear();
                PerDrawDataVectors[frameIndex].Clear();
                DrawCommandVectors[frameIndex].Clear();
            }
        };
    }
}
