/*
 * Holds one plume trail point: a position relative to its parent celestial, timestamps for age and
 * wind, and two pairs of radii. A current pair and a previous pair of radii let callers compare a
 * vertex before and after a radius change.
 */
using System;

using Ellatix.Numerics;

namespace DORDEREN
{
    public class PlumeVertex(double3 positionCcf, double createdTime, float initialRadius, float expandedRadius)
    {
        public double3 PositionCcf = positionCcf;
        public double CreatedTime = createdTime;
        public double WindUpdateTime = createdTime;
        public float InitialRadius = initialRadius;
        public float ExpandedRadius = expandedRadius;
        public float PreviousInitialRadius = initialRadius;
        public float PreviousExpandedRadius = expandedRadius;

        /// <summary>
        /// Clamped at zero, so a creation time later than now gives age 0.
        /// </summary>
        public double GetAgeSeconds(double now) => Math.Max(0d, now - CreatedTime);

        public void RefreshCreatedTime(double time)
        {
            CreatedTime = time;
            WindUpdateTime = time;
        }

        public void SetRadii(float initialRadius, float expandedRadius)
        {
            // Each new value pushes the old current value into the previous field first.
            PreviousInitialRadius = InitialRadius;
            InitialRadius = initialRadius;
            PreviousExpandedRadius = ExpandedRadius;
            ExpandedRadius = expandedRadius;
        }

        public void SnapshotPreviousRadii()
        {
            PreviousInitialRadius = InitialRadius;
            PreviousExpandedRadius = ExpandedRadius;
        }
    }
}
