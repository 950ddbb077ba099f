// Part of the BepuPhysics stand-in (BepuPhysics is served by no package registry): the contact
// between two convex shapes, from GJK (does the difference of the shapes hold the origin?) and
// EPA (the difference's nearest face to the origin gives the normal and depth).
using System.Numerics;
using BepuPhysics.Collidables;
using BepuPhysics.CollisionDetection;

namespace BepuPhysics;

internal static class ConvexCollider
{
    private const int MAXIMUM_ITERATIONS = 64;
    private const float EPA_TOLERANCE = 1e-4f;

    [ThreadStatic] private static List<SupportPoint>? _vertices;
    [ThreadStatic] private static List<Face>? _faces;
    [ThreadStatic] private static Dictionary<(int, int), bool>? _horizon;

    /// <summary>
    /// Contacts midway between the surfaces, offsets taken from <paramref name="origin"/>, the
    /// normal pointing from B to A. Shape A is grown by <paramref name="margin"/> so that shapes
    /// closer than it get contacts of negative depth.
    /// </summary>
    public static void Collide(IConvexShape shapeA, in RigidPose poseA, IConvexShape shapeB, in RigidPose poseB, float margin, Vector3 origin,
        out ConvexContactManifold manifold)
    {
        manifold = default;
        var pair = new Pair(shapeA, poseA, shapeB, poseB, margin);
        Span<SupportPoint> simplex = stackalloc SupportPoint[4];
        if (!Intersect(pair, simplex) || !Penetration(pair, simplex, out var normal, out var depth, out var pointA))
        {
            return;
        }

        // The normal points from A into B; A's grown surface point and B's surface point are depth apart along it.
        var surfaceA = pointA - normal * margin;
        var surfaceB = pointA - normal * depth;
        manifold.Normal = -normal;
        Span<Vector3> positions = stackalloc Vector3[9];
        Span<float> depths = stackalloc float[9];
        positions[0] = (surfaceA + surfaceB) * 0.5f;
        depths[0] = depth - margin;
        var candidates = 1;

        // Tilting the normal finds each shape's surface points around the contact (a face's corners,
        // say). Those within the margin of the other shape's surface plane, and not beyond its
        // sides, widen the single point into a patch.
        var tangentX = Vector3.Normalize(Vector3.Cross(normal, MathF.Abs(normal.X) < 0.9f ? Vector3.UnitX : Vector3.UnitY));
        var tangentY = Vector3.Cross(normal, tangentX);
        for (var k = 0; k < 4; k++)
        {
            var angle = 0.4f + k * MathF.PI / 2;
            var tilt = MathF.Cos(angle) * tangentX + MathF.Sin(angle) * tangentY;
            var onA = pair.SupportA(normal + tilt);
            var depthA = Vector3.Dot(onA - surfaceB, normal);
            if (depthA > -margin && Within(pair, false, surfaceB, onA, normal))
            {
                positions[candidates] = onA - normal * (depthA * 0.5f);
                depths[candidates++] = depthA;
            }

            var onB = pair.SupportB(tilt - normal);
            var depthB = Vector3.Dot(surfaceA - onB, normal);
            if (depthB > -margin && Within(pair, true, surfaceA, onB, normal))
            {
                positions[candidates] = onB + normal * (depthB * 0.5f);
                depths[candidates++] = depthB;
            }
        }

        // The deepest point first, then each time the candidate farthest from those already taken.
        Span<bool> taken = stackalloc bool[candidates];
        taken[0] = true;
        manifold.Items[0] = new ConvexContactManifold.ConvexContact { Offset = positions[0] - origin, Depth = depths[0] };
        for (manifold.Count = 1; manifold.Count < ConvexContactManifold.CAPACITY; manifold.Count++)
        {
            var best = -1;
            var bestDistance = 1e-6f;
            for (var i = 1; i < candidates; i++)
            {
                var distance = float.MaxValue;
                for (var j = 0; j < manifold.Count; j++)
                {
                    distance = MathF.Min(distance, Vector3.DistanceSquared(positions[i], manifold.Items[j].Offset + origin));
                }

                if (!taken[i] && distance > bestDistance)
                {
                    best = i;
                    bestDistance = distance;
                }
            }

            if (best < 0)
            {
                break;
            }

            taken[best] = true;
            manifold.Items[manifold.Count] = new ConvexContactManifold.ConvexContact { Offset = positions[best] - origin, Depth = depths[best] };
        }
    }

    /// <summary>Whether a point lies, across the normal, within the reach of A (or B) from its surface point.</summary>
    private static bool Within(in Pair pair, bool ofA, Vector3 surface, Vector3 point, Vector3 normal)
    {
        var across = point - surface;
        across -= normal * Vector3.Dot(across, normal);
        var length = across.Length();
        if (length < 1e-6f)
        {
            return true;
        }

        var direction = across / length;
        var reach = Vector3.Dot((ofA ? pair.SupportA(direction) : pair.SupportB(direction)) - surface, direction);
        return reach >= length * 0.999f;
    }

    /// <summary>GJK: true with a tetrahedron around the origin when the grown shapes overlap.</summary>
    private static bool Intersect(in Pair pair, Span<SupportPoint> simplex)
    {
        var direction = pair.PoseB.Position - pair.PoseA.Position;
        simplex[0] = pair.Support(direction.LengthSquared() > 1e-12f ? direction : Vector3.UnitX);
        var count = 1;
        direction = -simplex[0].P;
        for (var iteration = 0; iteration < MAXIMUM_ITERATIONS; iteration++)
        {
            // The origin on the simplex's boundary counts as touching, which gives no contact.
            if (direction.LengthSquared() < 1e-20f)
            {
                return false;
            }

            var point = pair.Support(direction);
            if (Vector3.Dot(point.P, direction) <= 0)
            {
                return false;
            }

            simplex[count++] = point;
            if (count == 4 && ContainsOrigin(simplex, ref count, ref direction))
            {
                return true;
            }

            if (count == 3)
            {
                NearestOnTriangle(simplex, ref count, ref direction);
            }
            else if (count == 2)
            {
                NearestOnSegment(simplex, ref count, ref direction);
            }
        }

        return false;
    }

    /// <summary>Keeps the part of segment (older, newest) nearest the origin and points the search at the origin from it.</summary>
    private static void NearestOnSegment(Span<SupportPoint> simplex, ref int count, ref Vector3 direction)
    {
        var a = simplex[1].P;
        var ab = simplex[0].P - a;
        if (Vector3.Dot(ab, -a) > 0)
        {
            direction = Vector3.Cross(Vector3.Cross(ab, -a), ab);
        }
        else
        {
            simplex[0] = simplex[1];
            count = 1;
            direction = -a;
        }
    }

    /// <summary>The same for triangle (oldest, older, newest).</summary>
    private static void NearestOnTriangle(Span<SupportPoint> simplex, ref int count, ref Vector3 direction)
    {
        var a = simplex[2].P;
        var ab = simplex[1].P - a;
        var ac = simplex[0].P - a;
        var normal = Vector3.Cross(ab, ac);
        if (Vector3.Dot(Vector3.Cross(normal, ac), -a) > 0)
        {
            if (Vector3.Dot(ac, -a) > 0)
            {
                // Segment a, c.
                simplex[1] = simplex[2];
                count = 2;
                direction = Vector3.Cross(Vector3.Cross(ac, -a), ac);
                return;
            }

            simplex[0] = simplex[1];
            simplex[1] = simplex[2];
            count = 2;
            NearestOnSegment(simplex, ref count, ref direction);
            return;
        }

        if (Vector3.Dot(Vector3.Cross(ab, normal), -a) > 0)
        {
            simplex[0] = simplex[1];
            simplex[1] = simplex[2];
            count = 2;
            NearestOnSegment(simplex, ref count, ref direction);
            return;
        }

        direction = Vector3.Dot(normal, -a) > 0 ? normal : -normal;
    }

    /// <summary>True when the tetrahedron holds the origin; otherwise keeps the face the origin lies beyond.</summary>
    private static bool ContainsOrigin(Span<SupportPoint> simplex, ref int count, ref Vector3 direction)
    {
        // The three faces through the newest point, each with the vertex it leaves out.
        ReadOnlySpan<int> faces = [0, 1, 3, 2, 1, 2, 3, 0, 2, 0, 3, 1];
        for (var f = 0; f < faces.Length; f += 4)
        {
            var p = simplex[faces[f]].P;
            var normal = Vector3.Cross(simplex[faces[f + 1]].P - p, simplex[faces[f + 2]].P - p);
            if (Vector3.Dot(normal, simplex[faces[f + 3]].P - p) > 0)
            {
                normal = -normal;
            }

            if (Vector3.Dot(normal, -p) > 0)
            {
                var kept0 = simplex[faces[f]];
                var kept1 = simplex[faces[f + 1]];
                simplex[0] = kept0;
                simplex[1] = kept1;
                simplex[2] = simplex[3];
                count = 3;
                NearestOnTriangle(simplex, ref count, ref direction);
                return false;
            }
        }

        return true;
    }

    /// <summary>EPA: grows the tetrahedron toward the difference's surface until its face nearest the origin is on it.</summary>
    private static bool Penetration(in Pair pair, Span<SupportPoint> simplex, out Vector3 normal, out float depth, out Vector3 pointA)
    {
        var vertices = _vertices ??= new List<SupportPoint>();
        var faces = _faces ??= new List<Face>();
        var horizon = _horizon ??= new Dictionary<(int, int), bool>();
        vertices.Clear();
        faces.Clear();
        foreach (var point in simplex)
        {
            vertices.Add(point);
        }

        AddOutwardFace(vertices, faces, 0, 1, 2, 3);
        AddOutwardFace(vertices, faces, 0, 3, 1, 2);
        AddOutwardFace(vertices, faces, 0, 2, 3, 1);
        AddOutwardFace(vertices, faces, 1, 3, 2, 0);
        var nearest = faces[0];
        for (var iteration = 0; iteration < MAXIMUM_ITERATIONS; iteration++)
        {
            nearest = faces[0];
            foreach (var face in faces)
            {
                nearest = face.Distance < nearest.Distance ? face : nearest;
            }

            var point = pair.Support(nearest.Normal);
            if (Vector3.Dot(point.P, nearest.Normal) - nearest.Distance < EPA_TOLERANCE)
            {
                break;
            }

            // Faces the new point sees are replaced by a fan from it to their outline; edges
            // shared by two seen faces cancel out.
            vertices.Add(point);
            var added = vertices.Count - 1;
            horizon.Clear();
            for (var f = faces.Count - 1; f >= 0; f--)
            {
                var face = faces[f];
                if (Vector3.Dot(face.Normal, point.P - vertices[face.A].P) <= 0)
                {
                    continue;
                }

                foreach (var edge in (ReadOnlySpan<(int, int)>)[(face.A, face.B), (face.B, face.C), (face.C, face.A)])
                {
                    if (!horizon.Remove((edge.Item2, edge.Item1)))
                    {
                        horizon[edge] = true;
                    }
                }

                faces.RemoveAt(f);
            }

            foreach (var (from, to) in horizon.Keys)
            {
                faces.Add(MakeFace(vertices, from, to, added));
            }

            if (faces.Count == 0)
            {
                break;
            }
        }

        normal = nearest.Normal;
        depth = nearest.Distance;
        pointA = default;
        if (!float.IsFinite(depth) || !float.IsFinite(normal.X) || !float.IsFinite(normal.Y) || !float.IsFinite(normal.Z))
        {
            return false;
        }

        // The origin's projection on the nearest face, in barycentric weights, picks the same mix of A's points.
        var a = vertices[nearest.A];
        var b = vertices[nearest.B];
        var c = vertices[nearest.C];
        var projected = normal * depth;
        var areaA = Vector3.Dot(Vector3.Cross(b.P - projected, c.P - projected), normal);
        var areaB = Vector3.Dot(Vector3.Cross(c.P - projected, a.P - projected), normal);
        var areaC = Vector3.Dot(Vector3.Cross(a.P - projected, b.P - projected), normal);
        var total = areaA + areaB + areaC;
        pointA = MathF.Abs(total) > 1e-20f ? (a.A * areaA + b.A * areaB + c.A * areaC) / total : a.A;
        return true;
    }

    private static void AddOutwardFace(List<SupportPoint> vertices, List<Face> faces, int a, int b, int c, int opposite)
    {
        var normal = Vector3.Cross(vertices[b].P - vertices[a].P, vertices[c].P - vertices[a].P);
        faces.Add(Vector3.Dot(normal, vertices[opposite].P - vertices[a].P) > 0 ? MakeFace(vertices, a, c, b) : MakeFace(vertices, a, b, c));
    }

    private static Face MakeFace(List<SupportPoint> vertices, int a, int b, int c)
    {
        var normal = Vector3.Normalize(Vector3.Cross(vertices[b].P - vertices[a].P, vertices[c].P - vertices[a].P));
        return new Face(a, b, c, normal, Vector3.Dot(normal, vertices[a].P));
    }

    /// <summary>A point of the difference A - B, with the point of A it came from.</summary>
    private readonly record struct SupportPoint(Vector3 P, Vector3 A);

    private readonly record struct Face(int A, int B, int C, Vector3 Normal, float Distance);

    private readonly struct Pair(IConvexShape shapeA, RigidPose poseA, IConvexShape shapeB, RigidPose poseB, float margin)
    {
        public readonly RigidPose PoseA = poseA;
        public readonly RigidPose PoseB = poseB;

        public SupportPoint Support(Vector3 direction)
        {
            var a = SupportA(direction) + margin * Shapes.Direction(direction);
            return new SupportPoint(a - SupportB(-direction), a);
        }

        /// <summary>A's farthest point along a world direction, without the margin.</summary>
        public Vector3 SupportA(Vector3 direction) => PoseA.Transform(shapeA.Support(Vector3.Transform(direction, Quaternion.Conjugate(PoseA.Orientation))));

        public Vector3 SupportB(Vector3 direction) => PoseB.Transform(shapeB.Support(Vector3.Transform(direction, Quaternion.Conjugate(PoseB.Orientation))));
    }
}
