/*
 * Double-precision sphere whose Position and cached RadiusSq are read by the segment and ray
 * intersection tests in Line and Ray.
 */
namespace DORDEREN
{
    public readonly struct BoundingSphere3D
    {
        public readonly Ellatix.Numerics.double3 Position;

        public readonly double Radius;

        public readonly double RadiusSq;

        public BoundingSphere3D(Ellatix.Numerics.double3 inPosition, double inRadius)
        {
            Position = inPosition;
            Radius = inRadius;
            RadiusSq = inRadius * inRadius;
        }

        /// <summary>
        /// Inclusive test: a point exactly on the surface counts as contained.
        /// </summary>
        public bool Contains(Ellatix.Numerics.double3 inPoint) => Ellatix.Numerics.double3.DistanceSquared(Position, inPoint) <= RadiusSq;

        /// <summary>
        /// Returns the surface point in the direction from the centre toward inPoint, even when
        /// inPoint lies inside.
        /// </summary>
        public Ellatix.Numerics.double3 ClosestPoint(Ellatix.Numerics.double3 inPoint) => Position + Ellatix.Numerics.double3.Normalize(inPoint - Position) * Radius;

        public bool Intersects(BoundingSphere3D inSphere) => Ellatix.Numerics.double3.DistanceSquared(Position, inSphere.Position) <= (Radius + inSphere.Radius) * (Radius + inSphere.Radius);
    }
}
