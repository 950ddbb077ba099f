using Ellatix.Numerics;

namespace RenderCore.Utilities;

public static class PlanetGraphUtils
{
    /// <summary>
    /// Index of the -Z face among the six faces HalfEdgeMeshUtils.CreateCube makes, in its order.
    /// The detail rings are centred on it, as in MeshGenerator.GenerateSubdividedPlanetMesh.
    /// </summary>
    private const int DETAIL_FACE = 5;

    /// <summary>
    /// Builds the planet's cube graph on the [-1, 1] cube: every face a grid of 2 ×
    /// subdivisions[0].Offset cells, then, on the -Z face, one nested square per further
    /// subdivision. Each square is subdivisions[i].Offset cells of the enclosing grid on either
    /// side of the face centre, split off the enclosing face and refined by subdivisions[i].Ratio.
    /// A square wider than its face takes the whole face. snapDistance is the length of one
    /// innermost cell at the centre of the -Z face once mapped onto the unit sphere.
    /// </summary>
    public static void CreatedSubdividedPlanetGraph(GridMeshGraph graph, MeshGenerator.Subdivision[] subdivisions, out float snapDistance)
    {
        HalfEdgeMeshUtils.CreateCube(graph);

        var resolution = 2 * subdivisions[0].Offset;
        for (var i = 0; i < graph.Faces.Count; i++)
        {
            var faceId = new FaceId(i);
            var center = float3.Zero;
            var corners = graph.EnumerateEdgeLoops(faceId);
            while (corners.MoveNext())
                center += graph.GetNodePosition(corners.Current);
            MeshGenerator.GetRightUp(-float3.Normalize(center), out var right, out var up);
            GridMeshGraphUtils.SetupFaceAsGrid(graph, faceId, new int2(resolution), up, right);
        }

        var detailFace = new FaceId(DETAIL_FACE);
        var cellSize = 2f / resolution;
        for (var i = 1; i < subdivisions.Length; i++)
        {
            var halfWidth = Math.Min(subdivisions[i].Offset, resolution / 2);
            var border = resolution / 2 - halfWidth;
            if (border > 0)
            {
                // Columns: left border | centre | right border; then rows of the centre column:
                // top border | centre | bottom border. Each split keeps the first part in the face
                // it is given and returns the rest.
                var centreColumn = GridMeshGraphUtils.SplitFaceRight(graph, detailFace, border);
                GridMeshGraphUtils.SplitFaceRight(graph, centreColumn, 2 * halfWidth);
                var lowerRows = GridMeshGraphUtils.SplitFaceUp(graph, centreColumn, border);
                GridMeshGraphUtils.SplitFaceUp(graph, lowerRows, 2 * halfWidth);
                detailFace = lowerRows;
            }

            GridMeshGraphUtils.SubdivideFaceGrid(graph, detailFace, subdivisions[i].Ratio);
            resolution = 2 * halfWidth * subdivisions[i].Ratio;
            cellSize /= subdivisions[i].Ratio;
        }

        var centre = double3.Normalize(MeshGenerator.CubeToSphere(new double3(0, 0, -1)));
        var next = double3.Normalize(MeshGenerator.CubeToSphere(new double3(cellSize, 0, -1)));
        snapDistance = (float)(next - centre).Length();
    }
}
