/*
 * Keeps one trail cursor per multi-emitter group across frames, keyed by group Id.
 * UpdateGroupPlumeCursors runs once per frame after grouping. It first marks which Ids are live,
 * then updates each live group's cursor with the centroid, handoff radius and combined radius.
 * Finally it deactivates and drops cursors whose Ids did not appear this frame. Group Ids can
 * change when membership changes, so a new Id may take over the cursor of a member's previous
 * group. Nested cursors report the segments they create back to the manager.
 */
using System;
using System.Collections.Generic;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN
{
    // Manages plume segments that are owned by a spatial emitter group rather
    // than a single engine.
    //
    // In grouped plumes, "cursors" are a tool for the trail-knitting
    // mechanism. a method to take new inputs and knit them to the existing
    // trail to create a realistic-looking flame. Each multi-emitter group
    // gets a cursor that follows the group centroid.
    internal class PlumeGroupCursorManager
    {
        /// <summary>
        /// Group cursors start a new segment when either radius moves by a quarter of its anchor
        /// value. For example, anchor 8 and new radius 10 differ by 2, which reaches 8 × 0.25 = 2
        /// and commits.
        /// </summary>
        const float GROUP_RADIUS_COMMIT_FRACTION = 0.25f;
        
        readonly PlumeSegmentStore _segmentStore;

        readonly Dictionary<int, GroupCursorState> _groupCursorsById = new();
        readonly HashSet<int> _activeGroupCursorIds = new();
        readonly List<int> _inactiveGroupCursorIds = new();

        public int ActiveGroupCursorCount { get; private set; }
        public int GroupSegmentsCreatedThisFrame { get; private set; }

        public PlumeGroupCursorManager(PlumeSegmentStore segmentStore)
        {
            _segmentStore = segmentStore;
        }

        public void Clear()
        {
            _groupCursorsById.Clear();
            _activeGroupCursorIds.Clear();
            _inactiveGroupCursorIds.Clear();
            ActiveGroupCursorCount = 0;
            GroupSegmentsCreatedThisFrame = 0;
        }

        public void UpdateGroupPlumeCursors(
            List<PlumeEmitterGroup> groups,
            float handoffExpansionFraction,
            in TrailCursorSettings cursorSettings)
        {
            var groupCursorSettings = cursorSettings.WithRadiusCommitFraction(GROUP_RADIUS_COMMIT_FRACTION);
            var now = Universe.GetElapsedSeconds();
            ActiveGroupCursorCount = 0;
            GroupSegmentsCreatedThisFrame = 0;
            _activeGroupCursorIds.Clear();

            // Live Ids are collected before any cursor lookup, so GetOrCreateCursor cannot take
            // over a cursor whose Id is still live this frame. Single-emitter groups get no
            // cursor.
            foreach (var group in groups)
            {
                if (group.Points.Count > 1)
                {
                    _activeGroupCursorIds.Add(group.Id);
                }
            }

            foreach (var group in groups)
            {
                if (group.Points.Count <= 1)
                {
                    continue;
                }

                var cursor = GetOrCreateCursor(group);
                // A cursor moved to another parent closes its segment first. Update then finds it
                // inactive and reactivates it at the centroid without drawing a segment this
                // frame.
                if (cursor.Parent != null && !(cursor.Parent == group.Parent))
                {
                    cursor.Deactivate(now, true);
                }

                // The handoff radius goes in the initial-radius slot and the combined
                // ExpandedRadius in the expanded slot.
                cursor.Update(
                    _segmentStore,
                    group.Parent,
                    group.Centroid,
                    group.GetHandoffRadius(handoffExpansionFraction),
                    group.ExpandedRadius,
                    now,
                    groupCursorSettings);
                if (cursor.IsActive)
                {
                    ActiveGroupCursorCount++;
                }
            }

            // Stale Ids go into a separate list because the dictionary cannot be modified while it
            // is being enumerated.
            _inactiveGroupCursorIds.Clear();
            foreach (var (groupId, cursor) in _groupCursorsById)
            {
                if (_activeGroupCursorIds.Contains(groupId))
                {
                    continue;
                }

                cursor.Deactivate(now, true);
                _inactiveGroupCursorIds.Add(groupId);
            }

            foreach (var groupId in _inactiveGroupCursorIds)
            {
                _groupCursorsById.Remove(groupId);
            }
        }

        private GroupCursorState GetOrCreateCursor(PlumeEmitterGroup group)
        {
            if (_groupCursorsById.TryGetValue(group.Id, out var cursor))
            {
                return cursor;
            }

            // Identity can be changed by splits/rejoins/flicker, so there is no persistent cluster state yet.
            // To avoid excess segments, re-use the most recent cursor active that group
            foreach (var point in group.Points)
            {
                // GroupId still holds the previous frame's assignment here, since FinalizeFrame
                // writes new assignments after this update. Zero means unassigned and live Ids
                // belong to other groups, so both are skipped.
                var pointGroupId = point.Emitter.GroupId;
                if (pointGroupId == 0 || _activeGroupCursorIds.Contains(pointGroupId))
                {
                    continue;
                }

                // The first matching cursor is re-keyed under the new Id, so its trail continues
                // instead of starting over.
                if (_groupCursorsById.Remove(pointGroupId, out cursor))
                {
                    _groupCursorsById.Add(group.Id, cursor);
                    return cursor;
                }
            }

            cursor = new GroupCursorState(this);
            _groupCursorsById.Add(group.Id, cursor);
            return cursor;
        }

        private sealed class GroupCursorState : TrailCursor
        {
            private readonly PlumeGroupCursorManager _owner;
            public GroupCursorState(PlumeGroupCursorManager owner)
            {
                _owner = owner;
            }

            protected override PlumeSegment CreateSegment(
                PlumeSegmentStore segments,
                Celestial parent,
                double3 startPositionCcf,
                double3 endPositionCcf,
                float startInitialRadius,
                float endInitialRadius,
                float startExpandedRadius,
                float endExpandedRadius,
                double now,
                PlumeSegment? previousSegment)
            {
                // Counting here makes GroupSegmentsCreatedThisFrame include segments made by any
                // group cursor during the current update.
                _owner.GroupSegmentsCreatedThisFrame += 1;
                return segments.AddGroupSegment(
                    parent,
                    startPositionCcf,
                    endPositionCcf,
                    startInitialRadius,
                    endInitialRadius,
                    startExpandedRadius,
                    endExpandedRadius,
                    now,
                    previousSegment);
            }
        }
    }
}
