/*
 * Knits a moving point into a chain of plume segments. TrailCursorSettings holds the distance,
 * length, angle and radius thresholds. TrailCursor holds the anchors and the current segment, and
 * subclasses decide how segments are created in the store. Each Update does one of four things:
 * activates the cursor, opens a first segment once the point has moved far enough, drags the
 * current segment's end along, or closes that segment and chains a new one from its end.
 * Deactivate closes the current segment and forgets the parent.
 */
using System;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN
{
    // The core internal component of the trail-knitting mechanism. a method
    // to take new inputs and knit them to the existing trail to create a
    // realistic-looking flame.
    //
    // Cursors take over a PlumeSegment and continue to update it as the
    // focal point of the plume (either head or group centerpoint).
    public readonly struct TrailCursorSettings
    {
        public readonly float InitialSegmentMinimumDistance;
        public readonly float MinimumDistance;
        public readonly float MaxSegmentLength;
        /// <summary>
        /// This is compared with the dot product of unit directions, so it is a cosine. A value of
        /// 0.9 lets the path bend up to about 26 degrees before a new segment starts.
        /// </summary>
        public readonly double AngleThresholdDot;
        /// <summary>
        /// Zero, the default, turns off radius-based commits.
        /// </summary>
        public readonly float RadiusCommitFraction;

        public TrailCursorSettings(
            float initialSegmentMinimumDistance,
            float minimumDistance,
            float maxSegmentLength,
            double angleThresholdDot,
            float radiusCommitFraction = 0f)
        {
            InitialSegmentMinimumDistance = initialSegmentMinimumDistance;
            MinimumDistance = minimumDistance;
            MaxSegmentLength = maxSegmentLength;
            AngleThresholdDot = angleThresholdDot;
            RadiusCommitFraction = radiusCommitFraction;
        }

        public TrailCursorSettings WithRadiusCommitFraction(float radiusCommitFraction)
        {
            return new TrailCursorSettings(
                InitialSegmentMinimumDistance,
                MinimumDistance,
                MaxSegmentLength,
                AngleThresholdDot,
                radiusCommitFraction);
        }
    }

    public abstract class TrailCursor
    {
        public bool IsActive;
        public Celestial? Parent;
        public PlumeSegment? CurrentSegment;
        /// <summary>
        /// PreviousPositionCcf is the last submitted position. MovementAnchorCcf is where distance
        /// thresholds are measured from, and it moves only when a segment is committed or the
        /// cursor re-anchors.
        /// </summary>
        public double3 PreviousPositionCcf;
        public double3 MovementAnchorCcf;
        /// <summary>
        /// The radius anchors are the radii at the last segment start and serve as the base for
        /// HasRadiusChanged.
        /// </summary>
        public float InitialRadiusAnchor;
        public float ExpandedRadiusAnchor;

        protected abstract PlumeSegment CreateSegment(
            PlumeSegmentStore segments,
            Celestial parent,
            double3 startPositionCcf,
            double3 endPositionCcf,
            float startInitialRadius,
            float endInitialRadius,
            float startExpandedRadius,
            float endExpandedRadius,
            double now,
            PlumeSegment? previousSegment);

        public void Update(
            PlumeSegmentStore segments,
            Celestial parent,
            double3 positionCcf,
            float initialRadius,
            float expandedRadius,
            double now,
            in TrailCursorSettings settings)
        {
            // The first call after activation only records anchors, so a segment needs at least
            // two updates.
            if (!IsActive)
            {
                Activate(parent, positionCcf, initialRadius, expandedRadius);
                return;
            }

            // A segment that is no longer tracked is dropped, and the cursor re-anchors at the
            // current point.
            if (CurrentSegment is { IsTracked: false })
            {
                CurrentSegment = null;
                ResetAnchors(positionCcf, initialRadius, expandedRadius);
            }
            if (CurrentSegment == null)
            {
                // While waiting, PreviousPositionCcf stays at the anchor, so the first segment
                // runs from the anchor point to the current one.
                if (HasMovedBeyond(positionCcf, settings.InitialSegmentMinimumDistance))
                {
                    CurrentSegment = CreateSegment(
                        segments,
                        parent,
                        PreviousPositionCcf,
                        positionCcf,
                        InitialRadiusAnchor,
                        initialRadius,
                        ExpandedRadiusAnchor,
                        expandedRadius,
                        now,
                        null);
                    ResetAnchors(positionCcf, initialRadius, expandedRadius);
                }
                return;
            }

            var segment = CurrentSegment;
            segment.HoldWind(now);

            // Example of the radius test with fraction 0.25: anchor 8 and radius 9.5 differ by
            // 1.5, which is below 2, so the end is only dragged.
            var movedBeyond = HasMovedBeyond(positionCcf, settings.MinimumDistance);
            var radiusChanged = settings.RadiusCommitFraction > 0f
                && (HasRadiusChanged(
                        InitialRadiusAnchor,
                        initialRadius,
                        settings.RadiusCommitFraction)
                    || HasRadiusChanged(
                        ExpandedRadiusAnchor,
                        expandedRadius,
                        settings.RadiusCommitFraction));
            // Moves shorter than MinimumDistance leave MovementAnchorCcf in place, so they add up
            // until they cross it.
            if (!movedBeyond && !radiusChanged)
            {
                DragEndpoint(
                    segment,
                    positionCcf,
                    initialRadius,
                    expandedRadius,
                    now);
                PreviousPositionCcf = positionCcf;
                return;
            }

            var maxSegmentLengthSquared = settings.MaxSegmentLength * settings.MaxSegmentLength;
            // Length is measured from the segment start and the bend from the segment end, both
            // against the new position.
            var tooLong = (positionCcf - segment.Start.PositionCcf).LengthSquared() > maxSegmentLengthSquared;
            var newDirection = (positionCcf - segment.End.PositionCcf).NormalizeOrZero();
            var tooSharp = double3.Dot(segment.Direction, newDirection) < settings.AngleThresholdDot;
            if (radiusChanged || tooLong || tooSharp)
            {
                segment.Close();
                // The new segment starts at the old end with its radii and links to the closed
                // segment, so the trail has no gaps. The radius anchors reset here and nowhere
                // else in this method.
                CurrentSegment = CreateSegment(
                    segments,
                    parent,
                    segment.End.PositionCcf,
                    positionCcf,
                    segment.End.InitialRadius,
                    initialRadius,
                    segment.End.ExpandedRadius,
                    expandedRadius,
                    now,
                    segment);
                InitialRadiusAnchor = initialRadius;
                ExpandedRadiusAnchor = expandedRadius;
            }
            else
            {
                // The point moved far enough but the path is still straight and short, so the same
                // segment is extended and the movement anchor advances below.
                DragEndpoint(
                    segment,
                    positionCcf,
                    initialRadius,
                    expandedRadius,
                    now);
            }

            PreviousPositionCcf = positionCcf;
            MovementAnchorCcf = positionCcf;
        }

        public void Deactivate(double now, bool refreshEndCreatedTime)
        {
            // Passing false keeps the end's created time, as the emitter tracker does after a
            // frame skip.
            var segment = CurrentSegment;
            if (segment != null && segment.IsTracked)
            {
                // Apply wind model once if it hasn't been done this frame
                // (e.g. segment was tracked but Update was never called)
                if (segment.IsOpen)
                {
                    segment.HoldWind(now);
                    if (refreshEndCreatedTime)
                        segment.End.RefreshCreatedTime(now);
                }
                segment.Close();
            }

            CurrentSegment = null;
            IsActive = false;
            Parent = null;
        }

        private void Activate(
            Celestial parent,
            double3 positionCcf,
            float initialRadius,
            float expandedRadius)
        {
            IsActive = true;
            Parent = parent;
            ResetAnchors(positionCcf, initialRadius, expandedRadius);
        }

        protected void ResetAnchors(
            double3 positionCcf,
            float initialRadius,
            float expandedRadius)
        {
            PreviousPositionCcf = positionCcf;
            MovementAnchorCcf = positionCcf;
            InitialRadiusAnchor = initialRadius;
            ExpandedRadiusAnchor = expandedRadius;
        }

        private bool HasMovedBeyond(double3 positionCcf, float minimumDistance)
        {
            // The 0.001 floor means a zero or negative setting still needs some movement. Squared
            // values avoid a square root.
            var minimumDistanceActual = Math.Max(0.001f, minimumDistance);
            return (positionCcf - MovementAnchorCcf).LengthSquared()
                >= minimumDistanceActual * minimumDistanceActual;
        }

        private static bool HasRadiusChanged(
            float radiusAnchor,
            float radius,
            float commitFraction)
        {
            // The threshold is relative. With a zero anchor the right side is 0, so any radius
            // counts as changed.
            return Math.Abs(radius - radiusAnchor) >= radiusAnchor * commitFraction;
        }

        private static void DragEndpoint(
            PlumeSegment segment,
            double3 endPositionCcf,
            float initialRadius,
            float expandedRadius,
            double now)
        {
            segment.End.SetRadii(initialRadius, expandedRadius);
            segment.SetEndPositionCcf(endPositionCcf);
            // Edited in place: bump the end's createdTime so worker wind
            // resampling sees the change.
            segment.End.RefreshCreatedTime(now);
            // This stamp keeps the segment out of the tracker's end-of-frame close pass.
            segment.LastUpdatedFrame = Program.FrameNumber;
        }
    }
}
