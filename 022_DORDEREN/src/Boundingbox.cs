using Ellatix.Numerics;

namespace DORDEREN
{
    /// <summary>
    /// BoundingBox based on position (center) and extents (radial dimensions)
    /// </summary>
    public struct BoundingBox
    {
        private const float MIN_EXTENT = 0.005f;

        /// <summary>
        /// Position of box's centroid.
        /// </summary>
        public float3 Position;

        /// <summary>
        /// Radial dimensions ((Max-Min)/2).
        /// </summary>
        public float3 Extents;

        /// <summary>
        /// Minimum point in the box.
        /// </summary>
        public float3 Min;

        /// <summary>
        /// Maximum point in the box.
        /// </summary>
        public float3 Max;

        /// <summary>
        /// Represention of box as bounding sphere.
        /// </summary>
        public BoundingSphere Sphere;

        /// <summary>
        /// Initialize a box using a point and extent.
        /// </summary>
        public BoundingBox(float3 inPosition, float3 inExtents)
        {
            Position = inPosition;
            Extents = inExtents;
            // Min, Max and Sphere are derived once. Changing Position or Extents later does not
            // update them.
            Min = Position - Extents;
            Max = Position + Extents;
            // The sphere radius is half the box diagonal; extents (1, 2, 2) give a radius of 3.
            CreateSphereBounds();
        }

        /// <summary>
        /// Initialize a box using min and max points.
        /// </summary>
        public BoundingBox(double3 min, double3 max)
        {
            // Narrowed to float, so large coordinates lose precision.
            Min = new float3((float)min.X, (float)min.Y, (float)min.Z);
            Max = new float3((float)max.X, (float)max.Y, (float)max.Z);
            Position = (Min + Max) * 0.5f;
            Extents = (Max - Min) * 0.5f;
            CreateSphereBounds();
        }

        /// <summary>
        /// Compute bounding spheres for this volume.
        /// </summary>
        private void CreateSphereBounds() => Sphere = new BoundingSphere(Position, float3.Distance(Position, Max));

        /// <summary>
        /// Checks if a point is contained in the box.
        /// </summary>
        public bool Contains(float3 inPoint)
        {
            // Half-open: a point on a Min face is inside, a point on a Max face is outside, and a
            // zero-extent box contains nothing.
            return inPoint.X >= Min.X &&
                   inPoint.Y >= Min.Y &&
                   inPoint.Z >= Min.Z &&
                   inPoint.X < Max.X &&
                   inPoint.Y < Max.Y &&
                   inPoint.Z < Max.Z;
        }

        /// <summary>
        /// Returns the closest point on the box's surface to a given point.
        /// </summary>
        public float3 ClosestPoint(float3 inPoint) => float3.Clamp(inPoint, Min, Max);

        /// <summary>
        /// Check intersection with another box.
        /// </summary>
        public bool Intersects(BoundingBox inBox)
        {
            // Inclusive, so boxes that only touch count as intersecting, unlike in Contains.
            return (Min.X <= inBox.Max.X) &&
                   (Max.X >= inBox.Min.X) &&
                   (Min.Y <= inBox.Max.Y) &&
                   (Max.Y >= inBox.Min.Y) &&
                   (Min.Z <= inBox.Max.Z) &&
                   (Max.Z >= inBox.Min.Z);
        }

        /// <summary>
        /// Check intersection with a bounding sphere.
        /// </summary>
        public bool Intersects(BoundingSphere inSphere)
        {
            return inSphere.Intersects(this);
        }

        public void DebugDraw(Viewport viewport, byte4 inColor)
        {
            float3 max = Max, min = Min;

            // Draws a bottom loop at min.Y, a top loop at max.Y, then four vertical edges. Each
            // AddLineEnd closes one strip, giving all 12 edges.
            var llb = min;
            var lrb = new float3(max.X, min.Y, min.Z);
            var lrf = new float3(max.X, min.Y, max.Z);
            var llf = new float3(min.X, min.Y, max.Z);
            
            var urb = new float3(max.X, max.Y, min.Z);
            var ulb = new float3(min.X, max.Y, min.Z);
            var ulf = new float3(min.X, max.Y, max.Z);
            var urf = max;
            
            OrbitLinePass.AddLineVertex(viewport, llb, inColor);
            OrbitLinePass.AddLineVertex(viewport, lrb, inColor);
            OrbitLinePass.AddLineVertex(viewport, lrf, inColor);
            OrbitLinePass.AddLineVertex(viewport, llf, inColor);
            OrbitLinePass.AddLineVertex(viewport, llb, inColor);
            OrbitLinePass.AddLineEnd(viewport);

            OrbitLinePass.AddLineVertex(viewport, urf, inColor);
            OrbitLinePass.AddLineVertex(viewport, ulf, inColor);
            OrbitLinePass.AddLineVertex(viewport, ulb, inColor);
            OrbitLinePass.AddLineVertex(viewport, urb, inColor);
            OrbitLinePass.AddLineVertex(viewport, urf, inColor);
            OrbitLinePass.AddLineEnd(viewport);

            OrbitLinePass.AddLineVertex(viewport, urf, inColor);
            OrbitLinePass.AddLineVertex(viewport, lrf, inColor);
            OrbitLinePass.AddLineEnd(viewport);

            OrbitLinePass.AddLineVertex(viewport, ulf, inColor);
            OrbitLinePass.AddLineVertex(viewport, llf, inColor);
            OrbitLinePass.AddLineEnd(viewport);

            OrbitLinePass.AddLineVertex(viewport, ulb, inColor);
            OrbitLinePass.AddLineVertex(viewport, llb, inColor);
            OrbitLinePass.AddLineEnd(viewport);
            
            OrbitLinePass.AddLineVertex(viewport, urb, inColor);
            OrbitLinePass.AddLineVertex(viewport, lrb, inColor);
            OrbitLinePass.AddLineEnd(viewport);
        }
    }
}
