/*
 * Clusters one frame's active plume emitters into spatial groups per parent body, reusing group
 * objects across frames. Each frame the caller runs ResetForFrame, then TrackEmitter for each
 * active emitter, then BuildGroups. The list BuildGroups returns is the internal one, and the next
 * ResetForFrame or Clear empties it. Points are bucketed by parent, sorted by GroupingIdentity,
 * then swept greedily: each point joins the first group of its parent whose centroid lies within a
 * handoff radius, or else starts a new group. Each emitter's GroupId from the previous frame gives
 * membership some hysteresis.
 */
using System;
using System.Collections.Generic;
using Ellatix.Numerics;

namespace DORDEREN
{
    public class PlumeEmitterGrouping
    {
        public static int ExpectedEmitterGroupCount = 16;
        /// <summary>
        /// An emitter that already carries the group's Id may sit up to half the larger radius from
        /// the centroid. A newcomer must come within 0.4 of that radius, so members do not flicker
        /// in and out at the boundary.
        /// </summary>
        const float GROUP_JOIN_RADIUS_FRACTION = 0.4f;
        const float GROUP_SPLIT_RADIUS_FRACTION = 0.5f;
        const int EXPECTED_ACTIVE_PARENT_COUNT = 4;
        const int EXPECTED_EMITTERS_PER_PARENT = 128;

        public int EmitterGroupCount { get; private set; }
        public int GroupedEmitterCount { get; private set; }
        public int LargestEmitterGroupSize { get; private set; }

        public float GroupJoinRadiusFraction => GROUP_JOIN_RADIUS_FRACTION;
        public float GroupSplitRadiusFraction => GROUP_SPLIT_RADIUS_FRACTION;

        private static int SortEmitterPointsByIdentity(
            PlumeEmitterGroupingPoint a,
            PlumeEmitterGroupingPoint b)
        {
            return a.Emitter.GroupingIdentity.CompareTo(
                b.Emitter.GroupingIdentity);
        }
        
        // This dictionary grows as engines are added over the lifetime of the game
        // The amortized allocations are bounded by the number of unique planets with plume engines
        readonly Dictionary<Celestial, List<PlumeEmitterGroupingPoint>> _emitterPointsByParent = new();
        /// <summary>
        /// Lists each parent that received at least one point this frame, once. Only these buckets
        /// are grouped or cleared.
        /// </summary>
        readonly List<Celestial> _activeParents = new(EXPECTED_ACTIVE_PARENT_COUNT);
        readonly List<PlumeEmitterGroup> _frameEmitterGroups = new(ExpectedEmitterGroupCount);
        /// <summary>
        /// Holds groups returned from earlier frames. GetGroup pops them from the end.
        /// </summary>
        readonly List<PlumeEmitterGroup> _groupPool = new(ExpectedEmitterGroupCount);

        /// <summary>
        /// Empties only the buckets of this frame's active parents. The dictionary keeps the empty
        /// lists, so later frames reuse their capacity.
        /// </summary>
        public void ResetForFrame()
        {
            foreach (var parent in _activeParents)
            {
                if (_emitterPointsByParent.TryGetValue(parent, out var emitterPoints))
                {
                    emitterPoints.Clear();
                }
            }
            _activeParents.Clear();

            ReturnFrameGroupsToPool();
            EmitterGroupCount = 0;
            GroupedEmitterCount = 0;
            LargestEmitterGroupSize = 0;
        }

        public void TrackEmitter(
            PlumeTrailEmitterState emitter,
            Celestial parent,
            double3 positionCcf,
            float initialRadius,
            float expandedRadius)
        {
            if (!_emitterPointsByParent.TryGetValue(parent, out var emitterPoints))
            {
                emitterPoints = new List<PlumeEmitterGroupingPoint>(
                    EXPECTED_EMITTERS_PER_PARENT);
                _emitterPointsByParent.Add(parent, emitterPoints);
            }

            // An empty bucket means this parent has not been seen since the last reset, so it is
            // registered once per frame.
            if (emitterPoints.Count == 0)
            {
                _activeParents.Add(parent);
            }

            emitterPoints.Add(
                new PlumeEmitterGroupingPoint(
                    emitter,
                    parent,
                    positionCcf,
                    initialRadius,
                    expandedRadius));
        }

        public List<PlumeEmitterGroup> BuildGroups()
        {
            foreach (var parent in _activeParents)
            {
                if (_emitterPointsByParent.TryGetValue(
                        parent,
                        out var emitterPoints)
                    && emitterPoints.Count > 0)
                {
                    BuildGroupsForParent(emitterPoints);
                }
            }

            UpdateStats();
            return _frameEmitterGroups;
        }

        private void BuildGroupsForParent(
            List<PlumeEmitterGroupingPoint> emitterPoints)
        {
            // Sorting by identity makes the greedy sweep, and therefore the groups and their Ids,
            // independent of submission order.
            emitterPoints.Sort(SortEmitterPointsByIdentity);

            // Groups of earlier parents sit before this index, so the search never tests them.
            var parentGroupStartIndex = _frameEmitterGroups.Count;
            foreach (var point in emitterPoints)
            {
                var group = FindCompatibleGroup(point, parentGroupStartIndex);
                if (group == null)
                {
                    group = GetGroup(point.Parent);
                    _frameEmitterGroups.Add(group);
                }

                // Adding moves the group's centroid and radius, so later points are tested against
                // the updated values.
                group.Add(point);
            }
        }

        private PlumeEmitterGroup? FindCompatibleGroup(
            PlumeEmitterGroupingPoint point,
            int parentGroupStartIndex)
        {
            for (var i = parentGroupStartIndex; i < _frameEmitterGroups.Count; ++i)
            {
                var group = _frameEmitterGroups[i];
                if (!(point.Parent == group.Parent))
                {
                    continue;
                }

                // Example: with group ExpandedRadius 10 and point ExpandedRadius 4, the radius is
                // 10 × 0.5 = 5 for a point whose GroupId equals group.Id, else 10 × 0.4 = 4. A
                // point 4.5 from the centroid therefore stays in its own group but would not join
                // a foreign one.
                var handoffFraction = point.Emitter.GroupId == group.Id
                    ? GROUP_SPLIT_RADIUS_FRACTION
                    : GROUP_JOIN_RADIUS_FRACTION;
                var handoffRadius = Math.Max(group.ExpandedRadius, point.ExpandedRadius) * handoffFraction;
                
                // Squared distances avoid a square root. The first group in range wins, even if a
                // later one is closer.
                var centroidDistanceSquared =
                    (point.PositionCcf - group.Centroid).LengthSquared();
                var handoffRadiusSquared = handoffRadius * handoffRadius;
                if (centroidDistanceSquared <= handoffRadiusSquared)
                {
                    return group;
                }
            }

            return null;
        }

        /// <summary>
        /// Reuses the last pooled group after resetting it to the new parent, or allocates a new
        /// one when the pool is empty.
        /// </summary>
        private PlumeEmitterGroup GetGroup(Celestial parent)
        {
            var lastIndex = _groupPool.Count - 1;
            if (lastIndex < 0)
            {
                return new PlumeEmitterGroup(parent);
            }

            var group = _groupPool[lastIndex];
            _groupPool.RemoveAt(lastIndex);
            group.Reset(parent);
            return group;
        }

        private void ReturnFrameGroupsToPool()
        {
            foreach (var group in _frameEmitterGroups)
            {
                group.Clear();
                _groupPool.Add(group);
            }

            _frameEmitterGroups.Clear();
        }

        /// <summary>
        /// GroupedEmitterCount counts only emitters in groups of two or more. For example, group
        /// sizes 3, 1 and 2 give EmitterGroupCount 3, GroupedEmitterCount 5 and
        /// LargestEmitterGroupSize 3.
        /// </summary>
        private void UpdateStats()
        {
            EmitterGroupCount = _frameEmitterGroups.Count;
            GroupedEmitterCount = 0;
            LargestEmitterGroupSize = 0;
            foreach (var group in _frameEmitterGroups)
            {
                var pointCount = group.Points.Count;
                LargestEmitterGroupSize = Math.Max(LargestEmitterGroupSize, pointCount);
                if (pointCount > 1)
                {
                    GroupedEmitterCount += pointCount;
                }
            }
        }
        
        /// <summary>
        /// Works like ResetForFrame but also drops every per-parent bucket and the parent keys with
        /// it. Pooled groups are kept.
        /// </summary>
        public void Clear()
        {
            foreach (var parent in _activeParents)
            {
                if (_emitterPointsByParent.TryGetValue(parent, out var emitterPoints))
                {
                    emitterPoints.Clear();
                }
            }
            _activeParents.Clear();
            ReturnFrameGroupsToPool();
            _emitterPointsByParent.Clear();
            EmitterGroupCount = 0;
            GroupedEmitterCount = 0;
            LargestEmitterGroupSize = 0;
        }
    }
}
