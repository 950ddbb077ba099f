using System.Collections.Generic;
using DORDEREN.Concurrency;

namespace DORDEREN;

public sealed partial class VehicleUpdateTask
{
    // Per-bubble merge states and rails orbits of the current merge pass, indexed like _bubbles.
    private BubbleMergePredicate.BubbleState[] _mergeStateScratch = [];
    private Orbit[] _mergeOrbitScratch = [];
    // The bubble each bubble was merged into this pass (itself when it was not), indexed like _bubbles.
    private int[] _mergeTargetScratch = [];

    /// <summary>
    /// Joins bubbles around the same body that may come into contact within the step. Bubbles are
    /// grouped by parent; every pair in a group whose cached clearance has lapsed is tested in
    /// parallel, a pair that will not meet keeps its clearance window, and pairs that may meet are
    /// merged in order, each into the bubble its partner already joined. Only bubbles in the same
    /// frame are merged. Emptied bubbles are returned.
    /// </summary>
    private void MergeBubbles()
    {
        PruneStaleClearances();
        if (_bubbles.Count < 2)
            return;

        _bubbles.Sort(AscendingParentHashComparer.Instance);
        var count = _bubbles.Count;
        if (_mergeStateScratch.Length < count)
        {
            _mergeStateScratch = new BubbleMergePredicate.BubbleState[count];
            _mergeOrbitScratch = new Orbit[count];
            _mergeTargetScratch = new int[count];
        }

        for (var i = 0; i < count; i++)
        {
            _mergeStateScratch[i] = _bubbles[i].ComputeMergeState();
            _mergeOrbitScratch[i] = _bubbles[i].FindRailsCoastingOrbit();
            _mergeTargetScratch[i] = i;
        }

        var pairBound = 0;
        for (var spanStart = 0; spanStart < count;)
        {
            var spanEnd = FindParentSpanEnd(spanStart);
            var spanCount = spanEnd - spanStart;
            pairBound += spanCount * (spanCount - 1) / 2;
            spanStart = spanEnd;
        }

        if (pairBound <= 0)
            return;

        _mergeScan.Begin(pairBound);
        using (var batch = JobSystems.VehicleWorkerPool.ParallelBatch())
        {
            for (var spanStart = 0; spanStart < count;)
            {
                var spanEnd = FindParentSpanEnd(spanStart);
                for (var a = spanStart; a < spanEnd; a++)
                {
                    for (var b = a + 1; b < spanEnd; b++)
                    {
                        var bubbleA = _bubbles[a];
                        var bubbleB = _bubbles[b];
                        if (bubbleA.NumVehicles <= 0 || bubbleB.NumVehicles <= 0 || bubbleA.Origin.BubFrame != bubbleB.Origin.BubFrame)
                            continue;
                        if (HasValidClearance(bubbleA, bubbleB, _mergeOrbitScratch[a], _mergeOrbitScratch[b]))
                            continue;

                        _mergeScan.Add(in batch, new MergePairSlot
                        {
                            BubbleA = a,
                            BubbleB = b,
                            StateA = _mergeStateScratch[a],
                            StateB = _mergeStateScratch[b],
                        });
                    }
                }

                spanStart = spanEnd;
            }

            _mergeScan.FinishAdding(in batch);
        }

        if (_mergeScan.CheckFailed("Bubble merge scan"))
            return;

        var anyMerged = false;
        foreach (ref var job in _mergeScan.Jobs)
        {
            for (var i = 0; i < job.Count; i++)
            {
                ref var slot = ref job.Slots[i];
                if (!slot.Merge)
                {
                    if (slot.CacheClearance)
                        StorePairClearance(_bubbles[slot.BubbleA], _bubbles[slot.BubbleB], slot.ClearUntil);
                    continue;
                }

                var target = FindMergeTarget(slot.BubbleA);
                var source = FindMergeTarget(slot.BubbleB);
                if (target == source)
                    continue;

                _bubbles[target].MergeFrom(_bubbles[source]);
                _mergeTargetScratch[source] = target;
                anyMerged = true;
            }
        }

        if (anyMerged)
            TrimBubbles();
    }

    // Follows the merges of this pass to the bubble that now holds the given one's vehicles.
    private int FindMergeTarget(int bubbleIdx)
    {
        while (_mergeTargetScratch[bubbleIdx] != bubbleIdx)
            bubbleIdx = _mergeTargetScratch[bubbleIdx];
        return bubbleIdx;
    }

    /// <summary>
    /// Separates clusters that drifted away from their bubble's leader: every cluster whose
    /// members all left the hysteresis radius is tested in parallel against the rest of its
    /// bubble over the next step, and each one that will not rejoin it moves into a bubble of its
    /// own, seeded from its old bubble, with a clearance window so the two are not merged again at
    /// once.
    /// </summary>
    private void SplitBubbles()
    {
        var bubbleCount = _bubbles.Count;
        var slotBound = 0;
        foreach (var bubble in _bubbles)
            slotBound += System.Math.Max(0, bubble.NumVehicles - 1);
        if (slotBound <= 0)
            return;

        if (_splitLeaderScratch.Length < slotBound)
            _splitLeaderScratch = new int[slotBound];

        _splitScan.Begin(slotBound);
        using (var batch = JobSystems.VehicleWorkerPool.ParallelBatch())
        {
            for (var bubbleIdx = 0; bubbleIdx < bubbleCount; bubbleIdx++)
            {
                var bubble = _bubbles[bubbleIdx];
                if (bubble.NumVehicles <= 1)
                    continue;

                var leaders = bubble.CollectSplitClusters(_splitLeaderScratch, SPLIT_HYSTERESIS_FACTOR);
                for (var i = 0; i < leaders; i++)
                    _splitScan.Add(in batch, new SplitScanSlot { BubbleIdx = bubbleIdx, ClusterLeaderIdx = _splitLeaderScratch[i] });
            }

            _splitScan.FinishAdding(in batch);
        }

        if (_splitScan.CheckFailed("Bubble split scan"))
            return;

        // The members are gathered for every split before any vehicle moves, since moving them
        // renumbers the bubbles' slots the cluster leaders refer to.
        _splitMemberScratch.Clear();
        _splitRangeScratch.Clear();
        var splitBubbles = new List<int>();
        foreach (ref var job in _splitScan.Jobs)
        {
            for (var i = 0; i < job.Count; i++)
            {
                ref var slot = ref job.Slots[i];
                if (!slot.Split)
                    continue;

                var begin = _splitMemberScratch.Count;
                _bubbles[slot.BubbleIdx].CollectClusterMembers(slot.ClusterLeaderIdx, _splitMemberScratch);
                _splitRangeScratch.Add((slot.ClusterLeaderIdx, begin, _splitMemberScratch.Count, slot.ClearUntil));
                splitBubbles.Add(slot.BubbleIdx);
            }
        }

        for (var i = 0; i < _splitRangeScratch.Count; i++)
        {
            var (_, begin, end, clearUntil) = _splitRangeScratch[i];
            if (end <= begin)
                continue;

            var source = _bubbles[splitBubbles[i]];
            var split = RentBubble(source.Parent, source.Origin.Time);
            split.InitializeSplitFrom(source);
            for (var member = begin; member < end; member++)
            {
                var vehicleState = _splitMemberScratch[member];
                source.RemoveVehicle(vehicleState);
                split.AddVehicle(vehicleState);
            }

            _bubbles.Add(split);
            StorePairClearance(source, split, clearUntil);
        }

        _splitMemberScratch.Clear();
        _splitRangeScratch.Clear();
    }
}
