// Stand-in for BepuUtilities' math types (BepuUtilities is served by no package registry): only
// the members the game and this stand-in call. Matrices use row vectors: v * M.
using System.Numerics;
using System.Runtime.CompilerServices;

namespace BepuUtilities;

/// <summary>A loop body called once per element.</summary>
public interface IForEach<T>
{
    void LoopBody(T i);
}

/// <summary>A symmetric 3x3 matrix stored as its lower triangle.</summary>
public struct Symmetric3x3
{
    public float XX;
    public float YX;
    public float YY;
    public float ZX;
    public float ZY;
    public float ZZ;

    public static void Add(in Symmetric3x3 a, in Symmetric3x3 b, out Symmetric3x3 result) => result = new Symmetric3x3
    {
        XX = a.XX + b.XX, YX = a.YX + b.YX, YY = a.YY + b.YY, ZX = a.ZX + b.ZX, ZY = a.ZY + b.ZY, ZZ = a.ZZ + b.ZZ,
    };

    public static void Subtract(in Symmetric3x3 a, in Symmetric3x3 b, out Symmetric3x3 result) => result = new Symmetric3x3
    {
        XX = a.XX - b.XX, YX = a.YX - b.YX, YY = a.YY - b.YY, ZX = a.ZX - b.ZX, ZY = a.ZY - b.ZY, ZZ = a.ZZ - b.ZZ,
    };

    public static void Scale(in Symmetric3x3 m, float scale, out Symmetric3x3 result) => result = new Symmetric3x3
    {
        XX = m.XX * scale, YX = m.YX * scale, YY = m.YY * scale, ZX = m.ZX * scale, ZY = m.ZY * scale, ZZ = m.ZZ * scale,
    };

    public static Symmetric3x3 operator *(Symmetric3x3 m, float scale)
    {
        Scale(m, scale, out var result);
        return result;
    }

    public static void TransformWithoutOverlap(in Vector3 v, in Symmetric3x3 m, out Vector3 result) => result = new Vector3(
        v.X * m.XX + v.Y * m.YX + v.Z * m.ZX,
        v.X * m.YX + v.Y * m.YY + v.Z * m.ZY,
        v.X * m.ZX + v.Y * m.ZY + v.Z * m.ZZ);

    /// <summary>Rotates the tensor by <paramref name="rotation"/>: Rᵀ·M·R in row-vector form, the world tensor of a local one.</summary>
    public static void RotationSandwich(in Matrix3x3 rotation, in Symmetric3x3 m, out Symmetric3x3 result)
    {
        // Rows of M·R, then Rᵀ·(M·R) keeps only the lower triangle.
        TransformWithoutOverlap(new Vector3(rotation.X.X, rotation.Y.X, rotation.Z.X), m, out var c0);
        TransformWithoutOverlap(new Vector3(rotation.X.Y, rotation.Y.Y, rotation.Z.Y), m, out var c1);
        TransformWithoutOverlap(new Vector3(rotation.X.Z, rotation.Y.Z, rotation.Z.Z), m, out var c2);
        result = new Symmetric3x3
        {
            XX = Vector3.Dot(new Vector3(rotation.X.X, rotation.Y.X, rotation.Z.X), c0),
            YX = Vector3.Dot(new Vector3(rotation.X.Y, rotation.Y.Y, rotation.Z.Y), c0),
            YY = Vector3.Dot(new Vector3(rotation.X.Y, rotation.Y.Y, rotation.Z.Y), c1),
            ZX = Vector3.Dot(new Vector3(rotation.X.Z, rotation.Y.Z, rotation.Z.Z), c0),
            ZY = Vector3.Dot(new Vector3(rotation.X.Z, rotation.Y.Z, rotation.Z.Z), c1),
            ZZ = Vector3.Dot(new Vector3(rotation.X.Z, rotation.Y.Z, rotation.Z.Z), c2),
        };
    }

    public static void Invert(in Symmetric3x3 m, out Symmetric3x3 result)
    {
        // Cofactors over the determinant; a singular matrix gives non-finite entries.
        var xx = m.YY * m.ZZ - m.ZY * m.ZY;
        var yx = m.ZY * m.ZX - m.YX * m.ZZ;
        var zx = m.YX * m.ZY - m.ZX * m.YY;
        var inverseDeterminant = 1f / (m.XX * xx + m.YX * yx + m.ZX * zx);
        result = new Symmetric3x3
        {
            XX = xx * inverseDeterminant,
            YX = yx * inverseDeterminant,
            YY = (m.XX * m.ZZ - m.ZX * m.ZX) * inverseDeterminant,
            ZX = zx * inverseDeterminant,
            ZY = (m.ZX * m.YX - m.XX * m.ZY) * inverseDeterminant,
            ZZ = (m.XX * m.YY - m.YX * m.YX) * inverseDeterminant,
        };
    }
}

/// <summary>A 3x3 matrix of three row vectors.</summary>
public struct Matrix3x3
{
    public Vector3 X;
    public Vector3 Y;
    public Vector3 Z;

    public static Matrix3x3 Identity => new() { X = Vector3.UnitX, Y = Vector3.UnitY, Z = Vector3.UnitZ };

    public static void CreateScale(in Vector3 scale, out Matrix3x3 result) =>
        result = new Matrix3x3 { X = new Vector3(scale.X, 0, 0), Y = new Vector3(0, scale.Y, 0), Z = new Vector3(0, 0, scale.Z) };

    /// <summary>Rows are the rotated basis vectors, so v * M rotates v.</summary>
    public static Matrix3x3 CreateFromQuaternion(in Quaternion rotation) => new()
    {
        X = Vector3.Transform(Vector3.UnitX, rotation),
        Y = Vector3.Transform(Vector3.UnitY, rotation),
        Z = Vector3.Transform(Vector3.UnitZ, rotation),
    };

    internal static void Transform(in Vector3 v, in Matrix3x3 m, out Vector3 result) => result = v.X * m.X + v.Y * m.Y + v.Z * m.Z;
}

public struct BoundingBox
{
    public Vector3 Min;
    public Vector3 Max;
}

/// <summary>Three vectors of SIMD lanes, one 3D vector per lane.</summary>
public struct Vector3Wide
{
    public Vector<float> X;
    public Vector<float> Y;
    public Vector<float> Z;

    public static void ReadSlot(ref Vector3Wide wide, int slotIndex, out Vector3 narrow) =>
        narrow = new Vector3(wide.X[slotIndex], wide.Y[slotIndex], wide.Z[slotIndex]);

    public static void WriteSlot(in Vector3 narrow, int slotIndex, ref Vector3Wide wide)
    {
        Unsafe.Add(ref Unsafe.As<Vector<float>, float>(ref wide.X), slotIndex) = narrow.X;
        Unsafe.Add(ref Unsafe.As<Vector<float>, float>(ref wide.Y), slotIndex) = narrow.Y;
        Unsafe.Add(ref Unsafe.As<Vector<float>, float>(ref wide.Z), slotIndex) = narrow.Z;
    }
}

/// <summary>Four vectors of SIMD lanes, one quaternion per lane.</summary>
public struct QuaternionWide
{
    public Vector<float> X;
    public Vector<float> Y;
    public Vector<float> Z;
    public Vector<float> W;

    internal static void WriteSlot(in Quaternion narrow, int slotIndex, ref QuaternionWide wide)
    {
        Unsafe.Add(ref Unsafe.As<Vector<float>, float>(ref wide.X), slotIndex) = narrow.X;
        Unsafe.Add(ref Unsafe.As<Vector<float>, float>(ref wide.Y), slotIndex) = narrow.Y;
        Unsafe.Add(ref Unsafe.As<Vector<float>, float>(ref wide.Z), slotIndex) = narrow.Z;
        Unsafe.Add(ref Unsafe.As<Vector<float>, float>(ref wide.W), slotIndex) = narrow.W;
    }
}
