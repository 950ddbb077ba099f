/*
 * Helpers for BepuUtilities' Symmetric3x3, which holds a symmetric matrix in six entries: XX, YX,
 * YY, ZX, ZY and ZZ. Identity and Zero build fresh values, and IsFinite, GetDiagonal and
 * CreateFromDiagonal work on the entries directly. Add, Sub, Scale and Transform forward to the
 * library's static out-parameter methods and return the result. The doubleQuat overload of
 * Transform converts its rotation with floatQuat.Pack and calls the floatQuat overload, so
 * rotation is applied at float precision.
 */
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;
using BepuUtilities;

namespace DORDEREN;

public static class Symmetric3x3Ex
{
    /// <summary>
    /// This is a property, so each access builds a new value.
    /// </summary>
    public static Symmetric3x3 Identity
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new()
        {
            XX = 1, YX = 0, YY = 1, ZX = 0, ZY = 0, ZZ = 1
        };
    }

    public static Symmetric3x3 Zero
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new()
        {
            XX = 0, YX = 0, YY = 0, ZX = 0, ZY = 0, ZZ = 0
        };
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3 GetDiagonal(this in Symmetric3x3 self)
    {
        return new float3(self.XX, self.YY, self.ZZ);
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsFinite(this in Symmetric3x3 self)
    {
        // All six stored entries are checked; the upper entries mirror these, so this covers all
        // nine.
        return float.IsFinite(self.XX) && float.IsFinite(self.YX) && float.IsFinite(self.YY) &&
               float.IsFinite(self.ZX) && float.IsFinite(self.ZY) && float.IsFinite(self.ZZ);
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Symmetric3x3 CreateFromDiagonal(this float3 diagonal)
    {
        return new Symmetric3x3
        {
            XX = diagonal.X, YY = diagonal.Y, ZZ = diagonal.Z, YX = 0, ZX = 0, ZY = 0
        };
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Symmetric3x3 Add(this in Symmetric3x3 self, in Symmetric3x3 other)
    {
        Symmetric3x3 result;
        // Wrapping the library's out-parameter form lets calls chain, e.g. a.Add(b).Scale(2).
        Symmetric3x3.Add(self, other, out result);
        return result;
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Symmetric3x3 Sub(this in Symmetric3x3 self, in Symmetric3x3 other)
    {
        Symmetric3x3 result;
        Symmetric3x3.Subtract(self, other, out result);
        return result;
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Symmetric3x3 Scale(this in Symmetric3x3 self, float scale)
    {
        Symmetric3x3 result;
        Symmetric3x3.Scale(self, scale, out result);
        return result;
    }

    /// <summary> Transforms a symmetric 3x3 matrix by applying a floatQuaternion rotation. </summary>
    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Symmetric3x3 Transform(this in Symmetric3x3 self, in floatQuat rotation)
    {
        var mat = Matrix3x3.CreateFromQuaternion(rotation.ToBepu());
        Symmetric3x3 result;
        // A rotation sandwich of a symmetric matrix stays symmetric, which is why the result fits
        // back into Symmetric3x3.
        Symmetric3x3.RotationSandwich(mat, self, out result);
        return result;
    }
    
    /// <summary> Transforms a symmetric 3x3 matrix by applying a doubleQuaternion rotation. </summary>
    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Symmetric3x3 Transform(this in Symmetric3x3 self, in doubleQuat rotation)
        => self.Transform(floatQuat.Pack(in rotation));
}
