/*
 * Immutable snapshot of one active emitter for a single frame: the emitter, its parent body, its
 * position and its initial and expanded radii, as used by the grouping sweep and the group math.
 */
using Ellatix.Numerics;

namespace DORDEREN
{
    public readonly struct PlumeEmitterGroupingPoint
    {
        public readonly PlumeTrailEmitterState Emitter;
        public readonly Celestial Parent;
        public readonly double3 PositionCcf;
        public readonly float InitialRadius;
        public readonly float ExpandedRadius;

        public PlumeEmitterGroupingPoint(
            PlumeTrailEmitterState emitter,
            Celestial parent,
            double3 positionCcf,
            float initialRadius,
            float expandedRadius)
        {
            Emitter = emitter;
            Parent = parent;
            PositionCcf = positionCcf;
            InitialRadius = initialRadius;
            ExpandedRadius = expandedRadius;
        }
    }
}
