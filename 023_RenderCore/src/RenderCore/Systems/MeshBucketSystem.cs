/*
 * Groups per-instance data into buckets keyed by a renderer and mesh pair, then flattens them into
 * buffers for indexed indirect drawing. Each renderer gets a PipelineBucket, kept in a
 * priority-sorted list, whose dictionary maps meshes to indices in a flat list of MeshBucket
 * structs that own the instance lists. RegisterMesh returns a handle to a reference-counted
 * bucket. DrawMeshInstance(s) append instance data through that handle.
 * UpdateListsForIndirectDraws copies every bucket's instances, in renderer order, into one span,
 * writes one draw command per non-empty bucket and reports how many consecutive commands belong to
 * each renderer. Clear empties the instance lists but keeps the registrations.
 */
using Ellatix.VulkanApi;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System;
using Ellatix.Collections;
using CommunityToolkit.HighPerformance;

namespace RenderCore.Systems;

/// <summary>
/// Records that the next DrawCmdCount commands in the draw-command span belong to MeshRenderer.
/// </summary>
public readonly struct MeshBucketDrawCount(IMeshRenderer inRenderer, int inCount)
{
    public readonly IMeshRenderer MeshRenderer = inRenderer;
    public readonly int DrawCmdCount = inCount;
}

public class MeshBucketSystem<TInstance> : IMeshBucketSystem<TInstance> where TInstance : unmanaged
{
    protected class PipelineBucket
    {
        public required IMeshRenderer PipelineWrapper;
        /// <summary>
        /// Maps each mesh drawn with this renderer to its index in _bucketList. The same mesh under
        /// another renderer gets a separate bucket.
        /// </summary>
        public readonly Dictionary<IMeshDrawStorage, int> MeshIdDict = new();
    }
    
    protected Dictionary<IMeshRenderer, PipelineBucket> _pipelineBucketDict;
    
    protected FreeListIndexPool _bucketFreeList;
    
    protected struct MeshBucket
    {
        public required PipelineBucket Pipeline;
        public required IMeshDrawStorage Mesh;
        public int UsageCount;
        public required NativeList<TInstance> Instances;
    }
    protected List<MeshBucket> _bucketList;
    
    protected readonly List<PipelineBucket> _orderedPipelineBuckets = new();

    private readonly MeshSorter _pipelineSorter = new();
    
    /// <summary>
    /// Sorts ascending by Priority, with nulls first. Ties fall back to hash codes, so two
    /// different renderers with equal priority normally get a stable, non-zero order.
    /// </summary>
    private class MeshSorter : IComparer<IMeshRenderer>
    {
        public int Compare(IMeshRenderer x, IMeshRenderer y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (y is null) return 1;
            if (x is null) return -1;
            var p = x.Priority.CompareTo(y.Priority);
            if (p == 0)
                p = x.GetHashCode().CompareTo(y.GetHashCode());
            return p;
        }
    }

    public MeshBucketSystem(int initialMeshCapacity = 256)
    {
        _pipelineBucketDict = new Dictionary<IMeshRenderer, PipelineBucket>();
        _bucketFreeList = new FreeListIndexPool(initialMeshCapacity, trackFill: true);
        _bucketList = new List<MeshBucket>(initialMeshCapacity);
    }

    /// <summary>
    /// One insertion-sort step that walks back from the end while the predecessor sorts after the
    /// new bucket. Equal keys land after the existing entries. For example, priorities [1,3,5] plus
    /// 4: 5&gt;4 steps back, 3&gt;4 fails, so it inserts at index 2, giving [1,3,4,5].
    /// </summary>
    private void InsertOrderedPipelineBucket(PipelineBucket bucket)
    {
        int insertIndex = _orderedPipelineBuckets.Count;
        while (insertIndex > 0 && _pipelineSorter.Compare(_orderedPipelineBuckets[insertIndex - 1].PipelineWrapper, bucket.PipelineWrapper) > 0)
            insertIndex--;
        _orderedPipelineBuckets.Insert(insertIndex, bucket);
    }
    public MeshBucketHandle RegisterMesh(IMeshDrawStorage mesh, IMeshRenderer pipelineWrapper)
    {
        if (mesh is null) throw new ArgumentNullException(nameof(mesh));
        if (pipelineWrapper is null) throw new ArgumentNullException(nameof(pipelineWrapper));
        
        // Add to bucket
        if (!_pipelineBucketDict.TryGetValue(pipelineWrapper, out var pipelineBucket))
        {
            pipelineBucket = new PipelineBucket
            {
                PipelineWrapper = pipelineWrapper
            };
            _pipelineBucketDict[pipelineWrapper] = pipelineBucket;
            InsertOrderedPipelineBucket(pipelineBucket);
        }

        // It already exists, so increment the counter so we can free it later once all referees have unregistered
        if (pipelineBucket.MeshIdDict.TryGetValue(mesh, out var id))
        {
            // The List indexer returns a copy of the struct, so the incremented copy must be
            // written back.
            var bucket = _bucketList[id];
            bucket.UsageCount++;
            _bucketList[id] = bucket;
            
            return new MeshBucketHandle() { BucketId = id };
        }
        
        // Otherwise, we add a new mesh to the bucket
        id = _bucketFreeList.Add(); 
        pipelineBucket.MeshIdDict[mesh] = id;
        
        // A recycled index reuses the old slot's instance list, which was cleared on unregister,
        // so its allocation is kept.
        if (id < _bucketList.Count)
        {
            var b = _bucketList[id];
            _bucketList[id] = new MeshBucket
            {
                Pipeline = pipelineBucket,
                Mesh = mesh,
                UsageCount = 1,
                Instances = b.Instances
            };
        }
        else // We append the new bucket to the end of the list
        {
            // Grows the list until the index returned by the free list is a valid position.
            while(id >= _bucketList.Count)
                _bucketList.Add(new MeshBucket
                {
                    Pipeline = pipelineBucket,
                    Mesh = mesh,
                    UsageCount = 1,
                    Instances = new NativeList<TInstance>(16)
                });
        }

        return new MeshBucketHandle { BucketId = id };
    }
    
    /// <summary>
    /// Decrements the reference count. At zero, the index goes back to the free list and the mesh
    /// leaves its renderer's dictionary, so it stops producing draw commands. The PipelineBucket
    /// itself stays in the ordered list and then just contributes no commands.
    /// </summary>
    public void UnregisterMesh(MeshBucketHandle handle)
    {
        if (handle.BucketId < 0 || handle.BucketId >= _bucketList.Count)
            throw new ArgumentOutOfRangeException(nameof(handle), "Invalid bucket ID");
        
        var bucket = _bucketList[handle.BucketId];
        
        bucket.UsageCount--;
        if (bucket.UsageCount <= 0)
        {
            _bucketFreeList.Remove(handle.BucketId);
            bucket.Instances.Clear();
            
            bucket.Pipeline.MeshIdDict.Remove(bucket.Mesh);
        } else {
            _bucketList[handle.BucketId] = bucket;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void DrawMeshInstance(MeshBucketHandle handle, TInstance instanceData)
    {
        // NOTE: Be very careful with memory writes here, we must not cache the reference do to
        // the way NativeList works...
        
        if (handle.BucketId < 0 || handle.BucketId >= _bucketList.Count)
            throw new ArgumentOutOfRangeException(nameof(handle), "Invalid bucket ID");

        // Works on a copy and stores it back, so any state that Add changes inside the copied
        // MeshBucket is kept in the list.
        var bucket = _bucketList[handle.BucketId];
        
        bucket.Instances.Add(instanceData); 
        _bucketList[handle.BucketId] = bucket;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void DrawMeshInstances(MeshBucketHandle handle, ReadOnlySpan<TInstance> instanceData)
    {
        if (handle.BucketId < 0 || handle.BucketId >= _bucketList.Count)
            throw new ArgumentOutOfRangeException(nameof(handle), "Invalid bucket ID");
        
        // NOTE: Be very careful with memory writes here, we must not cache the reference do to
        // the way NativeList works...
        
        var bucket = _bucketList[handle.BucketId];
        // The same copy-modify-store pattern as DrawMeshInstance, for a whole span.
        bucket.Instances.AddRange(instanceData); 
        _bucketList[handle.BucketId] = bucket;
    }
    
    /// <summary>
    /// Each command's FirstInstance is that bucket's offset in the instances span. For example,
    /// buckets holding 3 and 2 instances produce commands with FirstInstance 0 and count 3, then
    /// FirstInstance 3 and count 2, giving instanceCount 5 and drawCommandCount 2. outDrawCalls is
    /// only appended to, never cleared.
    /// </summary>
    public void UpdateListsForIndirectDraws(in Span<TInstance> instances, out int instanceCount,
        in Span<VkDrawIndexedIndirectCommand> drawCommands, out int drawCommandCount,
        IList<MeshBucketDrawCount> outDrawCalls)
    {
        int instanceIdx = 0;
        int curBucketIndex = 0;

        var bucketList = _orderedPipelineBuckets.AsSpan();
        foreach (var pipelineInfo in bucketList)
        {
            int lastCmdIndex = curBucketIndex;
            // The capacity check uses the renderer's full mesh count, including buckets that are
            // empty this frame, so it is an upper bound.
            if (lastCmdIndex + pipelineInfo.MeshIdDict.Count > drawCommands.Length)
                throw new InvalidOperationException("Not enough space in draw commands buffer to hold all commands");
            foreach (var bucketId in pipelineInfo.MeshIdDict.Values)
            {
                int lastInstanceIdx = instanceIdx;
                var bucket = _bucketList[bucketId];
                var instanceSpan = bucket.Instances.AsSpan();
                // Buckets with no instances this frame emit no command and take no instance space.
                if (instanceSpan.Length == 0)
                    continue;
                
                if (lastInstanceIdx + instanceSpan.Length > instances.Length)
                    throw new InvalidOperationException("Not enough space in instances buffer to hold all instances");
                
                for (int i = 0; i < instanceSpan.Length; ++i)
                {
                    instances[instanceIdx++] = instanceSpan[i];
                }
                    
                drawCommands[curBucketIndex++] = new VkDrawIndexedIndirectCommand
                {
                    IndexCount = bucket.Mesh.IndexCount,
                    InstanceCount = instanceSpan.Length,
                    FirstIndex = bucket.Mesh.IndexOffset,
                    VertexOffset = bucket.Mesh.VertexOffset,
                    FirstInstance = lastInstanceIdx
                };
            }

            // Renderers whose buckets were all empty add no entry to outDrawCalls.
            var cmdCount = curBucketIndex - lastCmdIndex;
            if (cmdCount > 0)
                outDrawCalls.Add(new MeshBucketDrawCount(pipelineInfo.PipelineWrapper, cmdCount));
        }
        
        drawCommandCount = curBucketIndex;
        instanceCount = instanceIdx;
    }

    /// <summary>
    /// Registrations, reference counts and renderer order are left intact, so the same handles stay
    /// valid afterwards.
    /// </summary>
    public void Clear()
    {
        foreach (var bucket in _bucketList)
        {
            bucket.Instances.Clear();
        }
    }
}
