/*
 * Extension helpers for double2 that read a double2x2 as rows X then Y: zero tests on squared
 * length, outer and dot products, and vector-matrix products on either side.
 */
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Standalone helpers for <see cref="double2"/>
/// </summary>
public static class Double2Ex
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsExactlyZero(this double2 v) => v.LengthSquared() == 0.0;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNearlyZero(this double2 v, double epsilon = 2.220446049250313e-16) => v.LengthSquared() < epsilon;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double2x2 MultiplyAsColumnWithRow(this in double2 col, in double2 row)
    {
        // Outer product whose row i is col's i-th component times row: col (1, 2) and row (3, 4)
        // give rows (3, 4) and (6, 8).
        return new double2x2(col.X * row, col.Y * row);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double MultiplyAsRowWithColumn(this in double2 row, in double2 col)
    {
        return row.X * col.X + row.Y * col.Y;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double2 MultiplyAsRow(this in double2 vector, in double2x2 matrix)
    {
        return new double2(
            vector.X * matrix.X.X + vector.Y * matrix.Y.X,
            vector.X * matrix.X.Y + vector.Y * matrix.Y.Y);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double2 MultiplyAsColumn(this in double2 vector, in double2x2 matrix)
    {
        // Dots vector with each matrix row, so this is the matrix times a column vector, whereas
        // MultiplyAsRow combines the rows weighted by the vector.
        return new double2(
            vector.X * matrix.X.X + vector.Y * matrix.X.Y,
            vector.X * matrix.Y.X + vector.Y * matrix.Y.Y);
    }
}
