namespace DORDEREN
{
    using System;
    using Ellatix.Numerics;

    /// <summary>
    /// A bounding cone with an infinite cap.
    /// </summary>
    public struct BoundingCone
    {
        /// <summary>
        /// The position of the cone.
        /// </summary>
        public float3 Position;

        /// <summary>
        /// The axis direction of the cone.
        /// </summary>
        public float3 Axis;

        /// <summary>
        /// Cached cos of the cone angle.
        /// </summary>
        public float CosAngle;

        /// <summary>
        /// Cached sin of the cone angle.
        /// </summary>
        public float SinAngle;

        /// <summary>
        /// Initializes a new instance of the <see cref="BoundingCone"/> struct.
        /// </summary>
        ///
        /// <param name="inPos">
        /// The position of the cone.
        /// </param>
        /// <param name="inAxis">
        /// The axis of the cone.
        /// </param>
        /// <param name="inAngle">
        /// The angle of the cone.
        /// </param>
        public BoundingCone(float3 inPos, float3 inAxis, float inAngle)
        {
            Position = inPos;
            // Axis is stored as given, and both tests treat it as unit length.
            Axis = inAxis;
            // inAngle is measured from the axis, in radians. Because points behind the apex are
            // rejected, only angles up to π/2 behave as a cone.
            CosAngle = MathF.Cos(inAngle);
            SinAngle = MathF.Sin(inAngle);
        }

        /// <summary>
        /// Checks if the cone contains a point.
        /// </summary>
        /// <param name="inPoint">The point to check.</param>
        /// <returns>True if the cone contains the point; otherwise, false.</returns>
        public bool Contains(float3 inPoint)
        {
            var toPoint = inPoint - Position;
            var projection = float3.Dot(Axis, toPoint);
            if (projection < 0)
                return false;

            // Squared form of cos(θ) ≥ CosAngle, avoiding a square root; points on the boundary
            // count as inside. Example: with axis (1,0,0), 45° and point (1,1,0), 2 × 0.5 ≤ 1, so
            // the point is contained.
            return (toPoint.LengthSquared() * CosAngle * CosAngle) <= (projection * projection);
        }

        /// <summary>
        /// Checks if the cone intersects a sphere.
        /// </summary>
        /// <param name="inSphere">The sphere to check.</param>
        /// <returns>True if the cone intersects the sphere; otherwise, false.</returns>
        public bool Intersects(BoundingSphere inSphere)
        {
            float3 center = inSphere.Position - Position;
            var radiusSq = inSphere.Radius * inSphere.Radius;

            float lenSq = center.LengthSquared();
            // The apex lies inside the sphere.
            if (lenSq <= radiusSq)
                return true; // origin inside sphere

            float projection = float3.Dot(center, Axis);
            float projSq = projection * projection;
            float cosSq = CosAngle * CosAngle;

            // Sphere center lies inside the cone.
            if (projSq >= lenSq * cosSq && projection > 0)
                return true;

            // Check the distance from the sphere center to the nearest cone edge
            float x = MathF.Sqrt(MathF.Abs(lenSq - projSq));
            // x is the centre's distance from the axis, and Abs absorbs small negative rounding
            // errors. tangentY projects the centre onto the cone edge nearest to it.
            float tangentY = CosAngle * projection + SinAngle * x;
            // Radius squared minus the squared distance from the centre to that edge line. It is
            // non-negative when the sphere reaches the edge, and tangentY ≥ 0 keeps the hit in
            // front of the apex.
            float distSq = (tangentY * tangentY) - lenSq + radiusSq;           
            return distSq >= 0f && tangentY >= 0;
        }
    }
}
