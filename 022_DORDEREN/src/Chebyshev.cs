/*
 * Builds and caches, per N, an (N+1)-square matrix that turns function values at the N+1 points
 * cos(πk/N) into Chebyshev series coefficients, then applies it as a matrix-vector product. GetIjk
 * builds a table once per N and shares it, and ApplyIjk takes that table with a node-value span
 * and writes one coefficient per row.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace DORDEREN;

public static class Chebyshev
{
    public static class Cache
    {
        // Shared, read-only IJK coefficient table cache, keyed on N.
        // Returned arrays must be treated as immutable by all callers (no writes, no in-place scaling).
        static readonly ConcurrentDictionary<int, double[,]> IjkByN = new();

        /// <summary>
        /// Racing first calls for one N may each build a table, yet all callers receive the one
        /// stored instance.
        /// </summary>
        public static double[,] GetIjk(int N) => IjkByN.GetOrAdd(N, BuildIjk);

        static double[,] BuildIjk(int N)
        {
            if (N < 1)
            {
                return new double[,] { { 1.0 } };
            }

            int dim = N + 1;
            double[,] ijk = new double[dim, dim];
            double lead = 2.0 / N;
            double[] cosines = new double[dim];
            for (int k = 0; k <= N; k++)
            {
                cosines[k] = Math.Cos(Math.PI * k / N);
            }

            for (int i = 0; i <= N; i++)
            {
                double edgeI = (i == 0 || i == N) ? 2.0 : 1.0;
                double iTerm = 1.0 / edgeI;
                const double jPlusEdgeJ = 1.0;
                for (int j = 0; j <= N; j++)
                {
                    double edgeJ = (j == 0 || j == N) ? 2.0 : 1.0;
                    double jTerm = 1.0 / edgeJ;
                    ijk[j, i] = lead * jTerm * iTerm * jPlusEdgeJ;
                }
            }

            // Entry [l, k] becomes (2/N)·T_l(cos(πk/N)), halved once for each of l and k that sits
            // at 0 or N; for N = 2, [2, 1] = 1·0.5·1·T_2(0) = -0.5.
            for (int k = 0; k <= N; k++)
            {
                double edgeK = (k == 0 || k == N) ? 2.0 : 1.0;
                double kTerm = 1.0 / edgeK;
                double axisCos = cosines[k];
                double t0 = 1.0;
                double t1 = 1.0;
                for (int l = 0; l <= N; l++)
                {
                    double edgeL = (l == 0 || l == N) ? 2.0 : 1.0;
                    double lTerm = 1.0 / edgeL;
                    ijk[l, k] = lead * lTerm * kTerm * t1;
                    if (l < N)
                    {
                        // Walks the recurrence T_{l+1} = 2x·T_l − T_{l−1} with T_0 = 1 and T_1 =
                        // x, so t1 holds T_l on each pass.
                        double tNext = l == 0 ? axisCos : (2.0 * axisCos * t1 - t0);
                        t0 = t1;
                        t1 = tNext;
                    }
                }
            }

            return ijk;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ApplyIjk(ReadOnlySpan<double> fNodes, Span<double> aCoeffs, double[,] ijk)
        {
            int I = ijk.GetLength(0);
            int N = ijk.GetLength(1);
            // Rows give the coefficient count and columns the node count, so a BuildIjk table
            // needs both spans of length N+1.
            if ((uint)fNodes.Length != (uint)N || (uint)aCoeffs.Length != (uint)I)
            {
                throw new ArgumentException("dimension mismatch for IJK application.");
            }

            for (int k = 0; k < I; k++)
            {
                double acc = 0.0;
                for (int l = 0; l < N; l++)
                {
                    acc += ijk[k, l] * fNodes[l];
                }

                aCoeffs[k] = acc;
            }
        }
    }
}
