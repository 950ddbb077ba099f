// Stand-in for BepuPhysics.Collidables' convex hull and its helper (BepuPhysics is served by no
// package registry): only the members the game calls. Hull faces are triangles.
using System.Numerics;
using BepuUtilities;
using BepuUtilities.Memory;

namespace BepuPhysics.Collidables;

/// <summary>Points about the hull's centroid, and faces as loops of point indices.</summary>
public struct ConvexHull : IShape, IConvexShape
{
    public Buffer<Vector3> Points;
    public Buffer<int> FaceToVertexIndicesStart;
    internal Buffer<int> FaceVertexIndices;

    public static int TypeId => 5;

    public readonly void GetVertexIndicesForFace(int faceIndex, out Buffer<int> faceVertexIndices)
    {
        var start = FaceToVertexIndicesStart[faceIndex];
        var end = faceIndex + 1 < FaceToVertexIndicesStart.Length ? FaceToVertexIndicesStart[faceIndex + 1] : FaceVertexIndices.Length;
        faceVertexIndices = FaceVertexIndices.Slice(start, end - start);
    }

    public readonly void GetPoint(int pointIndex, out Vector3 point) => point = Points[pointIndex];

    readonly Vector3 IConvexShape.Support(Vector3 direction)
    {
        var best = 0;
        var bestDot = float.MinValue;
        for (var i = 0; i < Points.Length; i++)
        {
            var dot = Vector3.Dot(Points[i], direction);
            if (dot > bestDot)
            {
                bestDot = dot;
                best = i;
            }
        }

        return Points[best];
    }
}

public static class ConvexHullHelper
{
    /// <summary>
    /// Builds the hull of the points, centred on its volume centroid, which is returned as
    /// <paramref name="center"/>. False when the points span no volume.
    /// </summary>
    public static bool CreateShape(Span<Vector3> points, BufferPool pool, out Vector3 center, out ConvexHull hull)
    {
        center = default;
        hull = default;
        var faces = BuildHullTriangles(points.ToArray());
        if (faces is null)
        {
            return false;
        }

        // Only points on the hull are kept, renumbered in first-use order.
        var remap = new Dictionary<int, int>();
        foreach (var face in faces)
        {
            foreach (var index in face)
            {
                remap.TryAdd(index, remap.Count);
            }
        }

        // The volume centroid is the volume-weighted sum of tetrahedra from an inner point to each face.
        var inner = Vector3.Zero;
        foreach (var index in remap.Keys)
        {
            inner += points[index] / remap.Count;
        }

        var volume = 0f;
        foreach (var face in faces)
        {
            var tetrahedron = Vector3.Dot(points[face[0]] - inner, Vector3.Cross(points[face[1]] - inner, points[face[2]] - inner)) / 6f;
            volume += tetrahedron;
            center += tetrahedron * (inner + points[face[0]] + points[face[1]] + points[face[2]]) / 4f;
        }

        center /= volume;
        pool.Take(remap.Count, out hull.Points);
        foreach (var (source, target) in remap)
        {
            hull.Points[target] = points[source] - center;
        }

        pool.Take(faces.Count, out hull.FaceToVertexIndicesStart);
        pool.Take(faces.Count * 3, out hull.FaceVertexIndices);
        for (var i = 0; i < faces.Count; i++)
        {
            hull.FaceToVertexIndicesStart[i] = i * 3;
            for (var j = 0; j < 3; j++)
            {
                hull.FaceVertexIndices[i * 3 + j] = remap[faces[i][j]];
            }
        }

        return true;
    }

    /// <summary>A copy of the hull with every point multiplied by the transform, in buffers from the pool.</summary>
    public static void CreateTransformedCopy(in ConvexHull source, in Matrix3x3 transform, BufferPool pool, out ConvexHull target)
    {
        target = default;
        pool.Take(source.Points.Length, out target.Points);
        for (var i = 0; i < source.Points.Length; i++)
        {
            Matrix3x3.Transform(source.Points[i], transform, out target.Points[i]);
        }

        pool.Take(source.FaceToVertexIndicesStart.Length, out target.FaceToVertexIndicesStart);
        source.FaceToVertexIndicesStart.AsSpan().CopyTo(target.FaceToVertexIndicesStart.AsSpan());
        pool.Take(source.FaceVertexIndices.Length, out target.FaceVertexIndices);
        source.FaceVertexIndices.AsSpan().CopyTo(target.FaceVertexIndices.AsSpan());
    }

    /// <summary>
    /// Incremental hull: a first tetrahedron, then each point outside replaces the faces it sees
    /// with a fan to their horizon. Faces wind counter-clockwise seen from outside. Null when the
    /// points are flat or fewer than four.
    /// </summary>
    private static List<int[]>? BuildHullTriangles(Vector3[] points)
    {
        if (points.Length < 4)
        {
            return null;
        }

        var extent = 0f;
        foreach (var point in points)
        {
            extent = MathF.Max(extent, MathF.Abs(point.X - points[0].X) + MathF.Abs(point.Y - points[0].Y) + MathF.Abs(point.Z - points[0].Z));
        }

        var epsilon = extent * 1e-5f;
        var a = 0;
        var b = Farthest(points, p => Vector3.Distance(p, points[a]));
        var c = Farthest(points, p => Vector3.Cross(p - points[a], points[b] - points[a]).Length());
        var normal = Vector3.Cross(points[b] - points[a], points[c] - points[a]);
        var d = Farthest(points, p => MathF.Abs(Vector3.Dot(p - points[a], normal)));
        if (Vector3.Dot(points[d] - points[a], Shapes.Direction(normal)) is var height && MathF.Abs(height) <= epsilon ||
            Vector3.Distance(points[a], points[b]) <= epsilon)
        {
            return null;
        }

        // With d above the plane of a, b, c, the face a, c, b faces away from d.
        var faces = height > 0
            ? new List<int[]> { new[] { a, c, b }, new[] { a, b, d }, new[] { b, c, d }, new[] { c, a, d } }
            : new List<int[]> { new[] { a, b, c }, new[] { a, d, b }, new[] { b, d, c }, new[] { c, d, a } };
        var horizon = new Dictionary<(int, int), int>();
        for (var p = 0; p < points.Length; p++)
        {
            horizon.Clear();
            var removed = 0;
            for (var f = faces.Count - 1; f >= 0; f--)
            {
                var face = faces[f];
                var faceNormal = Shapes.Direction(Vector3.Cross(points[face[1]] - points[face[0]], points[face[2]] - points[face[0]]));
                if (Vector3.Dot(points[p] - points[face[0]], faceNormal) <= epsilon)
                {
                    continue;
                }

                // An edge shared by two seen faces appears once each way and cancels out.
                for (var e = 0; e < 3; e++)
                {
                    var edge = (face[e], face[(e + 1) % 3]);
                    if (!horizon.Remove((edge.Item2, edge.Item1)))
                    {
                        horizon[edge] = 0;
                    }
                }

                faces.RemoveAt(f);
                removed++;
            }

            if (removed > 0)
            {
                foreach (var (from, to) in horizon.Keys)
                {
                    faces.Add(new[] { from, to, p });
                }
            }
        }

        return faces;
    }

    private static int Farthest(Vector3[] points, Func<Vector3, float> distance)
    {
        var best = 0;
        for (var i = 1; i < points.Length; i++)
        {
            if (distance(points[i]) > distance(points[best]))
            {
                best = i;
            }
        }

        return best;
    }
}
