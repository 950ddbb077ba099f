/*
 * Matrix helpers for float3x3, with X, Y and Z read as rows: scaling, element-wise add and
 * subtract, a product, a transpose, an inverse, diagonal access, embedding into float4x4, and a
 * rotation matrix built from a quaternion. Transform chains three of these. It builds the rotation
 * with CreateFromQuaternion, uses that rotation's Transpose as its inverse, and multiplies
 * rotation, input and inverse in that order. The methods take inputs by value or in reference and
 * keep no state.
 */
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

// Extensions for float3x3
public static class Float3x3Ex
{
    /// <summary>
    /// Each access returns a new all-zero matrix.
    /// </summary>
    public static float3x3 Zero => new(float3.Zero, float3.Zero, float3.Zero);

    /// <summary> Promotes a float3x3 to float4x4 by placing it in the upper left corner of a float4x4. </summary>
    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float4x4 ToFloat4x4(this in float3x3 self)
    {
        // The fourth row and column are zero apart from the 1 in the corner, so the 4x4 result
        // adds no translation under either vector convention.
        return new float4x4(
            self.X.X, self.X.Y, self.X.Z, 0,
            self.Y.X, self.Y.Y, self.Y.Z, 0,
            self.Z.X, self.Z.Y, self.Z.Z, 0,
            0, 0, 0, 1);
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3x3 Scale(this in float3x3 self, float scalar)
    {
        return new float3x3(
            self.X * scalar,
            self.Y * scalar,
            self.Z * scalar);
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3x3 Add(this in float3x3 self, in float3x3 other)
    {
        return new float3x3(
            self.X + other.X,
            self.Y + other.Y,
            self.Z + other.Z);
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3x3 Sub(this in float3x3 self, in float3x3 other)
    {
        return new float3x3(
            self.X - other.X,
            self.Y - other.Y,
            self.Z - other.Z);
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3x3 Multiply(this in float3x3 self, in float3x3 other)
    {
        var ax = self.X.X;
        var ay = self.X.Y;
        var az = self.X.Z;
        var bx = self.Y.X;
        var by = self.Y.Y;
        var bz = self.Y.Z;
        var cx = self.Z.X;
        var cy = self.Z.Y;
        var cz = self.Z.Z;

        var dx = other.X.X;
        var dy = other.X.Y;
        var dz = other.X.Z;
        var ex = other.Y.X;
        var ey = other.Y.Y;
        var ez = other.Y.Z;
        var fx = other.Z.X;
        var fy = other.Z.Y;
        var fz = other.Z.Z;

        // Row i of the result is row i of self (a, b, c) weighted against the rows of other (d, e,
        // f), which gives self times other. For example, entry X.X = ax·dx + ay·ex + az·fx.
        return new float3x3(
            new float3(fx * az + ex * ay + dx * ax, fy * az + ey * ay + dy * ax, fz * az + ez * ay + dz * ax),
            new float3(fx * bz + ex * by + dx * bx, fy * bz + ey * by + dy * bx, fz * bz + ez * by + dz * bx),
            new float3(fx * cz + ex * cy + dx * cx, fy * cz + ey * cy + dy * cx, fz * cz + ez * cy + dz * cx)
        );
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3x3 Transpose(this in float3x3 self)
    {
        return new float3x3(
            new float3(self.X.X, self.Y.X, self.Z.X),
            new float3(self.X.Y, self.Y.Y, self.Z.Y),
            new float3(self.X.Z, self.Y.Z, self.Z.Z));
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Invert(this in float3x3 self, out float3x3 selfInv)
    {
        // The cross products of row pairs are the cofactor rows, and X·(Y×Z) is the determinant,
        // so num is 1/det.
        var x = float3.Cross(self.Y, self.Z);
        var y = float3.Cross(self.Z, self.X);
        var z = float3.Cross(self.X, self.Y);
        // A zero determinant makes num infinite, which leaves infinite or NaN entries in selfInv.
        var num = 1f / float3.Dot(self.X, x);
        selfInv.X = x * num;
        selfInv.Y = y * num;
        selfInv.Z = z * num;
        // The cofactors were stored as rows but belong in the inverse's columns, because X·(Y×Z) =
        // det while X·(Z×X) = X·(X×Y) = 0. The transpose moves them there.
        selfInv = Transpose(in selfInv);
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3x3 Transform(this in float3x3 self, in floatQuat rotation)
    {
        var rot = CreateFromQuaternion(rotation);
        // The transpose serves as the inverse only because a unit quaternion yields an orthonormal
        // matrix; with a non-unit quaternion this no longer holds.
        var invRot = Transpose(in rot);
        // This computes rot · self · rotᵀ, so the identity quaternion returns the input unchanged.
        var next = Multiply(rot, self);
        return Multiply(next, invRot);
    }

    /// <summary> Creates a rotation matrix from a quaternion. </summary>
    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3x3 CreateFromQuaternion(floatQuat quaternion)
    {
        var xx = quaternion.X * quaternion.X;
        var yy = quaternion.Y * quaternion.Y;
        var zz = quaternion.Z * quaternion.Z;

        var xy = quaternion.X * quaternion.Y;
        var wz = quaternion.Z * quaternion.W;
        var xz = quaternion.Z * quaternion.X;
        var wy = quaternion.Y * quaternion.W;
        var yz = quaternion.Y * quaternion.Z;
        var wx = quaternion.X * quaternion.W;

        // This is the unit-quaternion formula. The identity quaternion gives the identity matrix,
        // and a 90° turn about Z (z = w ≈ 0.7071) gives rows (0,1,0), (−1,0,0) and (0,0,1).
        return new float3x3(
            new float3(1f - (2f * (yy + zz)), 2f * (xy + wz), 2f * (xz - wy)),
            new float3(2f * (xy - wz), 1f - (2f * (zz + xx)), 2f * (yz + wx)),
            new float3(2f * (xz + wy), 2f * (yz - wx), 1f - (2f * (yy + xx))));
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3 GetDiagonal(this in float3x3 self)
    {
        return new float3(self.X.X, self.Y.Y, self.Z.Z);
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3x3 CreateFromDiagonal(float3 diagonal)
    {
        return new float3x3(
            new float3(diagonal.X, 0f, 0f),
            new float3(0f, diagonal.Y, 0f),
            new float3(0f, 0f, diagonal.Z));
    }
}
