/*
 * Batches instanced draws of one gizmo mesh per viewport. UpdateRenderData packs each active
 * segment of the pass's gizmos into the instance vector for that viewport, pass and frame, then
 * deactivates the segment. UpdateDescriptorSets rewrites the storage-buffer descriptor when that
 * vector's buffer has moved. Render draws every gathered instance in one indexed call and then
 * clears the vector. PostRender disposes and removes the single-use gizmos queued during
 * gathering. Per-viewport data is created only when gathering, so descriptor updates and Render do
 * nothing for a viewport that was never gathered.
 */
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance;
using DORDEREN.Rendering;

namespace DORDEREN;

public class GizmoParent : IDisposable
{
    public MeshReference Mesh;
    public IGizmoRenderData RenderData;
    
    /// <summary>
    /// UpdateRenderData fills this list and PostRender empties it, so single-use gizmos stay in
    /// Instances until after their draw.
    /// </summary>
    public List<GenericGizmo> InstancesToRemovePostRender = new List<GenericGizmo>();
    public List<GenericGizmo> Instances = []; // all instances in the parent
    
    /// <summary>
    /// Entries are created on demand by GetViewportData, and each one owns device vectors and a
    /// descriptor pool that Dispose releases.
    /// </summary>
    public Dictionary<Viewport, PerViewportData> ViewportDataLookup = [];
    
    public GizmoParent(MeshReference inMesh, IGizmoRenderData inRenderData)
    {
        this.Mesh = inMesh.Get();
        this.RenderData = inRenderData;

        Build();
    }

    /// <summary>
    /// The finalizer falls back to Dispose, and Dispose suppresses it.
    /// </summary>
    ~GizmoParent() { Dispose(); }
    
    public void Build()
    {
        
    }

    public void Rebuild()
    {
        foreach (var kvp in ViewportDataLookup)
        {
            kvp.Value.Rebuild();
        }
    }
    public void Dispose()
    {
        GC.SuppressFinalize(this);
        
        foreach (var kvp in ViewportDataLookup)
        {
            kvp.Value.Dispose();
        }
    }
    public void UpdateRenderData(Viewport viewport, int frameIndex, int passIndex)
    {
        // This one-element scratch struct is refilled for each segment, and its bytes are passed
        // to the vector's Add.
        Span<RenderInstanceData> renderInstanceData = stackalloc RenderInstanceData[1];
        var perViewportData = GetViewportData(viewport);
        for(var i = Instances.Count; i-- > 0;)
        {
            var gizmo = Instances[i];
            // Gizmos of other passes are skipped before the single-use check, so this call does
            // not queue them.
            if(gizmo.PassIndex != passIndex) continue;
            var viewportSegmentData = gizmo.GetSegmentDataByViewport(viewport);
            for (int j = viewportSegmentData.Length; j-- > 0;)
            {
                ref var segmentData = ref viewportSegmentData[j];
                if (!segmentData.Active) continue;
                renderInstanceData[0].ModelMatrix = segmentData.Matrix2EgoPosAndCceRot.Pack();
                renderInstanceData[0].Color = segmentData.Color.Pack();

                var writeBytes = renderInstanceData.AsBytes();
                perViewportData.InstanceVector[passIndex][frameIndex].Add(writeBytes);

                // A segment is drawn once per activation and must be set active again to appear in
                // a later gather.
                segmentData.Active = false;
            }
            // The gizmo is only queued here, because Instances is still being iterated and the
            // draw has not happened yet.
            if (gizmo.IsSingleUse) InstancesToRemovePostRender.Add(gizmo);
        }
    }

    public unsafe void UpdateDescriptorSets(Viewport viewport, int frameIndex, int passIndex)
    {
        var perViewportData = TryGetViewportData(viewport);
        if(perViewportData is null) return;
        // Need to update the instance descriptor set if the buffer moved since it was last written
        if (perViewportData.LastFrameDescriptorSetUpdated[passIndex][frameIndex] < 
            perViewportData.InstanceVector[passIndex][frameIndex].FullLastFrameMoved)
        {
            // For example, if the set was written at frame 10 and the buffer moved at frame 12,
            // then 10 < 12, so the set is rewritten and stamped with the current frame count.
            var c = Program.GetRenderer();
            var instanceExtent = perViewportData.InstanceVector[passIndex][frameIndex].VkDescriptorBufferInfo;
            var storageBufferWriteDescriptorSet = new VkWriteDescriptorSet
            {
                DescriptorType = VkDescriptorType.StorageBuffer,
                DstBinding = 0,
                DescriptorCount = 1,
                DstSet = perViewportData.InstanceDescriptorSets[passIndex][frameIndex],
                BufferInfo = &instanceExtent
            };

            // This must run before Render binds the set for this frame, so that the set refers to
            // the vector's current buffer.
            c.Device.UpdateDescriptorSets([storageBufferWriteDescriptorSet]);
            perViewportData.LastFrameDescriptorSetUpdated[passIndex][frameIndex] = c.FrameCount;
        }
    }

    public void Render(CommandBuffer inCommandBuffer, Viewport viewport, int inFrameIndex, int inPassIndex)
    {
        var perViewportData = TryGetViewportData(viewport);
        if (perViewportData is null) return;
        // With no instances gathered, nothing is bound or drawn, and the vector is left as is.
        if(!(perViewportData.InstanceVector[inPassIndex][inFrameIndex].ElementCount > 0)) return;
        
        inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, RenderData.Pipeline);
        Program.SetViewport(inCommandBuffer);
        // Set 0 holds the global bindings, offset dynamically by the viewport index. Set 1 is this
        // viewport's instance storage buffer for the pass and frame.
        inCommandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics,
            RenderData.PipelineLayout,
            0,
            [GlobalShaderBindings.DescriptorSet, perViewportData.InstanceDescriptorSets[inPassIndex][inFrameIndex]],
            [GlobalShaderBindings.DynamicOffset(viewport.Index)]);
        
        var mesh = Mesh.DeviceMeshInterleaved;
        inCommandBuffer.BindIndexBuffer(mesh.Indices, mesh.IndicesOffset, mesh.IndexType);
        inCommandBuffer.BindVertexBuffer(0, mesh.Vertices, mesh.VerticesOffset);
        
        // The whole mesh is drawn in one instanced call with one instance per packed entry, so 5
        // active segments give 5 instances.
        inCommandBuffer.DrawIndexed(mesh.IndexCount, 
            (int)perViewportData.InstanceVector[inPassIndex][inFrameIndex].ElementCount);
        // Clearing after recording lets the next gather for this pass and frame start from an
        // empty vector.
        perViewportData.InstanceVector[inPassIndex][inFrameIndex].Clear();
    }
    public void PostRender()
    {
        // Each queued gizmo is disposed and then removed from Instances. List.Remove drops only
        // the first match.
        for (int i = InstancesToRemovePostRender.Count; i-- > 0;)
        {
            InstancesToRemovePostRender[i].Dispose();
            Instances.Remove(InstancesToRemovePostRender[i]);
        }
        InstancesToRemovePostRender.Clear();
    }

    public PerViewportData GetViewportData(Viewport inViewport)
    {
        if (ViewportDataLookup.TryGetValue(inViewport, out var r)) return r;

        var newData = new PerViewportData(RenderData);
        ViewportDataLookup.Add(inViewport, newData);
        return newData;
    }
    public PerViewportData? TryGetViewportData(Viewport inViewport)
    {
        ViewportDataLookup.TryGetValue(inViewport, out var r);
        return r;
    }
    /// <summary>
    /// Each storage-buffer element is laid out as this struct: a packed model matrix followed by a
    /// packed color. The vector's element size is taken from it.
    /// </summary>
    public struct RenderInstanceData
    {
        public float4x4 ModelMatrix;
        public float4 Color;
    }

    public class PerViewportData : IDisposable
    {
        public IGizmoRenderData RenderData;
        
        /// <summary>
        /// The vector is indexed as [passIndex][frameIndex]. Build makes the first dimension 2
        /// long, so passIndex must be 0 or 1, and the second dimension MaxFramesInFlight long.
        /// </summary>
        public DeviceVector[][] InstanceVector;

        public DescriptorPoolEx DescriptorPool;
        public ulong[][] LastFrameDescriptorSetUpdated; // passindex, frameindex
        public VkDescriptorSet[][] InstanceDescriptorSets; // passindex, frameindex, this because instance data descriptor set needs to change when vector data is resized

        public PerViewportData(IGizmoRenderData inRenderData)
        {
            RenderData = inRenderData;
            Build();
        }

        ~PerViewportData() { Dispose(); }

        public unsafe void Build()
        {
            var c = Program.GetRenderer();

            LastFrameDescriptorSetUpdated = new ulong[2][];
            InstanceVector = new DeviceVector[2][];
            for (int i = 0; i < 2; i++)
            {
                LastFrameDescriptorSetUpdated[i] = new ulong[c.MaxFramesInFlight];
                InstanceVector[i] = new DeviceVector[c.MaxFramesInFlight];
                for (int j = 0; j < c.MaxFramesInFlight; j++)
                {
                    InstanceVector[i][j] = new DeviceVector(ByteSize.Of<RenderInstanceData>(), 2);
                }
            }

            // With MaxFramesInFlight = 3, the pool allows 12 sets and 6 descriptors of each type.
            // Build allocates 6 sets, each with one storage buffer.
            DescriptorPool = c.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
            {
                MaxSets = 2 * c.MaxFramesInFlight * 2,
                PoolSizes = [
                    new VkDescriptorPoolSize
                    {
                        Type = VkDescriptorType.StorageBuffer,
                        DescriptorCount = 2 * c.MaxFramesInFlight
                    },
                    new VkDescriptorPoolSize
                    {
                        Type = VkDescriptorType.StorageBufferDynamic,
                        DescriptorCount = 2 * c.MaxFramesInFlight
                    }
                ]
            });
            

            InstanceDescriptorSets = new VkDescriptorSet[2][];
            for (int i = 0; i < 2; i++)
            {
                InstanceDescriptorSets[i] = new VkDescriptorSet[c.MaxFramesInFlight];
                for (int j = 0; j < c.MaxFramesInFlight; j++)
                {
                    // There is one set per pass and frame, and each starts out pointing at its
                    // vector's current buffer.
                    InstanceDescriptorSets[i][j] = c.Device.AllocateDescriptorSet(DescriptorPool, RenderData.InstanceDataDescriptorSetLayout);
                    var instanceExtent = InstanceVector[i][j].VkDescriptorBufferInfo;
                    var storageBufferWriteDescriptorSet = new VkWriteDescriptorSet
                    {
                        DescriptorType = VkDescriptorType.StorageBuffer,
                        DstBinding = 0,
                        DescriptorCount = 1,
                        DstSet = InstanceDescriptorSets[i][j],
                        BufferInfo = &instanceExtent
                    };
            
                    c.Device.UpdateDescriptorSets([storageBufferWriteDescriptorSet]);
                }
            }
        }

        public void Rebuild()
        {
                
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            for (int i = 0; i < 2; i++)
            {
                InstanceVector[i].Dispose();
            }
            // Destroying the pool also frees every descriptor set that Build allocated from it.
            Program.GetRenderer().Device.DestroyDescriptorPool(DescriptorPool);
        }
    }
}
