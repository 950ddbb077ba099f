/*
 * Matrix arithmetic for double2x2, with X and Y taken as rows: element-wise add and subtract, a
 * product, the Frobenius norm, the determinant, a transpose and an inverse that builds on
 * Determinant. Each method reads its inputs by in reference and returns a new value.
 */
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

// Extensions for double2x2
public static class Double2x2Ex
{
    /// <summary>
    /// This is a property, so each access builds a new all-zero matrix.
    /// </summary>
    public static double2x2 Zero => new(double2.Zero, double2.Zero);

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double2x2 Add(this in double2x2 self, in double2x2 other)
    {
        return new double2x2(self.X + other.X, self.Y + other.Y);
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double2x2 Subtract(this in double2x2 self, in double2x2 other)
    {
        return new double2x2(self.X - other.X, self.Y - other.Y);
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double2x2 Multiply(this in double2x2 self, in double2x2 other)
    {
        // Each entry is a row of self dotted with a column of other, which gives self times other.
        // For example, [[1,2],[3,4]] times [[5,6],[7,8]] gives rows (19, 22) and (43, 50).
        return new double2x2(
            new double2(other.X.X * self.X.X + other.Y.X * self.X.Y,
                                other.X.Y * self.X.X + other.Y.Y * self.X.Y),
            new double2(other.X.X * self.Y.X + other.Y.X * self.Y.Y,
                                other.X.Y * self.Y.X + other.Y.Y * self.Y.Y)
        );
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double FrobeniusNorm(this in double2x2 self)
    {
        return System.Math.Sqrt(self.X.LengthSquared() + self.Y.LengthSquared());
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double Determinant(this in double2x2 self)
    {
        // For [[1,2],[3,4]] this is 1·4 − 2·3 = −2.
        return self.X.X * self.Y.Y - self.X.Y * self.Y.X;
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double2x2 Transpose(this in double2x2 self)
    {
        return new double2x2(
            new double2(self.X.X, self.Y.X),
            new double2(self.X.Y, self.Y.Y));
    }

    /// <summary> Inverts a 2x2 matrix if its determinant is not near zero. </summary>
    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool Invert(this in double2x2 self, out double2x2 selfInv)
    {
        var determinant = Determinant(in self);

        // When the determinant falls within the MathEx.IsNearlyZero tolerance, selfInv is set to
        // Zero and false is returned, so callers must test the result before using selfInv.
        if (MathEx.IsNearlyZero(determinant))
        {
            selfInv = Zero;
            return false;
        }

        var invDet = 1.0 / determinant;
        // The adjugate over the determinant: the diagonal entries swap and the off-diagonal
        // entries are negated. For [[1,2],[3,4]], invDet is −0.5, giving rows (−2, 1) and (1.5,
        // −0.5).
        selfInv = new double2x2(
            new double2(invDet * self.Y.Y, invDet * -self.X.Y),
            new double2(invDet * -self.Y.X, invDet * self.X.X));

        return true;
    }
}
