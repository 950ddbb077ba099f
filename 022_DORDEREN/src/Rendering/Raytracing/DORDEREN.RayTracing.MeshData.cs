/*
 * Collects per-instance data for ray-traced part models and turns it into GPU buffers and indirect
 * draw commands, with one set of buffers and descriptor sets per frame in flight. Callers queue
 * instances per model with AddInstance, then WriteInstancesToGpu moves each model's queued
 * instances into the frame's instance vector and appends one indexed indirect command and one
 * per-draw material record. UpdateDescriptorSets rewrites descriptors whose backing vector has
 * moved. The AddCommands methods bind the two sets plus the shared mesh buffers and issue one
 * indirect draw over every command written. ClearFrameData resets a frame slot before it is filled
 * again.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance;
using DORDEREN.Rendering;
using Device = Ellatix.VulkanApi.Device;

namespace DORDEREN.Rendering.Raytracing
{
    /// <summary>
    /// Holds per-frame GPU storage and per-model CPU staging lists; every per-frame array is
    /// indexed by the same frame slot, from 0 to MaxFramesInFlight - 1.
    /// </summary>
    public class PartModelRaytracingData : IDisposable
    {
		public enum RaytracingMode
        {
            Opaque,
            Translucent
        }

        public unsafe PartModelRaytracingData(RaytracingRenderer raytraceRenderer)
        {
            IsOpaque = true;
            GenerateAccelerationStructure = true;
            Rasterize = true;
            this.raytraceRenderer = raytraceRenderer;

            var renderer = Program.GetRenderer();
            var models = PartModel.InstancesRayTrace;
            
            // Each frame slot gets its own vectors and sets, so filling one slot does not
            // overwrite buffers recorded for another slot.
            PerInstanceDataVectors = new DeviceVector[renderer.MaxFramesInFlight];
            DrawCommandVectors = new DeviceVector[renderer.MaxFramesInFlight];
            PerDrawDataVectors = new DeviceVector[renderer.MaxFramesInFlight];
            LastFrameUpdatedColor = new ulong[renderer.MaxFramesInFlight];
            LastFrameUpdatedDrawData = new ulong[renderer.MaxFramesInFlight];
            PerInstanceDescriptorSets = new Ellatix.VulkanApi.VkDescriptorSet[renderer.MaxFramesInFlight];
            PerDrawDescriptorSets = new Ellatix.VulkanApi.VkDescriptorSet[renderer.MaxFramesInFlight];

            // One staging list per entry of PartModel.InstancesRayTrace, in the same order, so a
            // model's position in that list is its staging index.
            InstanceList = new List<PartModel.PerInstanceData>[models.Count];

            var device = renderer.Device;
            // Sized for two sets per frame: the per-instance set holds one storage buffer, and the
            // per-draw set holds one storage buffer and one sampler. With 3 frames in flight that
            // is 6 sets, 6 storage buffers and 3 samplers.
            DescriptorPool = device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
            {
                MaxSets = renderer.MaxFramesInFlight * 2,
                PoolSizes = [
                    new Ellatix.VulkanApi.VkDescriptorPoolSize
                    {
                        Type = VkDescriptorType.StorageBuffer,
                        DescriptorCount = renderer.MaxFramesInFlight * 2
                    },
                    new Ellatix.VulkanApi.VkDescriptorPoolSize
                    {
                        Type = VkDescriptorType.Sampler,
                        DescriptorCount = renderer.MaxFramesInFlight,
                    }
                ]
            });

            var perInstanceSize = Ellatix.ByteSize.Of<PartModel.PerInstanceData>();

            for (var i = 0; i < models.Count; i++)
            {
                InstanceList[i] = new();
            }
            for (var i = 0; i < renderer.MaxFramesInFlight; i++)
            {
                // Vectors start with room for 2 elements.
                PerInstanceDataVectors[i] = new DeviceVector(
                    perInstanceSize, (Ellatix.ElementCount)2);
                DrawCommandVectors[i] = new DeviceVector(Ellatix.ByteSize.Of<VkDrawIndexedIndirectCommand>(), (Ellatix.ElementCount)2);
                PerDrawDataVectors[i] = new DeviceVector(Ellatix.ByteSize.Of<PartModel.PerDrawData>(), (Ellatix.ElementCount)2);
                // The per-instance set uses the instance-data layout and the per-draw set uses the
                // texture layout, both taken from the opaque rasterizer. The pre-pass binds these
                // same sets too.
                PerInstanceDescriptorSets[i] = Program.GetRenderer().Device.AllocateDescriptorSet(DescriptorPool,
                    raytraceRenderer.RasterizerOpaque.InstanceDataDescriptorSetLayout);
                PerDrawDescriptorSets[i] = Program.GetRenderer().Device.AllocateDescriptorSet(DescriptorPool,
                    raytraceRenderer.RasterizerOpaque.TextureDescriptorSetLayout);

                var dbi = PerInstanceDataVectors[i].VkDescriptorBufferInfo;
                var dbidc = PerDrawDataVectors[i].VkDescriptorBufferInfo;
                var diin = new VkDescriptorImageInfo
                {
                    Sampler = RaytracingRenderer.RaytraceRasterizer.SamplerRasterizer,
                };


                var device2 = Program.GetRenderer().Device;
                // Per-draw binding 0 is the material storage buffer and binding 1 the sampler. The
                // sampler is written only here; UpdateDescriptorSets later rewrites only the
                // storage buffer bindings.
                device2.UpdateDescriptorSets(
                    [
                        new VkWriteDescriptorSet
                        {
                            DescriptorType = VkDescriptorType.StorageBuffer,
                            DstBinding = 0,
                            DescriptorCount = 1,
                            DstSet = PerInstanceDescriptorSets[i],
                            BufferInfo = &dbi,
                        },
                        new VkWriteDescriptorSet
                        {
                             DescriptorType = VkDescriptorType.StorageBuffer,
                             DstBinding = 0,
                             DescriptorCount = 1,
                             DstSet = PerDrawDescriptorSets[i],
                             BufferInfo = &dbidc,
                        },
                        new VkWriteDescriptorSet
                        {
                             DescriptorType = VkDescriptorType.Sampler,
                             DstBinding = 1,
                             DescriptorCount = 1,
                             DstSet = PerDrawDescriptorSets[i],
                             ImageInfo = &diin
                        }
                    ], []);

            }
        }

        /// <summary>
        /// Finds the model's staging index by reference equality, a linear scan over
        /// InstancesRayTrace, and buffers the instance on the CPU until WriteInstancesToGpu uploads
        /// it. The frame index is not used here.
        /// </summary>
        public void AddInstance(PartModel model, PartModel.PerInstanceData inInstanceData, int inFrameIndex)
        {
            var modelIndex = -1;
            
            for (var i = 0; i < PartModel.InstancesRayTrace.Count; i++)
            {
                if (ReferenceEquals(PartModel.InstancesRayTrace[i], model))
                {
                    modelIndex = i;
                    break;
                }
            }

            InstanceList[modelIndex].Add(inInstanceData);
        }

        /// <summary>
        /// Appends exactly one draw command and one per-draw record per call, so command k and
        /// per-draw entry k belong to the same model. Then it appends that model's instances and
        /// empties its staging list.
        /// </summary>
        public void WriteInstancesToGpu(PartModel model, int modelIndex, int inFrameIndex)
        {
            var instanceVector = PerInstanceDataVectors[inFrameIndex];
            var mesh = model.Template.Mesh.DeviceMeshInterleaved;
            // Read before this model's instances are appended, so the draw's instances occupy
            // [startIndex, startIndex + count) in the instance vector. With 10 instances already
            // written and 4 queued, FirstInstance is 10 and the instances fill 10 to 13.
            var startIndex = instanceVector.ElementCount;
            
            unsafe
            {
                // The mesh lives in a shared interleaved buffer, so byte offsets are converted to
                // element units. An index offset of 600 bytes with a 4-byte stride gives
                // FirstIndex 150, and a vertex offset of 3200 bytes with a 32-byte stride gives
                // VertexOffset 100.
                var cmd = new VkDrawIndexedIndirectCommand
                {
                    FirstIndex = (int)(mesh.IndicesOffset.Bytes / mesh.IndicesStride.Bytes),
                    IndexCount = mesh.IndexCount,
                    FirstInstance = (int)startIndex,
                    InstanceCount = InstanceList[modelIndex].Count,
                    VertexOffset = (int)(mesh.VerticesOffset.Bytes / mesh.VertexStride.Bytes)
                };
                Span<VkDrawIndexedIndirectCommand> inSpan = [cmd];
                DrawCommandVectors[inFrameIndex].Add(inSpan.AsBytes()); 
            }

            unsafe
            {
                // Diffuse, normal and PBR handles are read directly. Emissive and thin-film maps
                // are optional, and -1 is stored when the material or map is null.
                PartModel.PerDrawData _pdd = new()
                {
                    DiffuseTextureIndex = model.Template.Material.DiffuseReference.BindlessHandle,
                    NormalTextureIndex = model.Template.Material.NormalReference.BindlessHandle,
                    PbrTextureIndex = model.Template.Material.PBRMap.BindlessHandle,
                    EmissiveTextureIndex = model.Template.Material?.EmissiveMap?.BindlessHandle ?? -1,
                    TfiTextureIndex = model.Template.Material?.ThinFilmMap?.BindlessHandle ?? -1,

                };
                Span<PartModel.PerDrawData> inSpan = [_pdd];
                PerDrawDataVectors[inFrameIndex].Add(inSpan.AsBytes());
            }

            // Instance data is appended after the command has taken startIndex, which keeps
            // FirstInstance in step with where these instances land.
            PerInstanceDataVectors[inFrameIndex].Add(InstanceList[modelIndex].AsSpan().AsBytes());

            // Clearing the list means the next frame collects this model's instances from zero.
            InstanceList[modelIndex].Clear();
        }

        /// <summary>
        /// Call after writing the frame's data and before binding. A vector's descriptor is
        /// rewritten only when the vector reports a move at a later frame than the last rewrite for
        /// that slot, and the current FrameCount is then recorded.
        /// </summary>
        public unsafe void UpdateDescriptorSets(int frameIndex)
        {
            if (LastFrameUpdatedColor[frameIndex] < PerInstanceDataVectors[frameIndex].FullLastFrameMoved)
            {
                var dbi = PerInstanceDataVectors[frameIndex].VkDescriptorBufferInfo;
                var device2 = Program.GetRenderer().Device;
                device2.UpdateDescriptorSets(
                    [
                        new VkWriteDescriptorSet 
                        {
                             DescriptorType = VkDescriptorType.StorageBuffer,
                             DstBinding = 0,
                             DescriptorCount = 1,
                             DstSet = PerInstanceDescriptorSets[frameIndex],
                             BufferInfo = &dbi,
                        },
                    ], []);

                LastFrameUpdatedColor[frameIndex] = Program.GetRenderer().FrameCount;
            }

            if (LastFrameUpdatedDrawData[frameIndex] < PerDrawDataVectors[frameIndex].FullLastFrameMoved)
            {
                var dbidc = PerDrawDataVectors[frameIndex].VkDescriptorBufferInfo;
                var device2 = Program.GetRenderer().Device;
                device2.UpdateDescriptorSets(
                    [
                        new VkWriteDescriptorSet
                        {
                             DescriptorType = VkDescriptorType.StorageBuffer,
                             DstBinding = 0,
                             DescriptorCount = 1,
                             DstSet = PerDrawDescriptorSets[frameIndex],
                             BufferInfo = &dbidc,
                        },
                    ], []);

                LastFrameUpdatedDrawData[frameIndex] = Program.GetRenderer().FrameCount;
            }
        }

        /// <summary>
        /// Empties all three vectors for the slot, so the next WriteInstancesToGpu starts
        /// FirstInstance at 0 and the indirect draw count starts at zero.
        /// </summary>
        public void ClearFrameData(int frameIndex)
        {
            PerInstanceDataVectors[frameIndex].Clear();
            PerDrawDataVectors[frameIndex].Clear();
            DrawCommandVectors[frameIndex].Clear();
        }

        public DeviceVector[] PerInstanceDataVectors;
        public DeviceVector[] DrawCommandVectors;
        public DeviceVector[] PerDrawDataVectors;
        /// <summary>
        /// Staging lists indexed by each model's position in PartModel.InstancesRayTrace.
        /// </summary>
        public List<PartModel.PerInstanceData>[] InstanceList;
        public DescriptorPoolEx DescriptorPool;
        public VkDescriptorSet TextureDescriptorSet;
        /// <summary>
        /// Frame counter at which each slot's per-instance descriptor was last rewritten; 0 until
        /// the first rewrite.
        /// </summary>
        public ulong[] LastFrameUpdatedColor;
        public ulong[] LastFrameUpdatedDrawData;
        public Ellatix.VulkanApi.VkDescriptorSet[] PerInstanceDescriptorSets;
        public Ellatix.VulkanApi.VkDescriptorSet[] PerDrawDescriptorSets;

        private RaytracingRenderer raytraceRenderer;


        public bool IsOpaque;
        public bool GenerateAccelerationStructure;
        public bool Rasterize;

        /// <summary>
        /// Destroying the pool releases every set allocated from it; the three per-frame vector
        /// arrays are then disposed.
        /// </summary>
        public void Dispose()
        {
            var renderer = Program.GetRenderer();
            renderer.Device.DestroyDescriptorPool(DescriptorPool);

            PerInstanceDataVectors.Dispose();
            DrawCommandVectors.Dispose();
            PerDrawDataVectors.Dispose();
        }

        /// <summary>
        /// Binds the per-draw set at index 2 and the per-instance set at index 3 of the opaque
        /// rasterizer layout. It then binds the shared index and vertex buffers that the command
        /// offsets refer to, and draws every command of the frame in one indirect call.
        /// </summary>
        public void AddCommandsRaytraced(Ellatix.VulkanApi.CommandBuffer inCommandBuffer, Viewport viewport, int inFrameIndex)
        {
            inCommandBuffer.BindDescriptorSets(
                VkPipelineBindPoint.Graphics,
                raytraceRenderer.RasterizerOpaque.PipelineLayout, 2, [
                    PerDrawDescriptorSets[inFrameIndex],
                    PerInstanceDescriptorSets[inFrameIndex]], []);

            inCommandBuffer.BindIndexBuffer(DeviceMeshInterleaved.Shared.IndexAllocation,
                DeviceMeshInterleaved.Shared.UniversalIndexType);

            inCommandBuffer.BindVertexBuffer(0, DeviceMeshInterleaved.Shared.VertexAllocation, 0);

            var inDrawCommands = DrawCommandVectors[inFrameIndex];
            // The draw count is the number of commands written this frame, and the stride is one
            // command's size, as packed by WriteInstancesToGpu.
            inCommandBuffer.DrawIndexedIndirect(inDrawCommands.VkBuffer, inDrawCommands.Offset,
                (int)inDrawCommands.ElementCount, (Ellatix.ByteSize32)Ellatix.ByteSize.Of<VkDrawIndexedIndirectCommand>());
        }

        /// <summary>
        /// Issues the same binds and draw as AddCommandsRaytraced, but against the pre-pass
        /// rasterizer's pipeline layout, so both passes read identical command and instance data
        /// for the frame.
        /// </summary>
        public void AddCommandsPrePass(Ellatix.VulkanApi.CommandBuffer inCommandBuffer, Viewport viewport, int inFrameIndex)
        {
            inCommandBuffer.BindDescriptorSets(
                VkPipelineBindPoint.Graphics,
                raytraceRenderer.RasterizerPrePassOpaque.PipelineLayout, 2, [
                    PerDrawDescriptorSets[inFrameIndex],
                    PerInstanceDescriptorSets[inFrameIndex]], []);

            inCommandBuffer.BindIndexBuffer(DeviceMeshInterleaved.Shared.IndexAllocation,
                DeviceMeshInterleaved.Shared.UniversalIndexType);

            inCommandBuffer.BindVertexBuffer(0, DeviceMeshInterleaved.Shared.VertexAllocation, 0);

            var inDrawCommands = DrawCommandVectors[inFrameIndex];
            inCommandBuffer.DrawIndexedIndirect(inDrawCommands.VkBuffer, inDrawCommands.Offset,
                (int)inDrawCommands.ElementCount, (Ellatix.ByteSize32)Ellatix.ByteSize.Of<VkDrawIndexedIndirectCommand>());
        }
    }
}
