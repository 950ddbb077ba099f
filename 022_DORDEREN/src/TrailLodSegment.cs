/*
 * A flat value copy of one plume segment in the form the LOD mesher consumes. It is built either
 * from a TrailSegmentLodNode, copying the node's fields unchanged, or directly from a live
 * PlumeSegment. Both factories go through one private constructor, so every field is set in one
 * place. Positions, times and radii are writable so they can be adjusted after construction.
 * MaximumRadius, CenterlineError and the two flags are fixed when the value is built.
 */
using System;
using Ellatix.Numerics;

namespace DORDEREN
{
    /// <summary>
    /// The sequence of plume segments contributed to the LOD (level of detail) mesher
    /// in each frame. Provides an interface between the topology used
    /// in simulation and the LOD meshing partition
    /// </summary>
    public struct TrailLodSegment
    {
        public double3 StartPositionCcf;
        public double3 EndPositionCcf;
        public double StartCreatedTime;
        public double EndCreatedTime;
        public float StartInitialRadius;
        public float EndInitialRadius;
        /// <summary>
        /// These previous radii come from the end point, alongside its current radii.
        /// </summary>
        public float PreviousEndInitialRadius;
        public float StartExpandedRadius;
        public float EndExpandedRadius;
        public float PreviousEndExpandedRadius;
        /// <summary>
        /// Fixed at construction and not recomputed if the writable radii change later.
        /// </summary>
        public readonly float MaximumRadius;
        public readonly double CenterlineError;
        /// <summary>
        /// IsGroupOwned and IsExpansionOnly come straight from the source node or segment.
        /// </summary>
        public readonly bool IsGroupOwned;
        public readonly bool IsExpansionOnly;

        private TrailLodSegment(
            double3 startPositionCcf,
            double3 endPositionCcf,
            double startCreatedTime,
            double endCreatedTime,
            float startInitialRadius,
            float endInitialRadius,
            float previousEndInitialRadius,
            float startExpandedRadius,
            float endExpandedRadius,
            float previousEndExpandedRadius,
            float maximumRadius,
            double centerlineError,
            bool isGroupOwned,
            bool isExpansionOnly)
        {
            StartPositionCcf = startPositionCcf;
            EndPositionCcf = endPositionCcf;
            StartCreatedTime = startCreatedTime;
            EndCreatedTime = endCreatedTime;
            StartInitialRadius = startInitialRadius;
            EndInitialRadius = endInitialRadius;
            PreviousEndInitialRadius = previousEndInitialRadius;
            StartExpandedRadius = startExpandedRadius;
            EndExpandedRadius = endExpandedRadius;
            PreviousEndExpandedRadius = previousEndExpandedRadius;
            MaximumRadius = maximumRadius;
            CenterlineError = centerlineError;
            IsGroupOwned = isGroupOwned;
            IsExpansionOnly = isExpansionOnly;
        }

        /// <summary>
        /// Copies every field one to one, so the result matches the node exactly, including its
        /// CenterlineError.
        /// </summary>
        public static TrailLodSegment FromLodNode(TrailSegmentLodNode node)
        {
            return new TrailLodSegment(
                node.StartPositionCcf,
                node.EndPositionCcf,
                node.StartCreatedTime,
                node.EndCreatedTime,
                node.StartInitialRadius,
                node.EndInitialRadius,
                node.PreviousEndInitialRadius,
                node.StartExpandedRadius,
                node.EndExpandedRadius,
                node.PreviousEndExpandedRadius,
                node.MaximumRadius,
                node.CenterlineError,
                node.IsGroupOwned,
                node.IsExpansionOnly);
        }

        // Sometimes processing needs to occur on main thread data, e.g. applying shifts
        // before meshing
        public static TrailLodSegment FromPlumeSegment(PlumeSegment segment)
        {
            // The start and end points are read once and reused for every field below.
            var start = segment.Start;
            var end = segment.End;
            // This is the largest of all four radii. For example, start radii 1 and 3 with end
            // radii 2 and 5 give 5.
            var maximumRadius = Math.Max(
                Math.Max(start.InitialRadius, end.InitialRadius),
                Math.Max(start.ExpandedRadius, end.ExpandedRadius));

            // A segment built this way has zero CenterlineError, whereas FromLodNode carries the
            // node's value.
            return new TrailLodSegment(
                start.PositionCcf,
                end.PositionCcf,
                start.CreatedTime,
                end.CreatedTime,
                start.InitialRadius,
                end.InitialRadius,
                end.PreviousInitialRadius,
                start.ExpandedRadius,
                end.ExpandedRadius,
                end.PreviousExpandedRadius,
                maximumRadius,
                0.0,
                segment.IsGroupOwned,
                segment.IsExpansionOnly);
        }
    }
}
