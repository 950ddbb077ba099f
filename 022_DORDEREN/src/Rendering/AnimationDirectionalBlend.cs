using Ellatix.Numerics;
using MIConvexHull;
using RenderCore;
using RenderCore.Animation;

namespace DORDEREN.Rendering;

/// <summary>
/// The data and compilation step to build a directional blending space
/// using a series of animation clips as the basis.
/// </summary>
public class AnimationDirectionalBlend
{
    /// <summary>
    /// Empty until Compile runs, so the cell lookups return null before then.
    /// </summary>
    protected List<BlendCell> BlendCells = [];
    public List<BlendCandidate> BlendCandidates = [];

    public Skeleton? Skeleton;

    public class BlendCandidate : IVertex
    {
        public float3 Position;
        public IAnimation Animation;

        // required for the interface, but cached as property
        // so it's not garbage collected every time it's accessed.
        // Ugly, no good, but interface is... interfaced
        private double[]? _asArray;

        double[] IVertex.Position
        {
            get
            {
                // Built on first access. Later changes to Position are not seen through IVertex,
                // so set Position before triangulating.
                this._asArray ??= [Position.X, Position.Y, Position.Z];
                return this._asArray;
            }
        }
    }

    // working class to convert vertex output
    // from a Delaunay triangulation to more
    // dealing with barycentric variations
    public class BlendCell : TriangulationCell<BlendCandidate, BlendCell>
    {
        public float3 BoundsMax;
        public float3 BoundsMin;

        protected floatPlane[]? Planes;

        /// <summary>
        /// The cheap box rejection runs first. Before Compile, Planes is null and only the box test
        /// applies. Points on a face count as inside.
        /// </summary>
        public bool ContainsPoint(float3 point)
        {
            // this triangulation is convex, so we can use a fast
            // bounding box test since it's the intersection
            // of AABBs.
            if (point.X < BoundsMin.X || point.X > BoundsMax.X) return false;
            if (point.Y < BoundsMin.Y || point.Y > BoundsMax.Y) return false;
            if (point.Z < BoundsMin.Z || point.Z > BoundsMax.Z) return false;

            if (this.Planes != null)
            {
                // inside only if all planes are on the inside,
                // the plane equations face outward
                for (var i = 0; i < this.Planes.Length; i++)
                {
                    if (floatPlane.DotCoordinate(this.Planes[i], point) > 0f)
                    {
                        // outside the tetrahedron
                        return false;
                    }
                }
            }

            // this point is contained withing the convex AABB
            // and tetrahedron
            return true;
        }

        /// <summary>
        /// Compute the distance, as given by the most outside face, to the passed point.
        /// This value does not account for distance to the tetrahedron's edge or point,
        /// so it might be off.
        /// </summary>
        /// <exception cref="NullReferenceException"></exception>
        public float GetDistance(float3 point)
        {
            // Requires Compile. The result is the largest signed plane value: zero or below means
            // the point is inside every face.
            if (this.Planes == null) throw new NullReferenceException("No planes generated");

            // Starting at MinValue means any plane value replaces it.
            var best = float.MinValue;

            for (var i = 0; i < this.Planes.Length; i++)
            {
                var dotCoordinate = floatPlane.DotCoordinate(this.Planes[i], point);
                best = float.Max(best, dotCoordinate);
            }

            return best;
        }

        /// <summary>
        /// Gets an average position of the four vertices.
        /// </summary>
        public float3 GetCentroid()
        {
            var p = float3.Zero;

            foreach (var vertex in this.Vertices)
            {
                p += vertex.Position;
            }

            return p / this.Vertices.Length;
        }

        public float4 GetBaryCentric(float3 point)
        {
            // When the library cannot produce coordinates, all four weights are zero and no clip
            // gets any influence.
            if (!Tetrahedron.GetBarycentricCoordinates(
                    point,
                    this.Vertices[0].Position, this.Vertices[1].Position,
                    this.Vertices[2].Position, this.Vertices[3].Position,
                    out var baryCentric))
                return float4.Zero;
            return baryCentric;
        }

        /// <summary>
        /// Clamp a point to a container tetrahedron, then convert it to barycentric space.
        /// </summary>
        /// <param name="point">Sample point</param>
        public float4 GetBaryCentricClamped(float3 point)
        {
            // flip the point to a new one (barycentric space is bounded, it's not ortho)
            var baryCentric = this.GetBaryCentric(point);
            // The range check is inclusive, so points on faces or corners keep their own
            // coordinates.
            if (baryCentric.X >= 0f && baryCentric.X <= 1f &&
                baryCentric.Y >= 0f && baryCentric.Y <= 1f &&
                baryCentric.Z >= 0f && baryCentric.Z <= 1f &&
                baryCentric.W >= 0f && baryCentric.W <= 1f)
            {
                return baryCentric;
            }

            // Outside points snap to the nearest of the four faces. Because the comparison is
            // strict, a tie keeps the earlier face.
            var best = float.MaxValue;
            var point3 = float3.Zero;

            // the point is outside the tetrahedron, clamp it to the closest
            // point on any of its four faces
            CheckSide(0, 1, 2);
            CheckSide(0, 1, 3);
            CheckSide(0, 2, 3);
            CheckSide(1, 2, 3);

            return GetBaryCentric(point3);

            void CheckSide(int index0, int index1, int index2)
            {
                var clamp = Tetrahedron.ClosestPointOnTriangle(
                    point,
                    this.Vertices[index0].Position,
                    this.Vertices[index1].Position,
                    this.Vertices[index2].Position,
                    out var dist);

                if (dist < best)
                {
                    best = dist;
                    point3 = clamp;
                }
            }
        }

        /// <summary>
        /// Inverse of GetBaryCentric. The weights need to sum to 1 to give a point in the same
        /// space.
        /// </summary>
        public float3 FromBaryCentric(float4 baryCentric)
        {
            // the associated equation for barycentric to world space,
            // interpolating positions based on weights
            return baryCentric[0] * this.Vertices[0].Position + baryCentric[1] * this.Vertices[1].Position
                   + baryCentric[2] * this.Vertices[2].Position + baryCentric[3] * this.Vertices[3].Position;
        }

        /// <summary>
        /// Bounds must be set before ContainsPoint is used. Each face leaves out one vertex: 3, 2,
        /// 1 and 0 in turn.
        /// </summary>
        public void Compile()
        {
            this.BoundsMax = this.BoundsMin = this.Vertices[0].Position;

            for (var i = 1; i < this.Vertices.Length; i++)
            {
                this.BoundsMax = float3.Max(this.BoundsMax, this.Vertices[i].Position);
                this.BoundsMin = float3.Min(this.BoundsMin, this.Vertices[i].Position);
            }

            // The vertex order of each face fixes its normal direction, which ContainsPoint and
            // GetDistance treat as outward.
            this.Planes = new floatPlane[4];
            this.Planes[0] = floatPlane.CreateFromVertices(this.Vertices[0].Position, this.Vertices[1].Position,
                this.Vertices[2].Position);
            this.Planes[1] = floatPlane.CreateFromVertices(this.Vertices[0].Position, this.Vertices[3].Position,
                this.Vertices[1].Position);
            this.Planes[2] = floatPlane.CreateFromVertices(this.Vertices[0].Position, this.Vertices[2].Position,
                this.Vertices[3].Position);
            this.Planes[3] = floatPlane.CreateFromVertices(this.Vertices[1].Position, this.Vertices[3].Position,
                this.Vertices[2].Position);
        }
    }

    

    public BlendCell? GetContainingCell(float3 point)
    {
        foreach (var cell in this.BlendCells)
        {
            if (cell.ContainsPoint(point))
                return cell;
        }
        return null;
    }

    /// <summary>
    /// The first cell at distance zero or below is returned at once. Otherwise the cell with the
    /// smallest distance wins. An empty list gives null.
    /// </summary>
    public BlendCell? GetNearestCell(float3 point)
    {
        var dist = float.MaxValue;
        BlendCell? nearestCell = null;
        foreach (var cell in this.BlendCells)
        {
            var cellDist = cell.GetDistance(point);
            if (cellDist <= 0f)
                return cell;

            if (cellDist < dist)
            {
                nearestCell = cell;
                dist = cellDist;
            }
        }
        return nearestCell;
    }

    public void Compile()
    {
        this.BlendCells.Clear();

        // 0.01 is MIConvexHull's plane distance tolerance. Candidates need to span 3D for the
        // triangulation to produce tetrahedra.
        var delaunay = DelaunayTriangulation<BlendCandidate, BlendCell>.Create(this.BlendCandidates, 0.01);

        foreach (var cell in delaunay.Cells)
        {
            cell.Compile();
            this.BlendCells.Add(cell);
        }
    }
}
