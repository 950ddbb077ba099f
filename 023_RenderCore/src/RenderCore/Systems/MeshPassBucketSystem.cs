/*
 * Keeps per-instance data for each render pass and view in buckets keyed by technique and mesh,
 * and packs it into contiguous instance and indexed-indirect draw command buffers. Views come from
 * a fixed-size index pool. Registering a view gives every existing bucket a fresh instance list at
 * that view's index, and unregistering disposes those lists. Once the lists are filled,
 * UpdateListsForIndirectDraws packs one view and pass, and Clear empties the lists for reuse.
 */
using Ellatix;
using Ellatix.Collections;
using Ellatix.VulkanApi;
using CommunityToolkit.HighPerformance;

namespace RenderCore.Systems;

public class MeshPassBucketSystem<TInstance>
    where TInstance : unmanaged {

    /// <summary>
    /// A view's index is also its slot in every bucket's ViewInstances list; the pool is created
    /// with capacity maxViews and resizing disabled.
    /// </summary>
    private readonly ArrayFreeListIndexPool _viewFreeList;
    /// <summary>
    /// Indexed directly by PassId.Value, so pass ids must be 0 to 15, matching
    /// GlobalMeshBucketHandle.MaxPassCount; unused slots stay null and are skipped.
    /// </summary>
    private readonly PassData[] _passes = new PassData[16];

    private readonly Dictionary<(IMeshDrawStorage Mesh, MeshPassRenderer Renderer), GlobalMeshBucketHandle> _handleCache = [];

    /// <summary>
    /// This scratch list is shared across calls, so UpdateListsForIndirectDraws must not run
    /// concurrently on one instance.
    /// </summary>
    private readonly List<IMeshRenderer> _techniqueScratch = [];

    public MeshPassBucketSystem(int maxViews = 16) {
        _viewFreeList = new ArrayFreeListIndexPool(maxViews, allowResize: false);
    }

    public ViewHandle RegisterView() {
        var index = _viewFreeList.Add();
        foreach(var passData in _passes) {
            if(passData is null) {
                continue;
            }

            foreach(var bucket in passData.Buckets) {
                if(bucket is null) {
                    continue;
                }

                // Pads with nulls until the new index is in range. For example, count 1 and index
                // 3 add three nulls, then slot 3 is replaced.
                while(bucket.ViewInstances.Count <= index) {
                    bucket.ViewInstances.Add(null!);
                }

                bucket.ViewInstances[index] = new NativeList<TInstance>((ElementCount)16);
            }
        }
        return new ViewHandle(index);
    }

    public void UnregisterView(ViewHandle view) {
        foreach(var passData in _passes) {
            if(passData is null) {
                continue;
            }

            foreach(var bucket in passData.Buckets) {
                // The bounds check skips buckets whose list never reached this index. The slot is
                // nulled so Clear's null-conditional skips it before the index returns to the
                // pool.
                if(bucket is not null && view.Value < bucket.ViewInstances.Count) {
                    bucket.ViewInstances[view.Value]?.Dispose();
                    bucket.ViewInstances[view.Value] = null!;
                }
            }
        }
        _viewFreeList.Remove(view.Value);
    }

    /// <summary>
    /// True only while some bucket in the pass has a UsageCount above 0.
    /// </summary>
    public bool HasBuckets(PassId passId) {
        var passData = _passes[passId.Value];
        if(passData is null) {
            return false;
        }

        foreach(var bucket in passData.Buckets) {
            if(bucket is not null && bucket.UsageCount > 0) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Walks groups in ascending priority and, within a group, techniques in order of first
    /// appearance, so each technique's commands are contiguous. Each technique that emits draws
    /// adds one entry to outDrawCalls, which is appended to, not cleared. Example: buckets A(T1, 3
    /// instances), B(T2, empty) and C(T1, 2) give FirstInstance 0 and 3, one entry (T1, 2),
    /// instanceCount 5 and drawCommandCount 2.
    /// </summary>
    public void UpdateListsForIndirectDraws(
        ViewHandle view,
        PassId passId,
        in Span<TInstance> instances,
        out int instanceCount,
        in Span<VkDrawIndexedIndirectCommand> drawCommands,
        out int drawCommandCount,
        List<MeshBucketDrawCount> outDrawCalls) {
        instanceCount = 0;
        drawCommandCount = 0;

        var passData = _passes[passId.Value];
        if(passData is null) {
            return;
        }

        int allInstanceCount = 0;
        int allDrawCommandCount = 0;

        foreach(var priorityGroup in passData.PriorityGroups.AsSpan()) {
            var bucketIds = priorityGroup.BucketIds;

            _techniqueScratch.Clear();
            foreach(var bucketId in bucketIds.AsSpan()) {
                var bucketEntry = passData.Buckets[bucketId];
                var technique = bucketEntry.Technique;
                // Keeps each technique once even when several buckets in the group share it.
                if(!_techniqueScratch.Contains(technique)) {
                    _techniqueScratch.Add(technique);
                }
            }

            foreach(var technique in _techniqueScratch.AsSpan()) {
                var drawCommandsEmittedThisTechnique = allDrawCommandCount;

                foreach(var bucketId in bucketIds.AsSpan()) {
                    var bucketEntry = passData.Buckets[bucketId];
                    if(bucketEntry.Technique != technique) {
                        continue;
                    }

                    // Empty lists emit no command, so no zero-instance draw is produced.
                    var instanceSpan = bucketEntry.ViewInstances[view.Value].AsSpan();
                    if(instanceSpan.Length == 0) {
                        continue;
                    }

                    // Both checks run before this bucket writes anything; entries from earlier
                    // buckets stay in the buffers if they throw.
                    if(allInstanceCount + instanceSpan.Length > instances.Length) {
                        throw new InvalidOperationException("Not enough space in instances buffer to hold all instances");
                    }
                    if(allDrawCommandCount >= drawCommands.Length) {
                        throw new InvalidOperationException("Not enough space in draw command buffer to hold all draws");
                    }

                    // FirstInstance is the running offset, so each draw reads its own slice of the
                    // packed instance buffer.
                    var firstInstance = allInstanceCount;
                    instanceSpan.CopyTo(instances.Slice(allInstanceCount, instanceSpan.Length));
                    allInstanceCount += instanceSpan.Length;

                    drawCommands[allDrawCommandCount++] = new VkDrawIndexedIndirectCommand {
                        IndexCount = bucketEntry.Mesh.IndexCount,
                        InstanceCount = instanceSpan.Length,
                        FirstIndex = bucketEntry.Mesh.IndexOffset,
                        VertexOffset = bucketEntry.Mesh.VertexOffset,
                        FirstInstance = firstInstance,
                    };
                }

                var drawCommandCountThisTechnique = allDrawCommandCount - drawCommandsEmittedThisTechnique;
                if(drawCommandCountThisTechnique > 0) {
                    outDrawCalls.Add(new MeshBucketDrawCount(technique, drawCommandCountThisTechnique));
                }
            }
        }

        instanceCount = allInstanceCount;
        drawCommandCount = allDrawCommandCount;
    }

    /// <summary>
    /// Clears instance data for a specific view and pass.
    /// </summary>
    public void Clear(ViewHandle view, PassId passId) {
        var passData = _passes[passId.Value];
        if(passData is null) {
            return;
        }

        foreach(var bucket in passData.Buckets) {
            // The list is emptied but kept. Null buckets and null view slots are skipped, but a
            // view index beyond a bucket's list still throws.
            bucket?.ViewInstances[view.Value]?.Clear();
        }
    }

    /// <summary>
    /// Clears instance data for a specific view across all passes.
    /// </summary>
    public void Clear(ViewHandle view) {
        foreach(var passData in _passes) {
            if(passData is null) {
                continue;
            }
            foreach(var bucket in passData.Buckets) {
                bucket?.ViewInstances[view.Value]?.Clear();
            }
        }
    }

    /// <summary>
    /// One (technique, mesh) pair within a pass. RegisteredPriority names the priority group
    /// holding this bucket's id.
    /// </summary>
    private class BucketEntry {
        public required IMeshRenderer Technique;
        public required IMeshDrawStorage Mesh;
        public required int RegisteredPriority;
        public int UsageCount;
        public readonly List<NativeList<TInstance>> ViewInstances = [];
    }

    private class PriorityGroup {
        public required int Priority;
        public required List<int> BucketIds;
    }

    private class PassData {
        /// <summary>
        /// Maps a (technique, mesh) pair to its index in Buckets; the free list starts with 64
        /// indices and may grow.
        /// </summary>
        public readonly Dictionary<(IMeshRenderer Technique, IMeshDrawStorage Mesh), int> BucketIds = [];
        public readonly List<BucketEntry> Buckets = [];
        public readonly ArrayFreeListIndexPool BucketFreeList = new(64, allowResize: true);

        public readonly List<PriorityGroup> PriorityGroups = [];

        /// <summary>
        /// Scans to the first group not below priority. With groups [0, 5], priority 3 inserts at
        /// index 1 to give [0, 3, 5], while priority 5 returns the existing list.
        /// </summary>
        public List<int> GetOrAddGroup(int priority) {
            int insertIndex = 0;
            while(insertIndex < PriorityGroups.Count && PriorityGroups[insertIndex].Priority < priority) {
                insertIndex++;
            }

            if(insertIndex < PriorityGroups.Count && PriorityGroups[insertIndex].Priority == priority) {
                return PriorityGroups[insertIndex].BucketIds;
            }

            var newGroup = new PriorityGroup { Priority = priority, BucketIds = [] };
            PriorityGroups.Insert(insertIndex, newGroup);
            return newGroup.BucketIds;
        }

        /// <summary>
        /// Drops the group once it is empty, so the draw loop never visits empty groups; an unknown
        /// priority does nothing.
        /// </summary>
        public void RemoveFromGroup(int priority, int bucketId) {
            for(int i = 0; i < PriorityGroups.Count; i++) {
                if(PriorityGroups[i].Priority == priority) {
                    PriorityGroups[i].BucketIds.Remove(bucketId);
                    if(PriorityGroups[i].BucketIds.Count == 0) {
                        PriorityGroups.RemoveAt(i);
                    }
                    return;
                }
            }
        }
    }
}
