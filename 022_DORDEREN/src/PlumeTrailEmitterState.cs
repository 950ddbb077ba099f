/*
 * A per-engine trail cursor that also carries the state grouping needs: a unique identity, the
 * frame it was last submitted in, and its current group assignment. Segments it creates while in a
 * multi-emitter group are flagged expansion-only. CloseExpansionOnlySegment lets it drop such a
 * segment when it leaves the group.
 */
using System.Threading;
using Ellatix.Numerics;

namespace DORDEREN
{
    public class PlumeTrailEmitterState : TrailCursor
    {
        /// <summary>
        /// Interlocked.Increment gives each instance a distinct value starting at 1. Zero is
        /// therefore never an identity and can mark an unassigned GroupId.
        /// </summary>
        internal readonly int GroupingIdentity = 
            Interlocked.Increment(ref _nextGroupingIdentity);
        private static int _nextGroupingIdentity;
        public ulong LastUpdatedFrame;
        public bool HasLastUpdatedFrame;

        // The group containing this emitter for the current plume frame.
        // Zero when unassigned.
        public int GroupId;
        public bool IsInMultiEmitterGroup;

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
            var segment = segments.AddSegment(
                parent, 
                startPositionCcf, 
                endPositionCcf, 
                startInitialRadius,
                endInitialRadius, 
                startExpandedRadius,
                endExpandedRadius, 
                now, 
                now, 
                previousSegment);
            segment.IsExpansionOnly = IsInMultiEmitterGroup;
            return segment;
        }

        public void ClearGroupAssignment()
        {
            GroupId = 0;
            IsInMultiEmitterGroup = false;
        }

        public void CloseExpansionOnlySegment(double3 positionCcf, double currentTime)
        {
            var segment = CurrentSegment;
            if (segment != null && segment.IsTracked && segment.IsExpansionOnly)
            {
                if (segment.IsOpen)
                {
                    segment.HoldWind(currentTime);
                }
                segment.Close();
            }

            // The cursor stays active. Clearing the segment and re-anchoring the position makes
            // the next Update start a fresh segment from here once it has moved far enough.
            CurrentSegment = null;
            PreviousPositionCcf = positionCcf;
            MovementAnchorCcf = positionCcf;
        }
    }
}
