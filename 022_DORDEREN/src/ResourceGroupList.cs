using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;

namespace DORDEREN;

public partial class ResourceGroupList
{
    /// <summary>
    /// List order is the display order that MoveStage renumbers from, and it is sorted by Number
    /// after every rebuild in ApplyPartLists and ResetCaches.
    /// </summary>
    private List<ResourceGroup> _stages = [];
    private PartTree _partTree;
    private Part? _draggedPart;
    private ResourceGroup? _draggedStage;

    //just a HashSet to check if it exists
    private readonly HashSet<int> _processTreeNumbers = [];

    /// <summary>
    /// Set to true to lock all updates to ensure no duplicate updates happen at the same time
    /// </summary>
    private bool _updatingStage = false;

    /// <summary>
    /// Held true for the whole rebuild in ResetCaches, so a nested ResetCaches call returns at once
    /// instead of rebuilding a second time.
    /// </summary>
    private bool _stagesDirty = false;

    /// <summary>
    /// Depth counter for bulk stage updates. While > 0, <see cref="ResetCaches"/>
    /// will set <see cref="_bulkResetPending"/> instead of rebuilding, so caches
    /// are only rebuilt once when the outermost <see cref="EndBulkStageUpdate"/> is called.
    /// </summary>
    private int _bulkChangeDepth = 0;
    /// <summary>
    /// Records that ResetCaches was called while a bulk update was open. Only EndBulkStageUpdate
    /// clears it.
    /// </summary>
    private bool _bulkResetPending = false;
    /// <summary>
    /// Stays set across a deferred ResetCaches, so tanks are reconfigured only on the next full
    /// rebuild.
    /// </summary>
    private bool _reconfigureTanksPending = false;

    /// <summary>
    /// These operations are queued on InputEvents.StageChangeBuffer instead of being applied now.
    /// Each entry carries this list and its part tree.
    /// </summary>
    public void EnqueueRecalculate()
        => InputEvents.StageChangeBuffer.Add(new() { Operation = InputEvents.StageOp.Recalculate, PartTree = _partTree, ResourceGroupList=this });
    
    private void EnqueueAddGroup(int number)
        => InputEvents.StageChangeBuffer.Add(new() { Operation = InputEvents.StageOp.Add, PartTree = _partTree, ResourceGroupList = this, Number = number });
    
    private void EnqueueRemoveGroup(ResourceGroup stage)
        => InputEvents.StageChangeBuffer.Add(new() { Operation = InputEvents.StageOp.Remove, PartTree = _partTree, ResourceGroupList = this, Stage = stage });
    
    private void EnqueueReorderGroup(ResourceGroup dragged, ResourceGroup insertBefore)
        => InputEvents.StageChangeBuffer.Add(new() { Operation = InputEvents.StageOp.Reorder, PartTree = _partTree, ResourceGroupList = this, Stage = dragged, InsertBefore = insertBefore });
    
    private void EnqueueAssignPartToGroup(Part? part, int number)
        => InputEvents.StageChangeBuffer.Add(new() { Operation = InputEvents.StageOp.AssignPart, PartTree = _partTree, ResourceGroupList = this, Part = part, Number = number });

    /// <summary>
    /// This span views the list's current storage. Do not hold it across Add, Remove or MoveStage.
    /// </summary>
    public ReadOnlySpan<ResourceGroup> Stages => _stages.AsSpan();
    public int Count => _stages.Count;


    public ResourceGroupList(PartTree partTree)
    {
        _partTree = partTree;

        // Creates one group for each distinct stage number already set on the parts.
        ProcessTree();
    }

    /// <summary>
    /// Recalculates stage numbers using the boundary/connectivity algorithm.
    /// </summary>
    public void CalculateStages(bool reconfigureTankContents = false)
    {
        ComputeStageNumbers();
        _partTree.RecreateResourceManagers();

        // Reconfigure tank liquid contents to match new destination networks.
        // Use reconfigureTankContents=false for decoupling events where transfer
        // continuity between jettisoned and retained tanks must be preserved.
        // Use true for staging (activation) where stale parent-group liquids
        // would otherwise remain after a destination group is removed.
        if (reconfigureTankContents && _partTree.ReconfigureTanks())
        {
            // Recreated a second time only when ReconfigureTanks reports that it changed tank
            // contents.
            _partTree.RecreateResourceManagers();
        }

        // Mark allocations dirty so PRC ticks re-learn the flow topology after
        // resource networks change. Without this, parent/child tank-to-tank and
        // tank-to-engine flows remain frozen using stale RMT allocations.
        _partTree.PerformanceSequences.SetDirty();
    }

    /// <summary>
    /// Connectivity-based stage computation algorithm:
    /// 1. Find boundary parts (docking ports & decouplers)
    /// 2. BFS outward from boundary parts to partition the rest of the tree
    /// 3. Each boundary part starts at stage 0
    /// 4. Non-boundary structures one hop away form stage 1, etc.
    /// 5. Overlapping stages are merged before applying
    /// </summary>
    private void ComputeStageNumbers()
    {
        var decouplers = _partTree.Decouplers;
        var dockingPorts = _partTree.DockingPorts;

        // With no boundary modules every part goes to stage 0, and ResetCaches then creates the
        // single group.
        if (decouplers.Modules.IsEmpty && dockingPorts.Modules.IsEmpty)
        {
            // No decouplers or docking ports — everything stays in one stage
            foreach (var part in _partTree.Parts)
            {
                part.SetStage(0);
            }

            ResetCaches();

            return;
        }

        // Build a HashSet of all boundary parts (both ends of every decoupler/docking port connection)
        var boundaryParts = BuildBoundaryPartsSet(out var startingParts);
        if (startingParts.Count == 0)
        {
            foreach (var part in _partTree.Parts)
            {
                part.SetStage(0);
            }

            ResetCaches();

            return;
        }

        // For each starting (boundary) part, build its list of connected non-boundary parts.
        // Stage 0 gets the retained starting parts, then we BFS outward to find direct connections.
        var retainedLists = new List<List<Part>>(startingParts.Count);
        var jettisonedLists = new List<List<Part>>();
        foreach (var startPart in startingParts)
        {
            var childLists = BuildListsForBoundaryPart(startPart, boundaryParts);
            retainedLists.Add(childLists[0]);
            for (var k = 1; k < childLists.Count; k++)
                jettisonedLists.Add(childLists[k]);
        }

        // Now we have a list of stages, each with their own child parts. Next, we need to find overlapping stages and merge them together.
        var i = 0;
        // After a merge, i stays the same so the enlarged list i is checked again. Example:
        // [a,b],[c],[b,c]. At i=0 the list [b,c] merges to give [a,b,c]. The recheck then finds an
        // overlap with [c], which an earlier pass had skipped.
        while (i < retainedLists.Count)
        {
            var found = false;
            for (var j = i + 1; j < retainedLists.Count; j++)
            {
                //overlapping stages, merge them together
                if (retainedLists[i].Any(retainedLists[j].Contains))
                {
                    //add everything from stage j to stage i, excluding what already exists in stage i
                    foreach (var part in retainedLists[j])
                        if (!retainedLists[i].Contains(part))
                            retainedLists[i].Add(part);
                    //remove stage j
                    retainedLists.RemoveAt(j);
                    found = true;
                    break;
                }
            }
            if (!found)
                i++;    //only increment i if we didn't find an overlapping stage
        }
        
        // Retained groups come first and take the lowest stage numbers. Jettisoned groups follow
        // in the order they were found.
        var allLists = new List<List<Part>>(retainedLists.Count + jettisonedLists.Count);
        allLists.AddRange(retainedLists);
        allLists.AddRange(jettisonedLists);

        ApplyPartLists(allLists);
    }

    /// <summary>
    /// Iterates all decoupler and docking port connections, adding both ends to a HashSet.
    /// These are the parts that act as stage boundaries.
    /// </summary>
    private HashSet<Part> BuildBoundaryPartsSet(out List<Part> startingParts)
    {
        var set = new HashSet<Part>();

        startingParts = [];

        foreach (var decoupler in _partTree.Decouplers.Modules)
        {
            if (set.Add(decoupler.Parent.FullPart))
                startingParts.Add(decoupler.Parent.FullPart);
        }

        foreach (var dockingPort in _partTree.DockingPorts.Modules)
        {
            if (set.Add(dockingPort.Parent.FullPart))
                startingParts.Add(dockingPort.Parent.FullPart);
        }

        return set;
    }

    /// <summary>
    /// Builds the list of parts that should be included in the stage, let us you jettison these parts and the parent part retains the rest.
    /// 
    /// We do this by performing a BFS outward from the boundary part, adding any parts that are connected to the boundary part or any of its children.
    /// </summary>
    private List<List<Part>> BuildListsForBoundaryPart(Part startPart, HashSet<Part> boundaryParts)
    {
        // Start BFS by finding all direct connections from the boundary part (the parts that are connected to the decouplers)
        var hashedStartings = new HashSet<Part>();

        // Far-side parts of this part's own connectors. Connectors with no connection are skipped.
        foreach (var decoupler in _partTree.Decouplers.Modules)
        {
            if (decoupler.Parent.FullPart == startPart)
            {
                if (decoupler.Connector.Connection?.OtherPart(startPart) is { } otherPart)
                {
                    hashedStartings.Add(otherPart);
                }
            }
        }

        foreach (var dockingPort in _partTree.DockingPorts.Modules)
        {
            if (dockingPort.Parent.FullPart == startPart)
            {
                if (dockingPort.Connector.Connection?.OtherPart(startPart) is { } otherPart)
                {
                    hashedStartings.Add(otherPart);
                }
            }
        }

        // Gather parts connected to any decoupler or docking port (parts that will be jettisoned, used to partition the BFS tree)
        var connectorParts = new HashSet<Part>();
        // Far-side parts of every connector in the tree, not only this part's. The BFS never walks
        // into them, so one connector branch cannot absorb another.
        foreach (var decoupler in _partTree.Decouplers.Modules)
        {
            if (decoupler.Connector.Connection?.OtherPart(decoupler.Parent.FullPart) is { } otherPart)
                connectorParts.Add(otherPart);
        }

        foreach (var dockingPort in _partTree.DockingPorts.Modules)
        {
            if (dockingPort.Connector.Connection?.OtherPart(dockingPort.Parent.FullPart) is { } otherPart)
                connectorParts.Add(otherPart);
        }

        // startPart is seeded as visited so no BFS re-adds it. It is put at the head of the first
        // list explicitly.
        var visited = new HashSet<Part> { startPart };
        var retainedLists = new List<List<Part>>();
        var jettisonedLists = new List<List<Part>>();

        //gather parts connected to the fuel tank group
        GatherConnectedGroup(startPart, connectorParts, hashedStartings, boundaryParts, ref visited, ref retainedLists, ref jettisonedLists);

        //gather parts connected to the parent of the fuel tank group
        var treeParent = startPart.TreeParent;
        if (treeParent is { })
        {
            // Marked visited even when it is a boundary part, so no later BFS in this call walks
            // through it.
            visited.Add(treeParent);

            if (!boundaryParts.Contains(treeParent))
                GatherConnectedGroup(treeParent, connectorParts, hashedStartings, boundaryParts, ref visited, ref retainedLists, ref jettisonedLists);
        }

        //and children parts connected to the fuel tank
        foreach (var child in startPart.TreeChildren)
        {
            // visited.Add runs before the boundary check, so a boundary child is also blocked for
            // the later gathers.
            if (visited.Add(child))
            {
                if (!boundaryParts.Contains(child))
                    GatherConnectedGroup(child, connectorParts, hashedStartings, boundaryParts, ref visited, ref retainedLists, ref jettisonedLists);
            }
        }

        //and finally gather any disconnected parts at this stage (but ignore any boundary parts)
        foreach (var hashed in hashedStartings)
        {
            if (visited.Add(hashed))
            {
                if (!boundaryParts.Contains(hashed))
                    GatherConnectedGroup(hashed, connectorParts, hashedStartings, boundaryParts, ref visited, ref retainedLists, ref jettisonedLists);
            }
        }

        //merge retained lists into a set
        var allLists = new List<List<Part>>(1 + jettisonedLists.Count);

        //add retained lists to the first list
        var first = new List<Part> { startPart };
        foreach (var list in retainedLists)
        {
            first.AddRange(list);
        }

        allLists.Add(first);

        //add jettisoned lists to as partitioned lists
        allLists.AddRange(jettisonedLists);

        return allLists;
    }

    /// <summary>
    /// Performs a BFS outward from the initial neighbor part, adding any parts that are connected to the initial neighbor part or any of its children.
    /// 
    /// Two groups (of lists) are returned
    /// 
    /// - retainedLists: lists of parts that should be retained at this stage
    /// - jettisonedLists: lists of parts that should be jettisoned at the next stage
    /// </summary>
    private void GatherConnectedGroup(
        Part initialNeighbor,
        HashSet<Part> allConnectorParts,
        HashSet<Part> connectorParts,
        HashSet<Part> boundaryParts,
        ref HashSet<Part> visited,
        ref List<List<Part>> retainedLists,
        ref List<List<Part>> jettisonedLists)
    {
        // initialNeighbor is added without the filters applied below. Callers must have checked it
        // already.
        var list = new List<Part> { initialNeighbor };
        var queue = new Queue<Part>();

        queue.Enqueue(initialNeighbor);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();

            var parent = current.TreeParent;

            // KEY: Don't pull in any parts that are themselves docking-port or
            // decoupler connector parts. Those are boundary crossing points whose
            // children are separate stage exclusive branches. If two connector
            // branches share a common parent (e.g., parent→[dockA, dockB]),
            // we must not merge their subordeinates into the same stage.
            if (parent is { } && !allConnectorParts.Contains(parent)
                && visited.Add(parent) && !boundaryParts.Contains(parent))
            {
                list.Add(parent);
                queue.Enqueue(parent);
            }

            foreach (var child in current.TreeChildren)
            {
                if (!allConnectorParts.Contains(child) && visited.Add(child) && !boundaryParts.Contains(child))
                {
                    list.Add(child);
                    queue.Enqueue(child);
                }
            }
        }

        // If this boundary part is a decoupler connector part, the entire subtree
        // goes to jettisoned (it will be discarded when the player decouples).
        // Otherwise it's retained and will stay with the stage.
        if (connectorParts.Contains(initialNeighbor))
            jettisonedLists.Add(list);
        else
            retainedLists.Add(list);
    }

    /// <summary>
    /// Apples a list of lists of parts to the stage, with the first list being the starting stage and the rest being partitioned lists.
    /// </summary>
    private void ApplyPartLists(List<List<Part>> allLists, int startingStageNumber = 0)
    {
        //build out a list of unique lists (no duplicates), this handles some scenarios where engines can be duplicated due to multiple jetted boundaries
        var uniqueLists = new List<List<Part>>(allLists.Count);

        // Keeps the first of any lists that hold the same set of parts, so list order and stage
        // numbering are preserved.
        foreach (var list in allLists)
        {
            var hashed = new HashSet<Part>(list);
            var isDuplicate = false;

            foreach (var existing in uniqueLists)
            {
                if (hashed.SetEquals(existing))
                {
                    isDuplicate = true;
                    break;
                }
            }

            if (!isDuplicate)
                uniqueLists.Add(list);
        }

        //remove any lists that are subsets of other lists (smaller lists fully contained in a larger list)
        var uniqueLists2 = new List<List<Part>>(uniqueLists.Count);

        // Drops a list only when it is strictly smaller and fully contained, e.g. [a,b] inside
        // [a,b,c]. Equal sets were already removed above.
        foreach (var list in uniqueLists)
        {
            var hashed = new HashSet<Part>(list);
            var isSubset = false;

            foreach (var existing in uniqueLists)
            {
                if (list == existing)
                    continue;

                if (list.Count < existing.Count && hashed.IsSubsetOf(existing))
                {
                    isSubset = true;
                    break;
                }
            }

            if (!isSubset)
                uniqueLists2.Add(list);
        }

        var stageNum = startingStageNumber;

        // Any ResetCaches reached during SetStage returns without rebuilding. A part that appears
        // in two overlapping lists ends up with the later list's number.
        _updatingStage = true;

        //apply parts to their stages
        foreach (var list in uniqueLists2)
        {
            //assign all parts in that list to the current stage
            foreach (var part in list)
                part.SetStage(stageNum);

            // Stage numbers are consecutive from startingStageNumber, in list order.
            stageNum++;
        }

        _updatingStage = false;

        // Only a full recalculation discards the existing groups. Otherwise ProcessTree just adds
        // groups for numbers that have none.
        if (startingStageNumber == 0)
            _stages.Clear();

        ProcessTree();

        // Existing groups still cache their old parts. New ones cached in their constructor before
        // this reset.
        foreach (var stage in _stages)
            stage.ResetCache();
        
        _stages.Sort((a, b) => a.Number.CompareTo(b.Number));
    }

    /// <summary>
    /// Creates a resource group for every stage number used by a part that has no group yet
    /// </summary>
    private void ProcessTree()
    {
        // The field is reused between calls. A failed Add means the number already has a group or
        // got one earlier in this pass.
        _processTreeNumbers.Clear();
        foreach (var existing in _stages)
            _processTreeNumbers.Add(existing.Number);

        foreach (var part in _partTree.Parts)
        {
            if (!_processTreeNumbers.Add(part.Stage))
                continue;

            var newStage = new ResourceGroup(_partTree, part.Stage);
            // The number is new here, so Add appends without shifting other groups.
            Add(newStage);
        }
    }

    public void ResetCachesAndReconfigureTanks()
    {
        _reconfigureTanksPending = true;
        ResetCaches();
    }

    public void ResetCaches()
    {
        // Checked first, so a request made during a bulk update is deferred even while another
        // update is running.
        if (_bulkChangeDepth > 0)
        {
            _bulkResetPending = true;
            return;
        }

        // Unlike the bulk case, a call arriving while _updatingStage is set is dropped rather than
        // deferred.
        if (_stagesDirty || _updatingStage)
            return;

        _stagesDirty = true;
        ProcessTree();

        foreach (var stage in _stages)
            stage.ResetCache();

        _stages.Sort((a, b) => a.Number.CompareTo(b.Number));
        _stagesDirty = false;

        // Resource graphs are rebuilt after the groups, tanks after the graphs, and the flow
        // sequences are marked dirty last.
        _partTree.RebuildResourceGraphs();

        if (_reconfigureTanksPending)
        {
            _reconfigureTanksPending = false;

            if (_partTree.ReconfigureTanks())
                _partTree.RecreateResourceManagers();
        }

        _partTree.PerformanceSequences.SetDirty();
    }

    /// <summary>
    /// Begin a bulk stage update — suppresses intermediate ResetCaches calls until EndBulkStageUpdate.
    /// </summary>
    public void BeginBulkStageUpdate() => _bulkChangeDepth++;

    /// <summary>
    /// End a bulk stage update — triggers a single ResetCaches when the outermost bulk op completes.
    /// </summary>
    public void EndBulkStageUpdate()
    {
        // Only the outermost End, the one that brings depth back to 0, runs a deferred reset.
        // Begin and End calls must pair.
        _bulkChangeDepth--;

        if (_bulkChangeDepth == 0 && _bulkResetPending)
        {
            _bulkResetPending = false;
            ResetCaches();
        }
    }

    public int GetLowestStageNumber()
    {
        // Returns int.MaxValue when there are no groups.
        var num = int.MaxValue;
        foreach (var stage in _stages)
        {
            num = Math.Min(num, stage.Number);
        }

        return num;
    }

    public int GetHighestStageNumber()
    {
        // Returns 0 when there are no groups, and never less than 0.
        var num = 0;
        foreach (var stage in _stages)
        {
            num = Math.Max(num, stage.Number);
        }

        return num;
    }

    /// <summary>
    /// If the number is taken, every group at or above it moves up one along with its parts,
    /// freeing the number. Example: groups 0,1,2 plus a new 1 gives 0, new 1, 2, 3. The list is not
    /// re-sorted here.
    /// </summary>
    public bool Add(ResourceGroup item)
    {
        _updatingStage = true;

        if (!Contains(item.Number))
        {
            _stages.Add(item);
        }
        else
        {
            //insert this stage in the correct place
            for (var i = 0; i < Count; i++)
            {
                var stage = _stages[i];
                if (stage.Number < item.Number) continue;

                stage.Number++;

                foreach (var part in stage.Parts)
                {
                    part.SetStage(stage.Number);
                }
            }

            _stages.Add(item);
        }

        _updatingStage = false;

        return true;
    }

    public void Clear()
    {
        _stages.Clear();
        ResetCaches();
    }

    public bool Contains(int stageNumber)
    {
        foreach (var stage in _stages)
        {
            if (stage.Number == stageNumber)
                return true;
        }

        return false;
    }

    public bool Remove(ResourceGroup item)
    {
        // The last remaining group is never removed.
        if (Count == 1) return false;
        if (!_stages.Contains(item)) return false;

        _updatingStage = true;

        var num = item.Number;
        // Every group at or above the removed number moves down one, the removed group included.
        // Example: removing 1 from 0,1,2 moves its parts to 0 and group 2 becomes 1.
        for (var i = 0; i < Count; i++)
        {
            var stage = _stages[i];
            if (stage.Number < num) continue;

            stage.Number--;

            foreach (var part in stage.Parts)
            {
                part.SetStage(stage.Number);
            }
        }

        _stages.Remove(item);

        _updatingStage = false;

        return true;
    }

    /// <summary>
    /// Move a stage to a new position in the timeline. Recalculates stage numbers
    /// so that all moved parts get their new correct stage assignment.
    /// </summary>
    public void MoveStage(ResourceGroup dragged, ResourceGroup insertBefore)
    {
        var fromIdx = _stages.IndexOf(dragged);
        // A null insertBefore means move to the end. An unknown insertBefore gives -1 and nothing
        // happens.
        var toIdx = insertBefore is not null ? _stages.IndexOf(insertBefore) : _stages.Count;

        if (fromIdx < 0 || toIdx < 0) return;
        if (insertBefore is null && fromIdx == _stages.Count - 1) return;
        if (fromIdx == toIdx) return;

        _updatingStage = true;

        // We need to preserve the lowest stage number (typically 0 for the top)
        // and avoid collisions during the shuffle
        var lowestStage = GetLowestStageNumber();

        // Step 1: Remove the dragged stage from its old position in the list.
        // This shifts the parts? No — removing from the list doesn't change part stage numbers.
        // The parts still hold their old stage assignment.
        _stages.RemoveAt(fromIdx);

        // Step 2: Adjust target index (we removed an item before it)
        var adjustedTo = fromIdx < toIdx ? toIdx - 1 : toIdx;

        // Step 3: Insert the dragged stage at the new position in the list
        _stages.Insert(adjustedTo, dragged);

        // Step 4: Renumber stages to match their new display order.
        // Use a temporary offset to avoid collisions between old and new numbers.
        var tempOffset = 10000; // far from any real stage number
        // Two passes are needed because renumbering in place would merge groups. Example: moving
        // group 2 to the front would put its parts on 0 while the old group 0 still owns 0. Real
        // stage numbers must stay below 10000. Parts whose number has no group are left as they
        // are.
        for (var i = 0; i < _stages.Count; i++)
        {
            var stage = _stages[i];
            var oldNumber = stage.Number;

            foreach (var part in _partTree.Parts)
            {
                if (part.Stage == oldNumber)
                    part.SetStage(tempOffset + i);
            }
        }

        // Step 5: Stamp final sequential numbers starting from lowestStage
        for (var i = 0; i < _stages.Count; i++)
        {
            var num = lowestStage + i;
            foreach (var part in _partTree.Parts)
            {
                if (part.Stage == tempOffset + i)
                    part.SetStage(num);
            }
            _stages[i].Number = num;
        }

        _updatingStage = false;

        // Recompute derived data
        _partTree.RecomputeAllDerivedData();
    }
}
