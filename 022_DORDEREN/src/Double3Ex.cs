/*
 * Extension and static helpers for double3: normalization, zero, NaN and finiteness tests, length
 * clamping, projection, orthogonal directions and bases, and transforms by row-vector matrices,
 * quaternions and BepuUtilities types. Several build on each other: Exclude subtracts Project,
 * ClampLength and GetAnyOrthogonalDirection use Normalized, and the Symmetric3x3 transform passes
 * through ToBepu and FromBepu, so it runs in float precision.
 */
using System;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Standalone helpers for <see cref="double3"/>
/// </summary>
public static class Double3Ex
{
    public static double3 Zero => new double3(0.0);

    public static double3 One => new double3(1.0);

    public static double3 NaN => new double3(double.NaN);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 Normalized(this double3 vector) => double3.Normalize(vector);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 NormalizeOrZero(this double3 vector) => double3.NormalizeOrZero(vector);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static (double3 direction, double length) DirectionAndLength(this double3 vector)
    {
        var length = vector.Length();

        // A near-zero length returns UnitX as the direction instead of dividing by a tiny length,
        // while still reporting the real length; Float3Ex returns a zero direction in the same
        // case.
        if (MathEx.IsNearlyZero(length))
        {
            return (double3.UnitX, length);
        }

        return (vector / length, length);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 ClampLength(double3 vector, double maxLength)
    {
        // Compares squared lengths to avoid a square root: (3, 4, 0) with maxLength 2 gives 25 >
        // 4, so the result is (0.6, 0.8, 0) * 2 = (1.2, 1.6, 0).
        if (vector.LengthSquared() > maxLength * maxLength)
            return Normalized(vector) * maxLength;

        return vector;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsExactlyZero(this double3 v) => v.LengthSquared() == 0.0;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNearlyZero(this double3 v, double epsilon = 2.220446049250313e-16) => v.LengthSquared() < epsilon;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNaN(this double3 v) => double.IsNaN(v.X) || double.IsNaN(v.Y) || double.IsNaN(v.Z);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsFinite(this double3 v) => double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z);

    /// <summary>
    /// Plain IEEE division, so a zero component yields an infinity rather than an exception.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 Reciprocal(this double3 v) => new double3(1 / v.X, 1 / v.Y, 1 / v.Z);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 Hadamard(this double3 lhs, double3 rhs) => new double3(lhs.X * rhs.X, lhs.Y * rhs.Y, lhs.Z * rhs.Z);
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static System.Numerics.Vector3 ToBepu(this double3 self) => new System.Numerics.Vector3((float)self.X, (float)self.Y, (float)self.Z);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 FromBepu(System.Numerics.Vector3 val) => new double3(val.X, val.Y, val.Z);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 Transform(this double3 position, float4x4 matrix)
    {
        // Treats position as a row vector with w = 1: the upper 3x3 block rotates and scales,
        // M41..M43 add translation, and the fourth column is ignored, so no perspective divide
        // happens.
        return new double3(
            position.X * matrix.M11 + position.Y * matrix.M21 + position.Z * matrix.M31 + matrix.M41,
            position.X * matrix.M12 + position.Y * matrix.M22 + position.Z * matrix.M32 + matrix.M42,
            position.X * matrix.M13 + position.Y * matrix.M23 + position.Z * matrix.M33 + matrix.M43);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 Transform(this double3 position, float3x3 matrix)
    {
        return new double3(
            position.X * matrix.X.X + position.Y * matrix.Y.X + position.Z * matrix.Z.X,
            position.X * matrix.X.Y + position.Y * matrix.Y.Y + position.Z * matrix.Z.Y,
            position.X * matrix.X.Z + position.Y * matrix.Y.Z + position.Z * matrix.Z.Z);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 Transform(this double3 position, double4x4 matrix)
    {
        return new double3(
            position.X * matrix.M11 + position.Y * matrix.M21 + position.Z * matrix.M31 + matrix.M41,
            position.X * matrix.M12 + position.Y * matrix.M22 + position.Z * matrix.M32 + matrix.M42,
            position.X * matrix.M13 + position.Y * matrix.M23 + position.Z * matrix.M33 + matrix.M43);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 Transform(this double3 value, doubleQuat rotation)
    {
        // Doubled components let the products below form the quaternion's rotation matrix
        // directly; the 1 - yy - zz style diagonal is a pure rotation only for a unit quaternion.
        var x = rotation.X + rotation.X;
        var y = rotation.Y + rotation.Y;
        var z = rotation.Z + rotation.Z;
        var wx = rotation.W * x;
        var wy = rotation.W * y;
        var wz = rotation.W * z;
        var xx = rotation.X * x;
        var xy = rotation.X * y;
        var xz = rotation.X * z;
        var yy = rotation.Y * y;
        var yz = rotation.Y * z;
        var zz = rotation.Z * z;

        // Example: a 90 degree turn about Z, (0, 0, √½, √½), gives wz = zz = 1, so (1, 0, 0) maps
        // to (0, 1, 0).
        return new double3(
            value.X * (1.0 - yy - zz) + value.Y * (xy - wz) + value.Z * (xz + wy),
            value.X * (xy + wz) + value.Y * (1.0 - xx - zz) + value.Z * (yz - wx),
            value.X * (xz - wy) + value.Y * (yz + wx) + value.Z * (1.0 - xx - yy));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 Transform(this double3 value, in BepuUtilities.Symmetric3x3 rotation)
    {
        // Runs in float: the input is narrowed by ToBepu and the result widened back by FromBepu.
        BepuUtilities.Symmetric3x3.TransformWithoutOverlap(value.ToBepu(), in rotation, out var res);
        return FromBepu(res);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]

    public static double3 Lerp(double3 startPos, double3 endPos, double time)
    {
        return new double3(
            MathEx.Lerp(startPos.X, endPos.X, time),
            MathEx.Lerp(startPos.Y, endPos.Y, time),
            MathEx.Lerp(startPos.Z, endPos.Z, time)
        );
    }

    /// <summary>
    /// Projects a vector onto another vector.
    /// </summary>
    /// <param name="vector">The vector to project.</param>
    /// <param name="onNormal">Normal that we want to project onto. Magnitude does not matter.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 Project(this double3 vector, double3 onNormal)
    {
        var sqrMag = double3.Dot(onNormal, onNormal);

        // A normal whose squared length is below float.Epsilon yields zero instead of dividing by
        // almost nothing.
        if (sqrMag < float.Epsilon)
            return double3.Zero;

        // Example: (2, 3, 0) onto (0, 5, 0) gives dot 15 over squared length 25, so (0, 5, 0) *
        // 0.6 = (0, 3, 0).
        return onNormal * double3.Dot(vector, onNormal) / sqrMag;
    }

    /// <summary>
    /// Remove component of one vector from another.
    /// </summary>
    /// <param name="excludeThis">The component of this vector will be removed from "fromThat"</param>
    /// <param name="fromThat">The component of "excludeThis" along this vector will be removed, producing the result.</param>
    /// <returns>Component of "from" that is orthogonal to "excludeThis".</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 Exclude(double3 excludeThis, double3 fromThat)
    {
        // Example: excluding (0, 1, 0) from (2, 3, 0) subtracts the projection (0, 3, 0), leaving
        // (2, 0, 0).
        return fromThat - Project(fromThat, excludeThis);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double GetAbsoluteLargestElement(double3 vector)
    {
        var x = Math.Abs(vector.X);
        var y = Math.Abs(vector.Y);
        var z = Math.Abs(vector.Z);

        // Returns the largest absolute value, not the component's index or sign: (-5, 2, 3) gives
        // 5.
        return x > y ? x > z ? x : z : y > z ? y : z;
    }

    /// <summary>
    /// Returns any unit-length vector that is orthogonal to the input.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 GetAnyOrthogonalDirection(this double3 vector)
    {
        // The cross with UnitX is zero when the input is parallel to X, so the UnitY fallback
        // takes over: (1, 0, 0) gives (0, 0, 1).
        var v1 = double3.Cross(vector, double3.UnitX).NormalizeOrZero();

        if (v1.IsNearlyZero())
        {
            return double3.Cross(vector, double3.UnitY).Normalized();
        }

        return v1;
    }

    /// <summary>
    /// Builds an orthonormal basis given a normalized normal vector.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void GetOrthonormalBasis(this double3 normal, out double3 outBasis1, out double3 outBasis2)
    {
        //Generate two vectors basis1 and basis2 which are normal to normalizedZ.
        //Protect against a badly behaved normalizedZ.
        var sign = double.CopySign(1, normal.Z);
        // sign takes normal.Z's sign, with -0.0 giving -1, so sign + normal.Z has magnitude at
        // least 1 for a unit normal and a stays bounded even at normal.Z = -1.
        var a = -1 / (sign + normal.Z);
        var b = normal.X * normal.Y * a;
        // Example: normal (0, 0, 1) gives sign 1, a = -0.5, b = 0, so the bases are (1, 0, 0) and
        // (0, 1, 0); (0, 0, -1) gives (1, 0, 0) and (0, -1, 0). The input must be unit length for
        // the results to be orthonormal.
        outBasis1 = new double3(1 + sign * normal.X * normal.X * a, sign * b, -sign * normal.X);
        outBasis2 = new double3(b, sign + normal.Y * normal.Y * a, -normal.Y);
    }
}
