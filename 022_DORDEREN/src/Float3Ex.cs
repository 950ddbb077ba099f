/*
 * Float counterparts of the double3 helpers: normalization, zero, NaN and finiteness tests,
 * row-vector matrix and quaternion transforms, conversion to and from System.Numerics.Vector3 for
 * BepuUtilities, orthogonal directions and bases, and lerp. Conversions here copy components
 * without narrowing, so the Symmetric3x3 transform loses nothing beyond float precision itself.
 */
using System;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Standalone helpers for <see cref="float3"/>
/// </summary>
public static class Float3Ex
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3 Normalized(this float3 vector) => float3.Normalize(vector);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3 NormalizeOrZero(this float3 vector) => float3.NormalizeOrZero(vector);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static (float3 direction, float length) DirectionAndLength(this float3 vector)
    {
        var length = vector.Length();

        // A near-zero length returns a zero direction with the real length; Double3Ex returns
        // UnitX in the same case, so callers here must handle a zero direction.
        if (MathEx.IsNearlyZero(length))
        {
            return (float3.Zero, length);
        }

        return (vector / length, length);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsExactlyZero(this float3 v) => v.LengthSquared() == 0.0;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNearlyZero(this float3 v, float epsilon = MathEx.FloatEpsilon) => v.LengthSquared() < epsilon;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNaN(this float3 v) => float.IsNaN(v.X) || float.IsNaN(v.Y) || float.IsNaN(v.Z);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsFinite(this float3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3 Reciprocal(this float3 v) => new float3(1f / v.X, 1f / v.Y, 1f / v.Z);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3 Hadamard(this float3 lhs, float3 rhs) => new float3(lhs.X * rhs.X, lhs.Y * rhs.Y, lhs.Z * rhs.Z);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static System.Numerics.Vector3 ToBepu(this float3 self) => new System.Numerics.Vector3(self.X, self.Y, self.Z);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3 FromBepu(this System.Numerics.Vector3 val) => new float3(val.X, val.Y, val.Z);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3 Transform(this float3 position, float4x4 matrix)
    {
        // Row vector with w = 1: M41..M43 add translation and the fourth column is ignored, so no
        // perspective divide happens.
        return new float3(
            position.X * matrix.M11 + position.Y * matrix.M21 + position.Z * matrix.M31 + matrix.M41,
            position.X * matrix.M12 + position.Y * matrix.M22 + position.Z * matrix.M32 + matrix.M42,
            position.X * matrix.M13 + position.Y * matrix.M23 + position.Z * matrix.M33 + matrix.M43);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3 Transform(this float3 position, float3x3 matrix)
    {
        return new float3(
            position.X * matrix.X.X + position.Y * matrix.Y.X + position.Z * matrix.Z.X,
            position.X * matrix.X.Y + position.Y * matrix.Y.Y + position.Z * matrix.Z.Y,
            position.X * matrix.X.Z + position.Y * matrix.Y.Z + position.Z * matrix.Z.Z);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3 Transform(this float3 value, floatQuat rotation)
    {
        // Same unit-quaternion expansion as the double3 overload, evaluated in float.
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

        return new float3(
            value.X * (1f - yy - zz) + value.Y * (xy - wz) + value.Z * (xz + wy),
            value.X * (xy + wz) + value.Y * (1f - xx - zz) + value.Z * (yz - wx),
            value.X * (xz - wy) + value.Y * (yz + wx) + value.Z * (1f - xx - yy));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3 Transform(this float3 value, in BepuUtilities.Symmetric3x3 rotation)
    {
        BepuUtilities.Symmetric3x3.TransformWithoutOverlap(value.ToBepu(), in rotation, out var res);
        return FromBepu(res);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3 GetAnyOrthogonalDirection(this float3 vector)
    {
        // The UnitY fallback covers inputs parallel to X, whose cross with UnitX is zero.
        var v1 = float3.Cross(vector, float3.UnitX).NormalizeOrZero();

        if (v1.IsNearlyZero())
        {
            return float3.Cross(vector, float3.UnitY).Normalized();
        }

        return v1;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void GetOrthonormalBasis(this float3 normal, out float3 outBasis1, out float3 outBasis2)
    {
        //Generate two vectors basis1 and basis2 which are normal to normalizedZ.
        //Protect against a badly behaved normalizedZ.
        var sign = MathF.CopySign(1, normal.Z);
        // The sign choice keeps |sign + normal.Z| at least 1 for a unit normal, so the division
        // stays bounded at normal.Z = -1; -0.0 selects -1.
        var a = -1 / (sign + normal.Z);
        var b = normal.X * normal.Y * a;
        // Example: normal (1, 0, 0) gives sign 1, a = -1, b = 0, so the bases are (0, 0, -1) and
        // (0, 1, 0), both perpendicular to it.
        outBasis1 = new float3(1 + sign * normal.X * normal.X * a, sign * b, -sign * normal.X);
        outBasis2 = new float3(b, sign + normal.Y * normal.Y * a, -normal.Y);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3 Lerp(float3 startPos, float3 endPos, float time)
    {
        // Interpolates each axis independently with MathEx.Lerp, so the result follows whatever
        // that does for time outside 0 to 1.
        return new float3(
            MathEx.Lerp(startPos.X, endPos.X, time),
            MathEx.Lerp(startPos.Y, endPos.Y, time),
            MathEx.Lerp(startPos.Z, endPos.Z, time)
        );
    }
}
