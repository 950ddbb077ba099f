/*
 * Accumulates one frame's cluster of nearby emitters under a single parent, keeping running sums
 * so each Add updates the centroid and combined radius in constant time. PlumeEmitterGrouping
 * takes instances from a pool, calls Reset on reuse and Clear on return, then feeds points through
 * Add. The group cursor manager reads GetHandoffRadius afterwards.
 */
using System;
using System.Collections.Generic;
using Ellatix.Numerics;

namespace DORDEREN
{
    public class PlumeEmitterGroup
    {
        public Celestial? Parent { get; private set; } = null;
        public readonly List<PlumeEmitterGroupingPoint> Points = 
            new(PlumeEmitterGrouping.ExpectedEmitterGroupCount);
        /// <summary>
        /// Holds the smallest GroupingIdentity among the members. int.MaxValue is the empty value,
        /// so the first Add always replaces it.
        /// </summary>
        public int Id = int.MaxValue;

        private double3 _positionSum;
        private double _expandedRadiusCubedSum;

        public double3 Centroid { get; private set; }
        /// <summary>
        /// This is the cube root of the summed cubed radii, so the members' volumes add. For
        /// example, two emitters of radius 1 give about 1.26, not 2.
        /// </summary>
        public float ExpandedRadius { get; private set; }

        public PlumeEmitterGroup(Celestial parent)
        {
            Reset(parent);
        }

        public void Reset(Celestial parent)
        {
            Parent = parent;
            Points.Clear();
            _positionSum = default;
            _expandedRadiusCubedSum = 0.0;
            Centroid = default;
            ExpandedRadius = 0f;
            Id = int.MaxValue;
        }

        public void Clear()
        {
            Parent = null;
            Points.Clear();
            _positionSum = default;
            _expandedRadiusCubedSum = 0.0;
            Centroid = default;
            ExpandedRadius = 0f;
            Id = int.MaxValue;
        }

        public void Add(PlumeEmitterGroupingPoint point)
        {
            Points.Add(point);
            _positionSum += point.PositionCcf;
            _expandedRadiusCubedSum += point.ExpandedRadius * point.ExpandedRadius * point.ExpandedRadius;
            Centroid = _positionSum / Points.Count;
            ExpandedRadius = (float)Math.Cbrt(_expandedRadiusCubedSum);
            Id = Math.Min(Id, point.Emitter.GroupingIdentity);
        }

        /// <summary>
        /// Returns the distance from the centroid to the farthest edge of any member, where each
        /// member's radius is the MathEx.Lerp value between its InitialRadius and ExpandedRadius at
        /// expansionFraction. A group with no points gives zero.
        /// </summary>
        public float GetHandoffRadius(float expansionFraction)
        {
            var maxReach = 0f;
            foreach (var point in Points)
            {
                var emitterNow = MathEx.Lerp(point.InitialRadius, point.ExpandedRadius, expansionFraction);
                var reach = (float)(point.PositionCcf - Centroid).Length() + emitterNow;
                maxReach = Math.Max(maxReach, reach);
            }
            return maxReach;
        }
    }
}
