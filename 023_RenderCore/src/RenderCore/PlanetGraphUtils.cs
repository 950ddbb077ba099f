using Ellatix.Numerics;

namespace RenderCore;

/// <summary>
/// Builds the grid graph of a planet's cube: six faces of a [-1,1] cube, each a square grid, the
/// -Z face refined around its centre by nested levels as the subdivisions give them.
/// </summary>
public static class PlanetGraphUtils
{
    /// <summary>
    /// Subdivision 0 sets the base grid (Offset is half its resolution). Each later level takes the
    /// square of 2·Offset cells at the centre of the level before it (Offset counts that level's
    /// cells) and multiplies its resolution by Ratio; a level as wide as the one before refines
    /// that whole region. snapDistance is the spacing of the finest cells at the -Z pole, on the
    /// unit sphere the cube is mapped to.
    /// </summary>
    public static void CreatedSubdividedPlanetGraph(GridMeshGraph graph, ReadOnlySpan<MeshGenerator.Subdivision> subdivisions, out float snapDistance)
    {
        HalfEdgeMeshUtils.CreateCube(graph);

        int baseResolution = subdivisions[0].Offset * 2;
        FaceId detailFace = FaceId.Empty;
        for (int i = 0; i < graph.Faces.Count; i++)
        {
            var face = new FaceId(i);
            HalfEdgeMeshUtils.GetFaceTransform(graph, face, out _, out float3 right, out float3 up);
            GridMeshGraphUtils.SetupFaceAsGrid(graph, face, new int2(baseResolution), up, right);
            if (HalfEdgeMeshUtils.GetFaceCentre(graph, face).Z < -0.5f)
                detailFace = face;
        }

        // The cube spans 2 units, so a base cell is 2 / baseResolution wide.
        float cellSize = 2.0f / baseResolution;
        int resolution = baseResolution;
        for (int level = 1; level < subdivisions.Length; level++)
        {
            int width = Math.Min(subdivisions[level].Offset * 2, resolution);
            int start = (resolution - width) / 2;
            if (start > 0)
                detailFace = IsolateCentre(graph, detailFace, start, width);

            GridMeshGraphUtils.SubdivideFaceGrid(graph, detailFace, subdivisions[level].Ratio);
            resolution = width * subdivisions[level].Ratio;
            cellSize /= subdivisions[level].Ratio;
        }

        var pole = double3.Normalize(MeshGenerator.CubeToSphere(new double3(0.0, 0.0, -1.0)));
        var next = double3.Normalize(MeshGenerator.CubeToSphere(new double3(cellSize, 0.0, -1.0)));
        snapDistance = (float)double3.Distance(pole, next);
    }

    /// <summary>
    /// Splits the square face into columns and rows so the cells [start, start + width) on both
    /// axes become a face of their own, which is returned.
    /// </summary>
    private static FaceId IsolateCentre(GridMeshGraph graph, FaceId face, int start, int width)
    {
        // SplitFaceRight keeps the left columns and returns the rest; SplitFaceUp keeps the bottom
        // rows and returns the rest.
        var column = GridMeshGraphUtils.SplitFaceRight(graph, face, start);
        GridMeshGraphUtils.SplitFaceRight(graph, column, width);
        var centre = GridMeshGraphUtils.SplitFaceUp(graph, column, start);
        GridMeshGraphUtils.SplitFaceUp(graph, centre, width);
        return centre;
    }
}
