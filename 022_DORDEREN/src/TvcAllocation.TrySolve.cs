using System;
using Ellatix.Numerics;

namespace DORDEREN;

public static partial class TvcAllocation
{
    /// <summary>
    /// Weighted minimum-norm angle step toward a torque: with W the per-axis weights (zero for a
    /// frozen axis), the step is W Jᵀ (J W Jᵀ + λI)⁻¹ τ, the damping λ a small share of the
    /// matrix's trace keeping it invertible when the gimbals cannot torque about some axis.
    /// False when no axis is free or the system cannot be solved.
    /// </summary>
    static bool TrySolve(ReadOnlySpan<float2> weights, ReadOnlySpan<float3> jacobianColumns, float3 torque, Span<float2> step)
    {
        step.Clear();

        // M = J W Jᵀ, a symmetric 3×3 matrix accumulated from the weighted columns.
        double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
        var anyFree = false;
        for (var engine = 0; engine < weights.Length; engine++)
        {
            for (var axis = 0; axis < 2; axis++)
            {
                var weight = axis == 0 ? weights[engine].X : weights[engine].Y;
                if (!(weight > 0f))
                    continue;

                anyFree = true;
                var c = jacobianColumns[2 * engine + axis];
                xx += weight * c.X * c.X;
                xy += weight * c.X * c.Y;
                xz += weight * c.X * c.Z;
                yy += weight * c.Y * c.Y;
                yz += weight * c.Y * c.Z;
                zz += weight * c.Z * c.Z;
            }
        }

        if (!anyFree)
            return false;

        var trace = xx + yy + zz;
        if (!(trace > 0.0) || !double.IsFinite(trace))
            return false;

        var damping = SOLVE_DAMPING * trace;
        xx += damping;
        yy += damping;
        zz += damping;

        // y = M⁻¹ τ by the adjugate.
        var a00 = yy * zz - yz * yz;
        var a01 = xz * yz - xy * zz;
        var a02 = xy * yz - xz * yy;
        var a11 = xx * zz - xz * xz;
        var a12 = xy * xz - xx * yz;
        var a22 = xx * yy - xy * xy;
        var determinant = xx * a00 + xy * a01 + xz * a02;
        if (!(Math.Abs(determinant) > 0.0) || !double.IsFinite(determinant))
            return false;

        var inverse = 1.0 / determinant;
        var yX = (a00 * torque.X + a01 * torque.Y + a02 * torque.Z) * inverse;
        var yY = (a01 * torque.X + a11 * torque.Y + a12 * torque.Z) * inverse;
        var yZ = (a02 * torque.X + a12 * torque.Y + a22 * torque.Z) * inverse;

        for (var engine = 0; engine < weights.Length; engine++)
        {
            var columnY = jacobianColumns[2 * engine];
            var columnZ = jacobianColumns[2 * engine + 1];
            step[engine] = new float2(
                (float)(weights[engine].X * (columnY.X * yX + columnY.Y * yY + columnY.Z * yZ)),
                (float)(weights[engine].Y * (columnZ.X * yX + columnZ.Y * yY + columnZ.Z * yZ)));
        }

        return true;
    }
}
