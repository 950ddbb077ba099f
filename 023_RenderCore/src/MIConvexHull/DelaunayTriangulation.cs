using System;
using System.Collections.Generic;

namespace MIConvexHull
{
    /// <summary>
    /// Delaunay triangulation of points in any dimension: the cells whose circumscribed spheres hold
    /// no other point. It is found as the lower convex hull of the points lifted onto the paraboloid
    /// h = |x|², each simplex of d + 1 points being a cell when every other lifted point lies above
    /// the hyperplane through its own. Points on a common sphere are split by raising each lifted
    /// point by a distinct, vanishing amount, so the cells never overlap.
    /// </summary>
    public sealed class DelaunayTriangulation<TVertex, TCell> : ITriangulation<TVertex, TCell>
        where TVertex : IVertex
        where TCell : TriangulationCell<TVertex, TCell>, new()
    {
        private DelaunayTriangulation(List<TCell> cells)
        {
            Cells = cells;
        }

        public IEnumerable<TCell> Cells { get; }

        /// <summary>
        /// Simplices whose points lie within planeDistanceTolerance of a common hyperplane (relative
        /// to the size of the point set) are flat and make no cell.
        /// </summary>
        public static DelaunayTriangulation<TVertex, TCell> Create(IList<TVertex> data, double planeDistanceTolerance = Constants.DefaultPlaneDistanceTolerance)
        {
            var cells = new List<TCell>();
            if (data.Count == 0)
            {
                return new DelaunayTriangulation<TVertex, TCell>(cells);
            }

            int dimension = data[0].Position.Length;
            int count = data.Count;
            if (count < dimension + 1)
            {
                return new DelaunayTriangulation<TVertex, TCell>(cells);
            }

            // Centred and scaled to unit size, so the tolerances do not depend on where or how
            // large the point set is.
            var centre = new double[dimension];
            foreach (var vertex in data)
            {
                for (int k = 0; k < dimension; k++) centre[k] += vertex.Position[k] / count;
            }

            double scale = 0;
            foreach (var vertex in data)
            {
                for (int k = 0; k < dimension; k++) scale = Math.Max(scale, Math.Abs(vertex.Position[k] - centre[k]));
            }

            if (scale == 0)
            {
                return new DelaunayTriangulation<TVertex, TCell>(cells);
            }

            // Lifted points: the coordinates, then the height.
            var lifted = new double[count][];
            for (int i = 0; i < count; i++)
            {
                lifted[i] = new double[dimension + 1];
                double height = 0;
                for (int k = 0; k < dimension; k++)
                {
                    double x = (data[i].Position[k] - centre[k]) / scale;
                    lifted[i][k] = x;
                    height += x * x;
                }

                lifted[i][dimension] = height + Perturbation * Scatter(i);
            }

            var simplex = new int[dimension + 1];
            ForEachSubset(count, simplex, 0, 0, () =>
            {
                if (!TryHyperplane(lifted, simplex, dimension, planeDistanceTolerance, out var coefficients))
                {
                    return;
                }

                for (int j = 0; j < count; j++)
                {
                    if (Array.IndexOf(simplex, j) >= 0) continue;
                    if (HeightAbove(lifted[j], coefficients, dimension) < 0) return;
                }

                var vertices = new TVertex[dimension + 1];
                for (int k = 0; k <= dimension; k++) vertices[k] = data[simplex[k]];
                cells.Add(new TCell { Vertices = vertices });
            });

            return new DelaunayTriangulation<TVertex, TCell>(cells);
        }

        /// <summary>
        /// Far above rounding noise and far below the height differences of distinct points.
        /// </summary>
        private const double Perturbation = 1e-9;

        /// <summary>
        /// A fixed value in [0, 1) that is not an affine function of the index, so no symmetry of
        /// the input (a square's corners, say) leaves a tie unbroken.
        /// </summary>
        private static double Scatter(int index)
        {
            // SplitMix64's finaliser: every input bit reaches every output bit.
            ulong z = (ulong)index + 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            z ^= z >> 31;
            return (z >> 11) * (1.0 / (1UL << 53));
        }

        private static void ForEachSubset(int count, int[] subset, int start, int depth, Action visit)
        {
            if (depth == subset.Length)
            {
                visit();
                return;
            }

            for (int i = start; i <= count - (subset.Length - depth); i++)
            {
                subset[depth] = i;
                ForEachSubset(count, subset, i + 1, depth + 1, visit);
            }
        }

        /// <summary>
        /// The hyperplane h = a·x + b through the simplex's lifted points, as [a, b]; false when the
        /// simplex is flat.
        /// </summary>
        private static bool TryHyperplane(double[][] lifted, int[] simplex, int dimension, double tolerance, out double[] coefficients)
        {
            int n = dimension + 1;
            var matrix = new double[n, n + 1];
            for (int row = 0; row < n; row++)
            {
                var point = lifted[simplex[row]];
                for (int k = 0; k < dimension; k++) matrix[row, k] = point[k];
                matrix[row, dimension] = 1;
                matrix[row, n] = point[dimension];
            }

            coefficients = new double[n];
            // Gaussian elimination with partial pivoting; the product of the pivots is the
            // determinant, d! times the simplex's volume.
            double determinant = 1;
            for (int column = 0; column < n; column++)
            {
                int pivot = column;
                for (int row = column + 1; row < n; row++)
                {
                    if (Math.Abs(matrix[row, column]) > Math.Abs(matrix[pivot, column])) pivot = row;
                }

                if (matrix[pivot, column] == 0) return false;
                determinant *= matrix[pivot, column];

                if (pivot != column)
                {
                    for (int k = 0; k <= n; k++) (matrix[pivot, k], matrix[column, k]) = (matrix[column, k], matrix[pivot, k]);
                }

                for (int row = column + 1; row < n; row++)
                {
                    double factor = matrix[row, column] / matrix[column, column];
                    for (int k = column; k <= n; k++) matrix[row, k] -= factor * matrix[column, k];
                }
            }

            if (Math.Abs(determinant) <= tolerance) return false;

            for (int row = n - 1; row >= 0; row--)
            {
                double sum = matrix[row, n];
                for (int k = row + 1; k < n; k++) sum -= matrix[row, k] * coefficients[k];
                coefficients[row] = sum / matrix[row, row];
            }

            return true;
        }

        private static double HeightAbove(double[] point, double[] coefficients, int dimension)
        {
            double planeHeight = coefficients[dimension];
            for (int k = 0; k < dimension; k++) planeHeight += coefficients[k] * point[k];
            return point[dimension] - planeHeight;
        }
    }
}
