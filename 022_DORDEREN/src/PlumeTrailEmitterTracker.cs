/*
 * Drives per-frame plume trail updates for engine emitters and feeds grouping and the group
 * cursors. Each frame the caller runs ResetForFrame, then SubmitEmitter once per emitter, then
 * FinalizeFrame. FinalizeFrame builds groups, updates group cursors, writes group assignments back
 * to the emitters, and closes any open segment not updated this frame. Counts of configured and
 * active emitters are kept along the way.
 */
using Ellatix.Numerics;

namespace DORDEREN
{
    public class PlumeTrailEmitterTracker
    {
        readonly PlumeSegmentStore _store;
        readonly PlumeTrailSettings _settings;
        readonly PlumeEmitterGrouping _emitterGrouping = new();
        readonly PlumeGroupCursorManager _groupCursorManager;

        public int ConfiguredEmitterCount { get; private set; }
        public int ActiveEmitterCount { get; private set; }
        public PlumeEmitterGrouping Grouping => _emitterGrouping;
        internal PlumeGroupCursorManager GroupCursors => _groupCursorManager;

        public PlumeTrailEmitterTracker(
            PlumeSegmentStore store,
            PlumeTrailSettings settings)
        {
            _store = store;
            _settings = settings;
            _groupCursorManager = new PlumeGroupCursorManager(store);
        }

        public void ResetForFrame()
        {
            ConfiguredEmitterCount = 0;
            ActiveEmitterCount = 0;
            _emitterGrouping.ResetForFrame();
        }

        public void SubmitEmitter(
            PlumeTrailEmitterState emitter,
            Celestial parent,
            double3 positionCcf,
            float initialRadius,
            float expandedRadius,
            bool isActive)
        {
            ConfiguredEmitterCount += 1;
            if (isActive)
            {
                ActiveEmitterCount += 1;
                _emitterGrouping.TrackEmitter(
                    emitter,
                    parent,
                    positionCcf,
                    initialRadius,
                    expandedRadius);
            }

            var now = Universe.GetElapsedSeconds();
            // This is true when the emitter skipped at least one frame, for example last updated
            // in frame 100 and submitted in 102. The segment then closes without refreshing its
            // end time and the group assignment is cleared, so Update below reactivates from
            // scratch.
            var frameDiscontinuity = emitter.HasLastUpdatedFrame
                && Program.FrameNumber != emitter.LastUpdatedFrame + 1UL;
            var parentChanged = emitter.Parent != null && !(emitter.Parent == parent);

            if (frameDiscontinuity || parentChanged)
            {
                emitter.ClearGroupAssignment();
                emitter.Deactivate(now, false);
            }

            // Track the last update so we know if we updated in the immediate last frame
            emitter.LastUpdatedFrame = Program.FrameNumber;
            emitter.HasLastUpdatedFrame = true;

            // Inactive emitters are still stamped with this frame above but are never tracked for
            // grouping. Their segment closes with the end time refreshed.
            if (!isActive)
            {
                emitter.ClearGroupAssignment();
                emitter.Deactivate(now, true);
                return;
            }

            emitter.Update(
                _store,
                parent,
                positionCcf,
                initialRadius,
                expandedRadius,
                now,
                _settings.CreateCursorSettings());
        }

        public void FinalizeFrame()
        {
            // The order matters. Cursor reuse reads each emitter's previous GroupId, so
            // assignments are written only after the cursor update. The closing pass runs last so
            // segments touched this frame are spared.
            var groups = _emitterGrouping.BuildGroups();
            _groupCursorManager.UpdateGroupPlumeCursors(
                groups,
                _settings.GroupPlumeHandoffExpansionFraction,
                _settings.CreateCursorSettings());

            ApplyEmitterGroupAssignments(groups);
            CloseUnsubmittedSegments();
        }

        public void Clear()
        {
            _emitterGrouping.Clear();
            _groupCursorManager.Clear();
            
        }

        private static void ApplyEmitterGroupAssignments(
            System.Collections.Generic.List<PlumeEmitterGroup> groups)
        {
            var now = Universe.GetElapsedSeconds();
            foreach (var group in groups)
            {
                var isMultiEmitterGroup = group.Points.Count > 1;
                foreach (var point in group.Points)
                {
                    var emitter = point.Emitter;
                    // An emitter leaving a multi-emitter group closes its expansion-only segment,
                    // so its own trail starts fresh.
                    if (emitter.IsInMultiEmitterGroup && !isMultiEmitterGroup)
                    {
                        emitter.CloseExpansionOnlySegment(point.PositionCcf, now);
                    }
                    emitter.GroupId = group.Id;
                    emitter.IsInMultiEmitterGroup = isMultiEmitterGroup;

                    // Joining a group marks the current tracked segment expansion-only, matching
                    // what CreateSegment does for new segments while grouped.
                    var expansionOnly = isMultiEmitterGroup
                        && emitter.CurrentSegment is { IsTracked: true };
                    if (expansionOnly)
                    {
                        emitter.CurrentSegment!.IsExpansionOnly = true;
                    }
                }
            }
        }

        private void CloseUnsubmittedSegments()
        {
            var now = Universe.GetElapsedSeconds();
            foreach (var bucket in _store.SegmentsByParent.Values)
            {
                for (var i = 0; i < bucket.Count; ++i)
                {
                    var s = bucket[i];
                    // A segment counts as updated only if its LastUpdatedFrame is the current
                    // frame, as DragEndpoint stamps it.
                    if (!s.IsOpen || s.LastUpdatedFrame == Program.FrameNumber)
                    {
                        continue;
                    }

                    s.HoldWind(now);
                    s.Close();
                }
            }
        }
    }
}
