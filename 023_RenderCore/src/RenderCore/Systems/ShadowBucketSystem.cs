using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Ellatix;
using Ellatix.Collections;
using CommunityToolkit.HighPerformance;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore.Pipelines;

namespace RenderCore.Systems;

/// <summary>
/// Groups meshes by pipeline, and per mesh keeps one instance list per shadow caster, so each
/// caster can be turned into its own batch of indirect draws.
/// </summary>
public class ShadowBucketSystem<TInstance>(int initalMeshCapacity, int shadowCasterCapacity) : IMeshBucketSystem where TInstance : unmanaged
{
    protected Dictionary<IMeshRenderer, PipelineBucket> _pipelineBucketDict = [];
    protected readonly List<PipelineBucket> _orderedPipelineBuckets = [];
    private readonly MeshSorter _pipelineSorter = new();

    /// <summary>
    /// Bucket IDs from this pool double as indexes into _bucketList, so a freed ID that gets reused
    /// must overwrite the stale entry at that index.
    /// </summary>
    protected Ellatix.Collections.FreeListIndexPool _bucketFreeList = new(initalMeshCapacity);
    protected Ellatix.Collections.FreeListIndexPool _shadowFreeList = new(shadowCasterCapacity, false);

    /// <summary>
    /// Buckets are indexed by their ID in the free list. So the bucket ID directly corresponds to its index in this list.
    /// </summary>
    protected List<MeshShadowBucket> _bucketList = new(initalMeshCapacity);

    #region Sorter
    /// <summary>
    /// Sorts render pipelines by their priority, then by hashcode for consistent ordering.
    /// </summary>
    private class MeshSorter : IComparer<IMeshRenderer>
    {
        /// <summary>
        /// Nulls sort first. Equal priorities fall back to the hash code, so the order is stable
        /// for the same objects but is not meaningful across runs.
        /// </summary>
        public int Compare(IMeshRenderer? x, IMeshRenderer? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (y is null) return 1;
            if (x is null) return -1;

            int xPriority = x.Priority;
            int yPriority = y.Priority;
            int c = xPriority.CompareTo(yPriority);
            if (c == 0) c = x.GetHashCode().CompareTo(y.GetHashCode());
            return c;
        }
    }

    /// <summary>
    /// Scans back from the end and inserts after every bucket that does not compare greater, so the
    /// list stays sorted and equal buckets keep their insertion order.
    /// </summary>
    private void InsertOrderedPipelineBucket(PipelineBucket bucket)
    {
        int i = _orderedPipelineBuckets.Count;

        while (i > 0 && _pipelineSorter.Compare(_orderedPipelineBuckets[i - 1].PipelineWrapper, bucket.PipelineWrapper) > 0)
            i--;

        _orderedPipelineBuckets.Insert(i, bucket);
    }
    #endregion

    #region Registration and Allocation
    public MeshBucketHandle RegisterMesh(IMeshDrawStorage mesh, IMeshRenderer pipelineWrapper)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(pipelineWrapper);

        if (!_pipelineBucketDict.TryGetValue(pipelineWrapper, out var pipelineBucket))
        {
            pipelineBucket = new PipelineBucket { PipelineWrapper = pipelineWrapper };
            _pipelineBucketDict[pipelineWrapper] = pipelineBucket;
            InsertOrderedPipelineBucket(pipelineBucket);
        }

        // The same mesh under the same pipeline shares one bucket. Each registration adds a
        // reference, and each one must be matched by an UnregisterMesh call.
        if (pipelineBucket.MeshIdDict.TryGetValue(mesh, out var bucketId))
        {
            // id exists, increment ref count
            var t = _bucketList[bucketId];
            // MeshShadowBucket is a struct, so the changed copy has to be written back into the
            // list.
            t.UsageCount++;
            _bucketList[bucketId] = t;
            return new MeshBucketHandle { BucketId = bucketId };
        }

        // mesh does not exist yet, add to pipeline, allocate bucket
        bucketId = _bucketFreeList.Add();
        pipelineBucket.MeshIdDict[mesh] = bucketId;

        if (bucketId < _bucketList.Count) // reused a freed bucket slot, replace its stale bucket
        {
            var reusedBucket = new MeshShadowBucket()
            {
                Pipeline = pipelineBucket,
                Mesh = mesh,
                UsageCount = 1,
                Instances = new List<NativeList<TInstance>>(_shadowFreeList.Capacity)
            };
            // Allocates one list per caster slot up to and including Capacity. That gives indexes
            // 0..Capacity, so any ID the shadow pool has handed out so far is covered.
            while (reusedBucket.Instances.Count <= _shadowFreeList.Capacity)
                reusedBucket.Instances.Add(new NativeList<TInstance>((ElementCount)16));
            _bucketList[bucketId] = reusedBucket;
        }

        // A loop rather than a single Add, in case the pool hands out an ID past the current end.
        // Every gap slot is filled with a bucket for this same mesh.
        while (_bucketList.Count <= bucketId) // just allocated new bucket slot, add a bucket to the list
        {
            var newBucket = new MeshShadowBucket()
            {
                Pipeline = pipelineBucket,
                Mesh = mesh,
                UsageCount = 1,
                Instances = new List<NativeList<TInstance>>(_shadowFreeList.Capacity)
            };
            while (newBucket.Instances.Count <= _shadowFreeList.Capacity)
                newBucket.Instances.Add(new NativeList<TInstance>((ElementCount)16));
            _bucketList.Add(newBucket);
        }

        return new MeshBucketHandle { BucketId = bucketId };
    }

    public void UnregisterMesh(MeshBucketHandle handle)
    {
        if (handle.BucketId < 0 || handle.BucketId >= _bucketList.Count)
            throw new ArgumentOutOfRangeException(nameof(handle), "Invalid bucket ID");

        var bucket = _bucketList[handle.BucketId];
        bucket.UsageCount--;
        if (bucket.UsageCount <= 0)
        {
            // last reference, free the bucket
            _bucketFreeList.Remove(handle.BucketId);
            foreach (var list in bucket.Instances)
            {
                list.Dispose();
            }
            bucket.Pipeline.MeshIdDict.Remove(bucket.Mesh);
        }
        else 
        {
            // update bucket
            _bucketList[handle.BucketId] = bucket;
        }
    }

    public ShadowBucketHandle RegisterShadowCaster()
    {
        // Existing buckets grow their per-caster lists so that the new ID is a valid index.
        // Buckets created later size themselves from Capacity.
        var id = _shadowFreeList.Add();

        foreach (var bucket in _orderedPipelineBuckets.AsSpan())
        {
            foreach (var meshBucketId in bucket.MeshIdDict.Values)
            {
                var meshBucket = _bucketList[meshBucketId];
                var list = meshBucket.Instances;
                while (list.Count <= id)
                {
                    list.Add(new NativeList<TInstance>((ElementCount)16));
                }
            }
        }

        return new ShadowBucketHandle { Handle = id };
    }

    public void UnregisterShadowCaster(ShadowBucketHandle handle)
    {
        _shadowFreeList.Remove(handle.Handle);
    }

    /// <summary>
    /// Queue instance data of a mesh for the given shadow caster, to be batched into indirect draws.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void DrawMeshInstance(ShadowBucketHandle shadowCaster, MeshBucketHandle handle, TInstance instanceData)
    {
        if (handle.BucketId < 0 || handle.BucketId >= _bucketList.Count)
            throw new ArgumentOutOfRangeException(nameof(handle), "Invalid bucket ID");

        var bucket = _bucketList[handle.BucketId];

        // The caster handle is not bounds-checked here. An out-of-range handle throws from List
        // indexing.
        bucket.Instances[shadowCaster.Handle].Add(instanceData);

        // snitch update bucket in case it updates in the future :3. It shouldn't.
        _bucketList[handle.BucketId] = bucket;
    }
    #endregion

    /// <summary>
    /// Copy the queued instances of a shadow caster into <paramref name="instances"/> and output indirect draw commands, grouped per pipeline.
    /// </summary>
    /// <param name="drawCommands">Draw call info, to be sent as indirect commands with <paramref name="instances"/></param>
    public void UpdateListsForIndirectDraws(ShadowBucketHandle casterHandle, in Span<TInstance> instances, out int instanceCount, in Span<VkDrawIndexedIndirectCommand> drawCommands, out int drawCommandCount, IList<MeshBucketDrawCount> outDrawCalls)
    {
        int sourceIndex = 0;
        int commandIndex = 0;

        // construct instances and indirect commands from each bucket
        foreach (var pipelineBatch in _orderedPipelineBuckets.AsSpan())
        {
            var drawCallStart = commandIndex;
            // Checks against the mesh count as the worst case. Meshes with no instances for this
            // caster emit no command, so the check can fail even when the real commands would fit.
            if (commandIndex + pipelineBatch.MeshIdDict.Count > drawCommands.Length)
                throw new InvalidOperationException("Not enough space in draw commands buffer to hold all commands");

            // go through each mesh and batch it
            foreach (var meshId in pipelineBatch.MeshIdDict.Values)
            {
                var instanceStart = sourceIndex;
                var meshBucket = _bucketList[meshId];

                var bucket = meshBucket.Instances[casterHandle.Handle];
                var bucketSpan = bucket.AsSpan();
                // Skipping empty lists means no zero-instance commands are written. The
                // per-pipeline count below therefore counts only the meshes that were drawn.
                if (bucketSpan.Length == 0) continue;

                // append instances data to output span
                if (instanceStart + bucketSpan.Length > instances.Length)
                    throw new InvalidOperationException("Not enough space in instances buffer to hold all instances");
                // Instances are packed back to back. For example, meshes with 3 and 5 instances
                // get FirstInstance 0 and 3, and instanceCount ends at 8.
                bucketSpan.CopyTo(instances.Slice(sourceIndex, bucketSpan.Length));
                sourceIndex += bucketSpan.Length;

                // create an draw indirect command
                drawCommands[commandIndex++] = new VkDrawIndexedIndirectCommand
                {
                    IndexCount = meshBucket.Mesh.IndexCount,
                    InstanceCount = bucketSpan.Length,
                    FirstIndex = meshBucket.Mesh.IndexOffset,
                    VertexOffset = meshBucket.Mesh.VertexOffset,
                    FirstInstance = instanceStart
                };
            }

            // A pipeline whose meshes are all empty for this caster adds no entry to outDrawCalls.
            var count = commandIndex - drawCallStart;
            // add draw call info for this pipeline, so the render pass knows how to bind and what to draw
            if (count > 0) outDrawCalls.Add(new MeshBucketDrawCount(pipelineBatch.PipelineWrapper, count));
        }

        drawCommandCount = commandIndex;
        instanceCount = sourceIndex;
    }

    public void Clear(bool destroyLists)
    {
        foreach (var bucket in _bucketList)
        {
            // Disposing and then clearing leaves the buckets with no caster lists.
            // DrawMeshInstance will throw until the lists are recreated, for example by
            // RegisterShadowCaster.
            if (destroyLists)
            {
                foreach (var list in bucket.Instances) 
                {
                    list.Dispose();
                }
                bucket.Instances.Clear();
            }
            else
            {
                // Clearing keeps the native capacity, so the next frame can fill the lists without
                // reallocating.
                foreach (var list in bucket.Instances)
                {
                    list?.Clear();
                }
            }
        }
    }

    protected class PipelineBucket
    {
        /* config */
        public required IMeshRenderer PipelineWrapper;
        public readonly Dictionary<IMeshDrawStorage, int> MeshIdDict = [];
    }

    /// <summary>
    /// Stored by value in _bucketList, so every change must be written back by index.
    /// </summary>
    protected struct MeshShadowBucket()
    {
        /* bucket config */
        public required PipelineBucket Pipeline;
        public required IMeshDrawStorage Mesh;

        public int UsageCount;

        /// <summary>
        /// A list of instance data per shadow caster
        /// </summary>
        public required List<NativeList<TInstance>> Instances;
    }
}
