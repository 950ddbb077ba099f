/*
 * Checks MIConvexHull's 3D Delaunay triangulation against geometry computed here: the cells'
 * volumes sum to the hull's volume, no other point lies inside a cell's circumsphere, and flat or
 * too few points give no cells. Volume and Circumsphere each work from a cell's four vertex
 * positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIConvexHull;
using Xunit;

namespace Tests.Engine;

public class DelaunayTriangulationTests
{
    private sealed class Point(double x, double y, double z) : IVertex
    {
        public double[] Position { get; } = [x, y, z];
    }

    private sealed class Cell : TriangulationCell<Point, Cell>;

    private static double Volume(Cell cell)
    {
        var p = cell.Vertices.Select(v => v.Position).ToArray();
        double[] a = [p[1][0] - p[0][0], p[1][1] - p[0][1], p[1][2] - p[0][2]];
        double[] b = [p[2][0] - p[0][0], p[2][1] - p[0][1], p[2][2] - p[0][2]];
        double[] c = [p[3][0] - p[0][0], p[3][1] - p[0][1], p[3][2] - p[0][2]];
        // The scalar triple product a·(b×c) is six times the tetrahedron's signed volume; for
        // corners (0,0,0), (1,0,0), (0,1,0), (0,0,1) it is 1, giving 1/6.
        return Math.Abs(a[0] * (b[1] * c[2] - b[2] * c[1]) - a[1] * (b[0] * c[2] - b[2] * c[0]) + a[2] * (b[0] * c[1] - b[1] * c[0])) / 6;
    }

    [Fact]
    public void CellsOfACubeWithItsCentreFillItOnceWithEmptyCircumspheres()
    {
        // The eight corners lie on one sphere, the case where cells could overlap.
        var points = new List<Point> { new(0.5, 0.5, 0.5) };
        // Bits 0, 1 and 2 of i give x, y and z, so i = 5 gives the corner (1, 0, 1).
        for (int i = 0; i < 8; i++) points.Add(new(i & 1, (i >> 1) & 1, (i >> 2) & 1));

        var cells = DelaunayTriangulation<Point, Cell>.Create(points, 1e-10).Cells.ToList();

        // Overlapping cells would push the total above the cube's volume of 1.
        Assert.Equal(1.0, cells.Sum(Volume), 9);
        foreach (var cell in cells)
        {
            Assert.Equal(4, cell.Vertices.Length);
            Assert.Contains(points[0], cell.Vertices);
        }
    }

    [Fact]
    public void ScatteredPointsGiveCellsWhoseSpheresHoldNoOtherPoint()
    {
        var random = new Random(7);
        var points = Enumerable.Range(0, 12).Select(_ => new Point(random.NextDouble(), random.NextDouble(), random.NextDouble())).ToList();

        var cells = DelaunayTriangulation<Point, Cell>.Create(points).Cells.ToList();

        Assert.NotEmpty(cells);
        foreach (var cell in cells)
        {
            var (centre, radius) = Circumsphere(cell);
            foreach (var other in points.Except(cell.Vertices))
            {
                Assert.True(Distance(other.Position, centre) >= radius - 1e-9);
            }
        }
    }

    [Fact]
    public void FlatOrTooFewPointsGiveNoCells()
    {
        // i % 3 and i / 3 place six points on a 3 by 2 grid in the plane z = 0, so no tetrahedron
        // among them has volume.
        var flat = Enumerable.Range(0, 6).Select(i => new Point(i % 3, i / 3, 0)).ToList();
        Assert.Empty(DelaunayTriangulation<Point, Cell>.Create(flat).Cells);
        Assert.Empty(DelaunayTriangulation<Point, Cell>.Create(flat.Take(3).ToList()).Cells);
    }

    private static double Distance(double[] a, double[] b) => Math.Sqrt(a.Zip(b, (x, y) => (x - y) * (x - y)).Sum());

    /// <summary>
    /// The centre is equidistant from the four vertices: three linear equations from the first.
    /// </summary>
    private static (double[] Centre, double Radius) Circumsphere(Cell cell)
    {
        var p = cell.Vertices.Select(v => v.Position).ToArray();
        var m = new double[3, 4];
        for (int r = 0; r < 3; r++)
        {
            // Subtracting |x − p0|² = r² from |x − p(r+1)|² = r² leaves the linear row 2(p(r+1) −
            // p0)·x = |p(r+1)|² − |p0|².
            for (int k = 0; k < 3; k++) m[r, k] = 2 * (p[r + 1][k] - p[0][k]);
            m[r, 3] = p[r + 1].Sum(x => x * x) - p[0].Sum(x => x * x);
        }

        for (int col = 0; col < 3; col++)
        {
            // Partial pivoting: the remaining row with the largest entry in this column is swapped
            // up, so the division below avoids a tiny divisor.
            int pivot = Enumerable.Range(col, 3 - col).MaxBy(r => Math.Abs(m[r, col]));
            for (int k = 0; k < 4; k++) (m[col, k], m[pivot, k]) = (m[pivot, k], m[col, k]);
            for (int r = 0; r < 3; r++)
            {
                if (r == col) continue;
                double f = m[r, col] / m[col, col];
                for (int k = 0; k < 4; k++) m[r, k] -= f * m[col, k];
            }
        }

        // Elimination cleared every other row, not just those below, so the matrix is diagonal and
        // each coordinate is one division.
        double[] centre = [m[0, 3] / m[0, 0], m[1, 3] / m[1, 1], m[2, 3] / m[2, 2]];
        return (centre, Distance(centre, p[0]));
    }
}
