using System;
using System.Collections.Generic;
using System.Numerics;
using BepuPhysics.Collidables;
using BepuUtilities.Memory;
using Ellatix.GltfApi;
using Ellatix.Numerics;
using Ellatix.Render.Mesh;
using RenderCore;
using RenderCore.Gltf;

namespace DORDEREN.GlbImport;

/// <summary>
/// Advisory checks on a part's <c>[Hull]</c> collision colliders.
/// </summary>
public static class GlbHullValidation
{
    /// <summary>
    /// The tightest gap, in metres, between two hull vertices before it is reported.
    /// </summary>
    public const float MinVertexDistance = 2e-3f;

    /// <summary>
    /// How far the built hull's volume may differ, as a fraction of the mesh's, before it is reported.
    /// </summary>
    public const double VolumeTolerance = 0.02;

    /// <summary>
    /// Logs warnings for one collider's mesh.
    /// </summary>
    /// <param name="meshes">All meshes of the collider's glb.</param>
    /// <param name="meshIndex">The collider's mesh within <paramref name="meshes"/>.</param>
    /// <param name="colliderId">The collider's name, for the messages.</param>
    public static void Report(string setPrefix, GltfLoader loader, Ellatix.GltfApi.Mesh[] meshes, int meshIndex, string colliderId, float3 nodeScale)
    {
        // An out-of-range index, a mesh with no primitives or one without positions reports
        // nothing.
        if (meshIndex < 0 || meshIndex >= meshes.Length)
        {
            return;
        }

        var name = meshes[meshIndex].Name ?? "";
        if (meshes[meshIndex].Primitives.Length == 0)
        {
            return;
        }

        // Only the first primitive is checked.
        var mesh = GltfUtils.LoadMeshAssetForPrim(loader, meshes[meshIndex].Primitives[0],
            GltfUtils.VertexImportFlags.None);

        var positions = mesh.GetVertexSpan<float3>(MeshAttribute.Position);
        if (positions.IsEmpty)
        {
            return;
        }

        var points = new Vector3[positions.Length];
        for (var i = 0; i < positions.Length; ++i)
        {
            // Includes the part's node scale.
            points[i] = new Vector3(positions[i].X * nodeScale.X, positions[i].Y * nodeScale.Y, positions[i].Z * nodeScale.Z);
        }

        var errorPrefix = $"Collider '{colliderId}' mesh '{name}'";

        // Flat shading duplicates each vertex once per incident face, with identical positions.
        var distinct = new HashSet<Vector3>(points);
        if (distinct.Count < points.Length)
        {
            Console.WriteLine(
                $"{setPrefix}[WARNING] {errorPrefix} is flat shaded: {points.Length} vertex records for {distinct.Count} positions. Shade smooth before export.");
        }

        // Every pair is compared, so 1000 positions cost about 500,000 distances. A single
        // position yields float.MaxValue and no warning.
        var closest = ClosestPair(distinct);
        if (closest < MinVertexDistance)
        {
            Console.WriteLine($"{setPrefix}[WARNING] {errorPrefix} has two vertices {closest:G4} apart, under" +
                $" {MinVertexDistance}. Merge by distance on this hull alone.");
        }

        // Cleared in finally, so the hull's buffers are returned on every early exit too.
        var pool = new BufferPool();
        try
        {
            // The hull is built from recentred points while the mesh volume uses the originals.
            // Both volumes are unchanged by translation, so they still compare.
            if (!ConvexHullHelper.CreateShape(Recentered(points), pool, out _, out var hull))
            {
                // The game would throw here.
                Console.WriteLine($"{setPrefix}[ERROR] {errorPrefix} could not be built into a convex hull." +
                    " It needs to be a closed, non-degenerate solid, and will throw when the game loads it.");
                return;
            }

            // Non-indexed meshes skip the volume comparison.
            if (mesh.IndexBuffer is not { } indexBuffer)
            {
                return;
            }

            var meshVolume = MeshVolume(points, indexBuffer.ToSpan<int>());
            // This also guards the division below against a mesh whose sum comes to zero.
            if (meshVolume <= 0)
            {
                return;
            }

            var hullVolume = HullVolume(in hull);
            // A mesh of volume 1.00 with a hull of 1.05 is 5% off and gets reported. A concave
            // mesh always gives a larger hull.
            var error = Math.Abs(meshVolume - hullVolume) / meshVolume;
            if (error > VolumeTolerance)
            {
                Console.WriteLine($"{setPrefix}[INFO] {errorPrefix} builds a hull of volume {hullVolume:G6} from a mesh of volume" +
                    $" {meshVolume:G6}, a {error:P1} difference. Its collision shape and mass will not" +
                    " match the mesh.");
            }
        }
        finally
        {
            pool.Clear();
        }
    }

    /// <summary>
    /// Shifts the points so their bounding-box centre sits at the origin.
    /// </summary>
    private static Vector3[] Recentered(Vector3[] points)
    {
        // Callers pass at least one point. An empty array would throw here.
        var min = points[0];
        var max = points[0];
        for (var i = 1; i < points.Length; ++i)
        {
            min = Vector3.Min(min, points[i]);
            max = Vector3.Max(max, points[i]);
        }

        // The bounding-box centre, not the vertex mean.
        var centre = 0.5f * (min + max);
        var result = new Vector3[points.Length];
        for (var i = 0; i < points.Length; ++i)
        {
            result[i] = points[i] - centre;
        }

        return result;
    }

    private static float ClosestPair(HashSet<Vector3> points)
    {
        var list = new Vector3[points.Count];
        points.CopyTo(list);

        var closest = float.MaxValue;
        for (var i = 0; i < list.Length; ++i)
        {
            for (var j = i + 1; j < list.Length; ++j)
            {
                closest = MathF.Min(closest, Vector3.Distance(list[i], list[j]));
            }
        }

        return closest;
    }

    /// <summary>The divergence theorem's enclosed volume of a closed triangle mesh.</summary>
    private static double MeshVolume(Vector3[] points, ReadOnlySpan<int> indices)
    {
        double signed = 0;
        // Trailing indices short of a full triangle are ignored.
        for (var i = 0; i + 2 < indices.Length; i += 3)
        {
            var a = points[indices[i]];
            var b = points[indices[i + 1]];
            var c = points[indices[i + 2]];
            // Each term is six times the signed volume of the tetrahedron from the origin to this
            // triangle. The absolute value at the end accepts either winding.
            signed += Vector3.Dot(a, Vector3.Cross(b, c));
        }

        return Math.Abs(signed) / 6.0;
    }

    /// <summary>The same divergence theorem over the hull's faces, fanned into triangles.</summary>
    private static double HullVolume(in ConvexHull hull)
    {
        double signed = 0;
        for (var i = 0; i < hull.FaceToVertexIndicesStart.Length; ++i)
        {
            hull.GetVertexIndicesForFace(i, out var face);
            if (face.Length < 3)
            {
                // Faces with fewer than three vertices enclose nothing.
                continue;
            }

            hull.GetPoint(face[0], out var first);
            hull.GetPoint(face[1], out var previous);
            // Fans from the first vertex, so face 0,1,2,3 becomes triangles 0,1,2 and 0,2,3.
            for (var j = 2; j < face.Length; ++j)
            {
                hull.GetPoint(face[j], out var next);
                signed += Vector3.Dot(first, Vector3.Cross(previous, next));
                previous = next;
            }
        }

        return Math.Abs(signed) / 6.0;
    }
}
