/*
 * Keeps the per-frame GPU data used to rasterize glass parts in the ray-traced renderer. For each
 * frame in flight it owns one device vector each for instance records, indexed-indirect draw
 * commands and per-draw material records, plus two descriptor sets that point at those buffers.
 * Callers queue instances per model with AddInstance, then WriteInstancesToGpu moves one model's
 * queue into the frame's buffers as one draw command. UpdateDescriptorSets must run before
 * recording so the sets follow any moved buffer. The AddCommands methods then bind the sets and
 * shared mesh buffers and issue one indirect draw for every queued command.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Ellatix;
using CommunityToolkit.HighPerformance;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;

namespace DORDEREN.Rendering.Raytracing;

public class PartModelRaytracingGlassData : IDisposable
{
    public enum RaytracingMode
    {
        Opaque,
        Translucent,
    }

    public bool IsOpaque = true;
    public bool GenerateAccelerationStructure = true;
    public bool Rasterize = true;

    /// <summary>
    /// Each of these arrays has one entry per frame in flight, indexed by the frame index passed to
    /// the methods below.
    /// </summary>
    public DeviceVector[] PerInstanceDataVectors;
    public DeviceVector[] DrawCommandVectors;
    public DeviceVector[] PerDrawDataVectors;
    /// <summary>
    /// CPU-side queues, one per glass model, indexed by the model's position in
    /// PartModelGlass.InstancesRayTrace when this object was built.
    /// </summary>
    public List<PartModelGlass.PerInstanceData>[] InstanceList;

    public DescriptorPoolEx DescriptorPool;
    public VkDescriptorSet TextureDescriptorSet;
    /// <summary>
    /// Renderer frame count at the last rewrite of the per-instance set for that frame; compared
    /// against the vector's FullLastFrameMoved.
    /// </summary>
    public ulong[] LastFrameUpdatedColor;
    /// <summary>
    /// Same as LastFrameUpdatedColor, but for the per-draw set.
    /// </summary>
    public ulong[] LastFrameUpdatedDrawData;
    public VkDescriptorSet[] PerInstanceDescriptorSets;
    public VkDescriptorSet[] PerDrawDescriptorSets;

    private RaytracingRenderer raytraceRenderer;

    public unsafe PartModelRaytracingGlassData(RaytracingRenderer raytraceRenderer)
    {
        this.raytraceRenderer = raytraceRenderer;

        Core.Renderer renderer = Program.GetRenderer();
        var glassModels = PartModelGlass.InstancesRayTrace;
        int modelTypeCount = glassModels.Count;


        PerInstanceDataVectors = new DeviceVector[renderer.MaxFramesInFlight];
        DrawCommandVectors = new DeviceVector[renderer.MaxFramesInFlight];
        PerDrawDataVectors = new DeviceVector[renderer.MaxFramesInFlight];

        LastFrameUpdatedColor = new ulong[renderer.MaxFramesInFlight];
        LastFrameUpdatedDrawData = new ulong[renderer.MaxFramesInFlight];
        PerInstanceDescriptorSets = new VkDescriptorSet[renderer.MaxFramesInFlight];
        PerDrawDescriptorSets = new VkDescriptorSet[renderer.MaxFramesInFlight];

        InstanceList = new List<PartModelGlass.PerInstanceData>[modelTypeCount];

        DeviceEx device = renderer.Device;
        // Math.Max keeps the pool non-empty with no glass models: 0 models and 3 frames in flight
        // still give 6 sets and 6 storage-buffer descriptors.
        var descriptorPoolCreateInfo = new DescriptorPoolEx.CreateInfo()
        {
            MaxSets = Math.Max(modelTypeCount, 1) * renderer.MaxFramesInFlight * 2,
            PoolSizes = [
                new VkDescriptorPoolSize()
                {
                    // Each frame writes two storage buffers: the per-instance one and the per-draw
                    // one.
                    Type = VkDescriptorType.StorageBuffer,
                    DescriptorCount = Math.Max(modelTypeCount, 1) * renderer.MaxFramesInFlight * 2,
                },
                new VkDescriptorPoolSize()
                {
                    Type = VkDescriptorType.CombinedImageSampler,
                    DescriptorCount = Math.Max(modelTypeCount, 1) * renderer.MaxFramesInFlight,
                }
            ],
        };
        DescriptorPool = device.CreateDescriptorPool(descriptorPoolCreateInfo);

        var perInstanceDataSize = ByteSize.Of<PartModel.PerInstanceData>();
        // The queue count is fixed here, so models added to InstancesRayTrace later have no queue.
        for (int modelTypeIndex = 0; modelTypeIndex < modelTypeCount; modelTypeIndex++)
        {
            InstanceList[modelTypeIndex] = new List<PartModelGlass.PerInstanceData>();
        }

        for (int i = 0; i < renderer.MaxFramesInFlight; i++)
        {
            PerInstanceDataVectors[i] = new DeviceVector(perInstanceDataSize, 2);
            DrawCommandVectors[i] = new DeviceVector(ByteSize.Of<VkDrawIndexedIndirectCommand>(), 2);
            PerDrawDataVectors[i] = new DeviceVector(ByteSize.Of<PartModelGlass.PerDrawData>(), 2);

            PerInstanceDescriptorSets[i] = device.AllocateDescriptorSet(
                DescriptorPool,
                raytraceRenderer.RasterizerTranslucent.InstanceDataDescriptorSetLayout);
            PerDrawDescriptorSets[i] = device.AllocateDescriptorSet(
                DescriptorPool,
                raytraceRenderer.RasterizerTranslucent.TextureDescriptorSetLayout);

            var perInstanceBufferInfo = PerInstanceDataVectors[i].VkDescriptorBufferInfo;
            var perDrawDataBufferInfo = PerDrawDataVectors[i].VkDescriptorBufferInfo;
            // Only the sampler is filled in; this is what binding 1 of the per-draw set receives.
            var imageInfo1 = new VkDescriptorImageInfo()
            {
                Sampler = RaytracingRenderer.RaytraceRasterizer.SamplerRasterizer
            };

            var writeDescriptorSetEx = new VkWriteDescriptorSet()
            {
                DescriptorType = VkDescriptorType.StorageBuffer,
                DstBinding = 0,
                DescriptorCount = 1,
                DstSet = PerInstanceDescriptorSets[i],
                BufferInfo = &perInstanceBufferInfo,
            };
            var writeDescriptorSetEx2 = new VkWriteDescriptorSet()
            {
                DescriptorType = VkDescriptorType.StorageBuffer,
                DstBinding = 0,
                DescriptorCount = 1,
                DstSet = PerDrawDescriptorSets[i],
                BufferInfo = &perDrawDataBufferInfo,
            };
            var writeDescriptorSetEx3 = new VkWriteDescriptorSet()
            {
                DescriptorType = VkDescriptorType.CombinedImageSampler,
                DstBinding = 1,
                DescriptorCount = 1,
                DstSet = PerDrawDescriptorSets[i],
                ImageInfo = &imageInfo1,
            };
            // The buffer and image infos are locals whose addresses sit in the writes, so the
            // update has to happen inside this loop iteration while they are still in scope.
            Program.GetRenderer().Device.UpdateDescriptorSets(
                [writeDescriptorSetEx, writeDescriptorSetEx2, writeDescriptorSetEx3]);
        }
    }

    /// <summary>
    /// The model must be present in InstancesRayTrace; if it is not found, modelIndex stays -1 and
    /// the list index below throws.
    /// </summary>
    public void AddInstance(PartModelGlass model, PartModelGlass.PerInstanceData inInstanceData, int inFrameIndex)
    {
        int modelIndex = -1;
        for (int i = 0; i < PartModelGlass.InstancesRayTrace.Count; i++)
        {
            PartModelGlass part = PartModelGlass.InstancesRayTrace[i];
            if (part == model)
            {
                modelIndex = i;
                break;
            }
        }

        InstanceList[modelIndex].Add(inInstanceData);
    }

    /// <summary>
    /// modelIndex must be the same position AddInstance used for this model. One call appends one
    /// draw command, one per-draw record and the model's queued instances.
    /// </summary>
    public unsafe void WriteInstancesToGpu(PartModelGlass model, int modelIndex, int inFrameIndex)
    {
        DeviceVector instanceVector = PerInstanceDataVectors[inFrameIndex];
        DeviceMeshInterleaved meshInterleaved = model.Template.Mesh.DeviceMeshInterleaved;
        {
            // The element count is read before this model's instances are appended below. That
            // makes FirstInstance the start of its slice. Example: model A with 3 instances gets
            // 0, then model B gets 3.
            ElementCount firstInstance = instanceVector.ElementCount;
            Span<VkDrawIndexedIndirectCommand> indirectCommandsSpan = stackalloc VkDrawIndexedIndirectCommand[1]
            {
                new VkDrawIndexedIndirectCommand()
                {
                    // Byte offsets into the shared buffers become element indices. Example: an
                    // index offset of 600 bytes with a 4-byte stride gives FirstIndex 150.
                    FirstIndex = (int)(meshInterleaved.IndicesOffset / meshInterleaved.IndicesStride),
                    IndexCount = meshInterleaved.IndexCount,
                    FirstInstance = (int)firstInstance,
                    InstanceCount = InstanceList[modelIndex].Count,
                    VertexOffset = (int)(meshInterleaved.VerticesOffset / meshInterleaved.VertexStride),
                }
            };
            DrawCommandVectors[inFrameIndex].Add(indirectCommandsSpan.AsBytes());
        }

        {
            Span<PartModelGlass.PerDrawData> perDrawData = stackalloc PartModelGlass.PerDrawData[1]
            {
                new PartModelGlass.PerDrawData()
                {
                    // Diffuse, normal and PBR maps are read without null checks. A missing
                    // emissive or thin-film map becomes -1.
                    DiffuseTextureIndex = model.Template.Material.DiffuseReference.BindlessHandle,
                    NormalTextureIndex = model.Template.Material.NormalReference.BindlessHandle,
                    PbrTextureIndex = model.Template.Material.PBRMap.BindlessHandle,
                    EmissiveTextureIndex = model.Template.Material?.EmissiveMap?.BindlessHandle ?? -1,
                    TfiTextureIndex = model.Template.Material?.ThinFilmMap?.BindlessHandle ?? -1,
                }
            };
            PerDrawDataVectors[inFrameIndex].Add(perDrawData.AsBytes());
        }

        // Write the model data to the GPU
        instanceVector.Add(InstanceList[modelIndex].AsSpan().AsBytes());
        // Emptying the queue lets the next frame's AddInstance calls start from zero instances for
        // this model.
        InstanceList[modelIndex].Clear();
    }

    public unsafe void UpdateDescriptorSets(int frameIndex)
    {
        // A vector that moved after the last rewrite means the set points at an old buffer.
        // Example: updated at frame 10, moved at frame 12, so binding 0 is rewritten and the
        // current frame count is stored.
        if (LastFrameUpdatedColor[frameIndex] < PerInstanceDataVectors[frameIndex].FullLastFrameMoved)
        {
            var perInstanceBufferInfo = PerInstanceDataVectors[frameIndex].VkDescriptorBufferInfo;
            var writeDescriptorSetEx = new VkWriteDescriptorSet()
            {
                DescriptorType = VkDescriptorType.StorageBuffer,
                DstBinding = 0,
                DescriptorCount = 1,
                DstSet = PerInstanceDescriptorSets[frameIndex],
                BufferInfo = &perInstanceBufferInfo,
            };
            Program.GetRenderer().Device.UpdateDescriptorSets([writeDescriptorSetEx]);
            LastFrameUpdatedColor[frameIndex] = Program.GetRenderer().FrameCount;
        }

        // Only binding 0 is rewritten here; the sampler at binding 1 stays as the constructor
        // wrote it.
        if (LastFrameUpdatedDrawData[frameIndex] < PerDrawDataVectors[frameIndex].FullLastFrameMoved)
        {
            var perInstanceBufferInfo = PerDrawDataVectors[frameIndex].VkDescriptorBufferInfo;
            var writeDescriptorSetEx = new VkWriteDescriptorSet()
            {
                DescriptorType = VkDescriptorType.StorageBuffer,
                DstBinding = 0,
                DescriptorCount = 1,
                DstSet = PerDrawDescriptorSets[frameIndex],
                BufferInfo = &perInstanceBufferInfo,
            };
            Program.GetRenderer().Device.UpdateDescriptorSets([writeDescriptorSetEx]);
            LastFrameUpdatedDrawData[frameIndex] = Program.GetRenderer().FrameCount;
        }
    }

    public void ClearFrameData(int frameIndex)
    {
        PerInstanceDataVectors[frameIndex].Clear();
        PerDrawDataVectors[frameIndex].Clear();
        DrawCommandVectors[frameIndex].Clear();
    }


    public void Dispose()
    {
        Core.Renderer renderer = Program.GetRenderer();
        // Destroying the pool also releases every descriptor set allocated from it.
        renderer.Device.DestroyDescriptorPool(DescriptorPool);
        PerInstanceDataVectors.Dispose();
        DrawCommandVectors.Dispose();
        PerDrawDataVectors.Dispose();
    }

    public void AddCommandsRaytraced(CommandBuffer inCommandBuffer, Viewport viewport, int inFrameIndex)
    {
        var commandBuffer = inCommandBuffer;
        var pipelineType = VkPipelineBindPoint.Graphics;
        var pipelineLayout = raytraceRenderer.RasterizerTranslucent.PipelineLayout;
        // Sets bind from index 2 in span order: the per-draw set goes to set 2 and the
        // per-instance set to set 3.
        var firstSet = 2;
        ReadOnlySpan<VkDescriptorSet> descriptorSets =
        [
            this.PerDrawDescriptorSets[inFrameIndex], this.PerInstanceDescriptorSets[inFrameIndex]
        ];

        commandBuffer.BindDescriptorSets(
            pipelineType,
            pipelineLayout,
            firstSet,
            descriptorSets);

        // All meshes share one index buffer and one vertex buffer from offset 0. Each command's
        // FirstIndex and VertexOffset pick out its own mesh.
        inCommandBuffer.BindIndexBuffer(
            DeviceMeshInterleaved.Shared.IndexAllocation,
            0,
            DeviceMeshInterleaved.Shared.UniversalIndexType);
        inCommandBuffer.BindVertexBuffer(
            0,
            DeviceMeshInterleaved.Shared.VertexAllocation,
            0);

        // One call covers every command written this frame, read with the command struct's size as
        // stride.
        inCommandBuffer.DrawIndexedIndirect(
            DrawCommandVectors[inFrameIndex].VkBuffer,
            DrawCommandVectors[inFrameIndex].Offset,
            (int)DrawCommandVectors[inFrameIndex].ElementCount,
            stride: (ByteSize32)ByteSize.Of<VkDrawIndexedIndirectCommand>());

        // Resetting the vectors here makes the next WriteInstancesToGpu start at element 0.
        // AddCommandsPrePass does not reset them, so for the same frame it must be recorded before
        // this method, or it draws zero commands.
        PerInstanceDataVectors[inFrameIndex].Clear();
        DrawCommandVectors[inFrameIndex].Clear();
        PerDrawDataVectors[inFrameIndex].Clear();
    }

    /// <summary>
    /// Records the same draw as AddCommandsRaytraced but with the opaque pre-pass pipeline layout,
    /// and leaves the frame's vectors untouched.
    /// </summary>
    public void AddCommandsPrePass(CommandBuffer inCommandBuffer, Viewport viewport, int inFrameIndex)
    {
        var commandBuffer = inCommandBuffer;
        var pipelineType = VkPipelineBindPoint.Graphics;
        var pipelineLayout = raytraceRenderer.RasterizerPrePassOpaque.PipelineLayout;
        var firstSet = 2;
        ReadOnlySpan<VkDescriptorSet> descriptorSets =
        [
            this.PerDrawDescriptorSets[inFrameIndex], this.PerInstanceDescriptorSets[inFrameIndex]
        ];

        commandBuffer.BindDescriptorSets(
            pipelineType,
            pipelineLayout,
            firstSet,
            descriptorSets);

        inCommandBuffer.BindIndexBuffer(
            DeviceMeshInterleaved.Shared.IndexAllocation,
            0,
            DeviceMeshInterleaved.Shared.UniversalIndexType);
        inCommandBuffer.BindVertexBuffer(
            0,
            DeviceMeshInterleaved.Shared.VertexAllocation,
            0);

        inCommandBuffer.DrawIndexedIndirect(
            DrawCommandVectors[inFrameIndex].VkBuffer,
            DrawCommandVectors[inFrameIndex].Offset,
            (int)DrawCommandVectors[inFrameIndex].ElementCount,
            stride: (ByteSize32)ByteSize.Of<VkDrawIndexedIndirectCommand>());
    }
}
