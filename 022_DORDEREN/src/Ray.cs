/*
 * Ray tested against boxes, double spheres and triangles, reporting hits as distances t along
 * Direction. The box test intersects per-axis slab intervals, the sphere test uses a reduced
 * quadratic, and triangles are tested singly or over spans of vertex triples, either keeping the
 * nearest hit or, with the watertight shear method, keeping both the nearest and the farthest. The
 * sphere test relies on Direction having unit length, which the constructor's Normalize call
 * provides; assigning the public field directly skips that step.
 */
using Ellatix.Numerics;
using System;
using System.Runtime.CompilerServices;

namespace DORDEREN
{
    public struct Ray
    {
        public double3 Origin;

        public double3 Direction;

        public Ray(double3 inOrigin, double3 inDirection)
        {
            Origin = inOrigin;
            Direction = double3.Normalize(inDirection);
        }

        public bool Raycast(BoundingBox inBox) => Raycast(inBox, out _, out _);

        public bool Raycast(BoundingBox inBox, out double tmin) => Raycast(inBox, out tmin, out _);

        public bool Raycast(BoundingBox inBox, out double tmin, out double tmax)
        {
            var invDir = Direction.Reciprocal();

            // For each axis, the distances along the ray to the box's two planes; multiplying by
            // invDir turns an offset into a multiple of Direction.
            var tmin2 = (Ellatix.Numerics.double3.Unpack(inBox.Min) - Origin) * invDir;
            var tmax2 = (Ellatix.Numerics.double3.Unpack(inBox.Max) - Origin) * invDir;

            var tminVec = Ellatix.Numerics.double3.Min(tmin2, tmax2);
            var tmaxVec = Ellatix.Numerics.double3.Max(tmin2, tmax2);

            // Entry is the latest per-axis entry and exit the earliest exit; e.g. box
            // (2,2,2)-(4,4,4) with direction (1,1,1)/√3 from the origin gives tmin≈3.46 and
            // tmax≈6.93, a hit. A negative tmin means the origin is inside.
            tmin = double.Max(tminVec.X, double.Max(tminVec.Y, tminVec.Z));
            tmax = double.Min(tmaxVec.X, double.Min(tmaxVec.Y, tmaxVec.Z));

            return tmin < tmax && tmax >= 0;
        }

        public bool Raycast(BoundingSphere3D inSphere, out double outT, out bool inside)
        {
            inside = false;
            outT = -1;

            var originToCenter = Origin - inSphere.Position;
            var projection = Ellatix.Numerics.double3.Dot(originToCenter, Direction);
            // With unit Direction the quadratic's a is 1, so this is a quarter of the full
            // discriminant; e.g. origin at zero, Direction (1,0,0), centre (5,0,0), radius 1 gives
            // projection -5, discriminant 1, t1=4, t2=6.
            var discriminant = (projection * projection) - (Ellatix.Numerics.double3.Dot(originToCenter, originToCenter) - inSphere.RadiusSq);

            if (discriminant < 0)
            {
                return false; // No intersection
            }

            var sqrtDiscriminant = System.Math.Sqrt(discriminant);
            var t1 = -projection - sqrtDiscriminant;
            var t2 = -projection + sqrtDiscriminant;

            // Check the first positive intersection
            if (t1 > 0)
            {
                outT = t1;
                return true;
            }
            // Only t2 positive means the origin is inside or on the sphere, so the exit distance
            // is reported and inside is set.
            if (t2 > 0)
            {
                outT = t2;
                inside = true;
                return true;
            }

            return false;
        }

        public bool RaycastMollerTrumbore(double3 inV0, double3 inV1, double3 inV2, out double outT)
        {
            // https://en.wikipedia.org/wiki/Möller–Trumbore_intersection_algorithm
            outT = double.MaxValue;
            var edge1 = inV1 - inV0;
            var edge2 = inV2 - inV0;
            var h = Ellatix.Numerics.double3.Cross(Direction, edge2);
            var det = Ellatix.Numerics.double3.Dot(edge1, h);

            // double.Epsilon is the smallest positive double, so only a det of exactly zero is
            // rejected here.
            if (det > -double.Epsilon && det < double.Epsilon)
            {
                return false; // This ray is parallel to this triangle.
            }

            var invDet = 1.0 / det;
            var s = Origin - inV0;
            var u = invDet * Ellatix.Numerics.double3.Dot(s, h);
            // u and v weight inV1 and inV2; the point lies in the triangle when u, v and u+v stay
            // within [0,1], and values within double.Epsilon of a bound are accepted.
            if ((u < 0 && System.Math.Abs(u) > double.Epsilon) || (u > 1 && System.Math.Abs(u - 1) > double.Epsilon))
                return false;

            var q = Ellatix.Numerics.double3.Cross(s, edge1);
            var v = invDet * Ellatix.Numerics.double3.Dot(Direction, q);
            if ((v < 0 && System.Math.Abs(v) > double.Epsilon) || (u + v > 1 && System.Math.Abs((u + v) - 1) > double.Epsilon))
                return false;

            // At this stage we can compute t to find out where the intersection point is on the line.
            var t = invDet * Ellatix.Numerics.double3.Dot(edge2, q);

            // Rejects hits at or behind the origin; the negated form also rejects NaN.
            if (!(t > double.Epsilon))
                return false;

            // Ray intersection
            outT = t;
            return true;
        }

        /// <summary>
        /// Reads inTriangles as consecutive vertex triples, so its length must be a multiple of 3;
        /// each vertex is transformed by offset before the test, and the smallest hit t is kept. On
        /// a miss outT stays at double.Epsilon, so only the return value signals a miss.
        /// </summary>
        public bool RaycastMollerTrumbore(Span<double3> inTriangles, double4x4 offset, out double outT)
        {
            var hit = false;
            outT = double.Epsilon;

            for (var i = 0; i < inTriangles.Length; i += 3)
            {
                var v0 = inTriangles[i].Transform(offset);
                var v1 = inTriangles[i + 1].Transform(offset);
                var v2 = inTriangles[i + 2].Transform(offset);

                if (RaycastMollerTrumbore(v0, v1, v2, out var t))
                {
                    if (!hit)
                    {
                        hit = true;
                        outT = t;
                    }
                    else if (t < outT)
                        outT = t;
                }
            }

            return hit;
        }

        /// <summary>
        /// Index 0, 1 or 2 of the component with the largest magnitude; ties keep the lower index,
        /// e.g. (1,-3,3) gives 1.
        /// </summary>
        public int LargestElement(double3 vector)
        {
            var largestAxisIndex = 0;
            var maxVal = System.Math.Abs(vector.X);

            if (maxVal < System.Math.Abs(vector.Y))
            {
                largestAxisIndex = 1;
                maxVal = System.Math.Abs(vector.Y);
            }

            if (maxVal < System.Math.Abs(vector.Z))
            {
                largestAxisIndex = 2;
            }

            return largestAxisIndex;
        }

        [SkipLocalsInit]
        public unsafe bool RaycastWatertight(
            System.Span<double3> inVertices,
            in double4x4 vertexOffset,
            out double nearT, out int nearClosestVertexIndex,
            out double farT, out int farClosestVertexIndex)
        {
            // Sentinels that the first hit replaces in both pairs; the return value checks that
            // they changed.
            nearT = double.MaxValue;
            nearClosestVertexIndex = -1;

            farT = double.MinValue;
            farClosestVertexIndex = -1;

            // Direction Vector
            Span<double> directionV = [Direction.X, Direction.Y, Direction.Z];

            // Find the largest absolute component of the ray direction
            var kz = LargestElement(this.Direction);
            // The other two axes in cyclic order, e.g. kz 2 gives kx 0 and ky 1, and kz 0 gives kx
            // 1 and ky 2.
            var kx = (kz + 1) % 3;
            var ky = (kx + 1) % 3;

            // Calculate constant edge values
            var sx = directionV[kx] / directionV[kz];
            // With sx these are shear constants that map the ray onto the kz axis, so each
            // triangle can be tested in 2D against the point (0,0).
            var sy = directionV[ky] / directionV[kz];

            var rcpDirz = 1 / directionV[kz];

            // SkipLocalsInit leaves these buffers unzeroed; every element is written for each
            // triangle before it is read.
            Span<double> A = stackalloc double[3], B = stackalloc double[3], C = stackalloc double[3];

            for (var t = 0; t < inVertices.Length; t += 3)
            {
                var v0 = inVertices[t].Transform(vertexOffset);
                var v1 = inVertices[t + 1].Transform(vertexOffset);
                var v2 = inVertices[t + 2].Transform(vertexOffset);

                A[0] = v0.X - Origin.X;
                A[1] = v0.Y - Origin.Y;
                A[2] = v0.Z - Origin.Z;

                B[0] = v1.X - Origin.X;
                B[1] = v1.Y - Origin.Y;
                B[2] = v1.Z - Origin.Z;

                C[0] = v2.X - Origin.X;
                C[1] = v2.Y - Origin.Y;
                C[2] = v2.Z - Origin.Z;

                // Perform edge tests
                var v0z = A[kz];
                var v1z = B[kz];
                var v2z = C[kz];

                // Shear vertices that are already relative to the origin, e.g. with Direction
                // (0,0,1) sx and sy are 0 and x, y stay as they are.
                var v0x = A[kx] - (sx * v0z);
                var v0y = A[ky] - (sy * v0z);

                var v1x = B[kx] - (sx * v1z);
                var v1y = B[ky] - (sy * v1z);

                var v2x = C[kx] - (sx * v2z);
                var v2y = C[ky] - (sy * v2z);

                // edge 20, 10, and 01
                var e0 = (v2x * v1y) - (v2y * v1x);
                var e1 = (v0x * v2y) - (v0y * v2x);
                var e2 = (v1x * v0y) - (v1y * v0x);

                // e0, e1 and e2 are the origin's signed edge functions against the projected
                // edges; mixed signs put it outside, and zeros count as neither sign, so a hit
                // exactly on an edge is kept.
                if (((e0 < 0) || (e1 < 0) || (e2 < 0)) && ((e0 > 0) || (e1 > 0) || (e2 > 0)))
                {
                    continue;
                }

                var det = e0 + e1 + e2;
                // The sum is proportional to the projected triangle's signed area; zero means it
                // is edge-on to the ray and has no single hit point.
                if (det.Equals(0))
                {
                    continue;
                }

                // Scaled kz depths; tScaled blends them with the edge values and still carries the
                // factor det, so the division happens once at the end.
                var u = rcpDirz * v0z;
                var v = rcpDirz * v1z;
                var w = rcpDirz * v2z;

                var tScaled = (e0 * u) + (e1 * v) + (e2 * w);
                // Opposite signs of tScaled and det put the hit behind the origin.
                if (((tScaled < 0) && (det > 0)) || (tScaled > 0 && det < 0))
                {
                    continue;
                }

                var intersectT = tScaled * (1 / det);

                // t here is the index of the triangle's first vertex, stored with the nearest and
                // farthest hit distances.
                if (nearT > intersectT)
                {
                    nearT = intersectT;
                    nearClosestVertexIndex = t;
                }
                if (farT < intersectT)
                {
                    farT = intersectT;
                    farClosestVertexIndex = t;
                }
            }

            return nearT != double.MaxValue && farT != double.MinValue;
        }
    }
}
