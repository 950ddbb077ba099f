/*
 * Builds a grid mesh graph, subdivides it into a planet with the given ratio and offset pairs,
 * turns it into an indexed triangle mesh and checks three things: the triangle count, that the
 * surface is closed and consistently wound, and that the returned snap distance lies within the
 * finest cell spacing.
 */
using System.Collections.Generic;
using Ellatix;
using Ellatix.Collections;
using Ellatix.Numerics;
using Ellatix.Render.Mesh;
using RenderCore;
using Xunit;

namespace Tests.Engine;

public class PlanetGraphTests
{
    [Theory]
    [InlineData(new[] { 1, 4 }, 768)]
    [InlineData(new[] { 1, 4, 4, 2 }, 1296)]
    [InlineData(new[] { 1, 8, 2, 2, 2, 1 }, 3216)]
    public void PlanetCubeIsClosedAndRefinedAtTheMinusZCentre(int[] ratioOffsetPairs, int triangles)
    {
        // Pairs are read as (ratio, offset); for { 1, 4, 4, 2 } this gives two subdivisions, ratio
        // 1 offset 4, then ratio 4 offset 2.
        var subdivisions = new MeshGenerator.Subdivision[ratioOffsetPairs.Length / 2];
        for (int i = 0; i < subdivisions.Length; i++)
            subdivisions[i] = new MeshGenerator.Subdivision { Ratio = ratioOffsetPairs[2 * i], Offset = ratioOffsetPairs[2 * i + 1] };

        var graph = new GridMeshGraph(64, 128, 16);
        PlanetGraphUtils.CreatedSubdividedPlanetGraph(graph, subdivisions, out var snapDistance);
        var positions = new NativeStrideList(ByteSize.Of<float3>(), default);
        var indices = new NativeStrideList(ByteSize.Of<uint>(), default);
        var mesh = new ProcGenMesh(positions, indices, null, null);
        HalfEdgeGridMeshUtils.CreateMeshFromGridMeshGraph(in mesh, graph);

        var index = indices.AsSpan<uint>();
        Assert.Equal(triangles, index.Length / 3);

        // Every edge is shared by exactly two triangles, walked in opposite directions.
        var edges = new HashSet<(uint, uint)>();
        for (int t = 0; t < index.Length; t += 3)
            for (int e = 0; e < 3; e++)
                Assert.True(edges.Add((index[t + e], index[t + (e + 1) % 3])));
        foreach (var (a, b) in edges)
            Assert.Contains((b, a), edges);

        // The finest cells sit at the -Z pole: the snap distance is their spacing on the sphere.
        float finest = 2.0f / (subdivisions[0].Offset * 2);
        // For { 1, 4, 4, 2 }: 2 / (4 * 2) = 0.25, then 0.25 / 4 = 0.0625, so the snap distance
        // must lie in 0.03125..0.0625.
        for (int i = 1; i < subdivisions.Length; i++)
            finest /= subdivisions[i].Ratio;
        Assert.InRange(snapDistance, finest * 0.5f, finest);
    }
}
