/*
 * Float sphere for point containment, surface projection and overlap tests, each comparing squared
 * distances with a squared radius so no square root is taken.
 */
namespace DORDEREN
{
    public readonly struct BoundingSphere
    {
        public readonly Ellatix.Numerics.float3 Position;

        public readonly float Radius;

        public readonly float RadiusSq;

        public BoundingSphere(Ellatix.Numerics.float3 inPosition, float inRadius)
        {
            Position = inPosition;
            Radius = inRadius;
            // Cached once so every test compares squares, e.g. radius 3 gives 9.
            RadiusSq = inRadius * inRadius;
        }

        public bool Contains(Ellatix.Numerics.float3 inPoint) => Ellatix.Numerics.float3.DistanceSquared(Position, inPoint) <= RadiusSq;

        public Ellatix.Numerics.float3 ClosestPoint(Ellatix.Numerics.float3 inPoint) => Position + Ellatix.Numerics.float3.Normalize(inPoint - Position) * Radius;

        public bool Intersects(BoundingSphere inSphere) => Ellatix.Numerics.float3.DistanceSquared(Position, inSphere.Position) <= (Radius + inSphere.Radius) * (Radius + inSphere.Radius);

        /// <summary>
        /// Uses a strict comparison, so a box that only touches the surface does not count, unlike
        /// the inclusive sphere test above.
        /// </summary>
        public bool Intersects(BoundingBox inBox) => Ellatix.Numerics.float3.DistanceSquared(Position, inBox.ClosestPoint(Position)) < RadiusSq;
    }
}
