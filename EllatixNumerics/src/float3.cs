/*
 * Provides a three-float vector for positions, directions and RGB colours, with component-wise
 * arithmetic, geometric helpers and transforms by float4x4 matrices and floatQuat rotations.
 * Operators and helpers return new values. Only the fields, the swizzle and colour properties, the
 * indexer and AsSpan change a vector, and all of them alias X, Y and Z. Double vectors convert in
 * by rounding to float.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Ellatix.Numerics;

/// <summary>
/// Three floats laid out as native code and shaders take them (x, y, z in a row, 12 bytes).
/// </summary>
public struct float3 : IEquatable<float3>
{
    public float X;
    public float Y;
    public float Z;

    public float3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public float3(float value) : this(value, value, value)
    {
    }

    public float3(float2 xy, float z) : this(xy.X, xy.Y, z)
    {
    }

    public static float3 Zero => default;
    public static float3 One => new(1f);
    public static float3 UnitX => new(1f, 0f, 0f);
    public static float3 UnitY => new(0f, 1f, 0f);
    public static float3 UnitZ => new(0f, 0f, 1f);

    public float R { readonly get => X; set => X = value; }
    public float G { readonly get => Y; set => Y = value; }
    public float B { readonly get => Z; set => Z = value; }

    public float3 XYZ { readonly get => this; set => this = value; }
    public float3 RGB { readonly get => this; set => this = value; }

    public float2 XY { readonly get => new(X, Y); set => (X, Y) = (value.X, value.Y); }

    /// <summary>
    /// Index 0, 1 and 2 map to X, Y and Z; any other index throws, both on read and on write.
    /// </summary>
    public float this[int index]
    {
        readonly get => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
        set
        {
            switch (index)
            {
                case 0: X = value; break;
                case 1: Y = value; break;
                case 2: Z = value; break;
                default: throw new ArgumentOutOfRangeException(nameof(index));
            }
        }
    }

    public static float3 operator +(float3 a, float3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static float3 operator -(float3 a, float3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static float3 operator *(float3 a, float3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
    public static float3 operator *(float3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
    public static float3 operator *(float s, float3 a) => new(a.X * s, a.Y * s, a.Z * s);
    public static float3 operator /(float3 a, float s) => new(a.X / s, a.Y / s, a.Z / s);
    public static float3 operator -(float3 a) => new(-a.X, -a.Y, -a.Z);
    public static bool operator ==(float3 a, float3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(float3 a, float3 b) => !(a == b);

    /// <summary>The three components as a span over this vector.</summary>
    [UnscopedRef]
    public Span<float> AsSpan() => MemoryMarshal.CreateSpan(ref X, 3);

    /// <summary>
    /// Each double is rounded to the nearest float; magnitudes beyond float's range become
    /// infinity.
    /// </summary>
    public static explicit operator float3(double3 value) => new((float)value.X, (float)value.Y, (float)value.Z);

    /// <summary>
    /// LengthSquared skips the square root. Comparing squared lengths, or using DistanceSquared,
    /// orders vectors the same way as Length, at lower cost.
    /// </summary>
    public readonly float LengthSquared() => X * X + Y * Y + Z * Z;
    public readonly float Length() => MathF.Sqrt(LengthSquared());

    public static float Dot(float3 a, float3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>Right-handed cross product: Cross(UnitX, UnitY) is UnitZ.</summary>
    public static float3 Cross(float3 a, float3 b) => new(
        a.Y * b.Z - a.Z * b.Y,
        a.Z * b.X - a.X * b.Z,
        a.X * b.Y - a.Y * b.X);

    /// <summary>A zero vector has no direction and gives NaN components.</summary>
    public static float3 Normalize(float3 value) => value / value.Length();

    /// <inheritdoc cref="Normalize(float3)"/>
    public readonly float3 Normalize() => Normalize(this);

    /// <summary>Like <see cref="Normalize(float3)"/>, but a zero vector stays zero.</summary>
    public static float3 NormalizeOrZero(float3 value)
    {
        // The length is computed once. A NaN length also fails the > 0 test, so a vector with a
        // NaN component comes back as Zero, not NaN.
        var length = value.Length();
        return length > 0f ? value / length : Zero;
    }

    public static float Distance(float3 a, float3 b) => (a - b).Length();
    public static float DistanceSquared(float3 a, float3 b) => (a - b).LengthSquared();

    /// <summary>
    /// t is not clamped: 0 gives a, 1 gives b up to rounding, and values outside 0..1 extrapolate.
    /// Example: a = (0, 0, 0), b = (2, 4, 6), t = 0.5 gives (1, 2, 3).
    /// </summary>
    public static float3 Lerp(float3 a, float3 b, float t) => a + (b - a) * t;

    public static float3 Min(float3 a, float3 b) => new(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Min(a.Z, b.Z));
    public static float3 Max(float3 a, float3 b) => new(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y), MathF.Max(a.Z, b.Z));
    /// <summary>
    /// The value is raised to min first and then lowered to max, so on any component where min
    /// exceeds max the result is max.
    /// </summary>
    public static float3 Clamp(float3 value, float3 min, float3 max) => Min(Max(value, min), max);
    public static float3 Abs(float3 value) => new(MathF.Abs(value.X), MathF.Abs(value.Y), MathF.Abs(value.Z));

    /// <summary>The point as a row vector times the matrix, translation (row W) included.</summary>
    public static float3 Transform(float3 position, in float4x4 matrix) => new(
        position.X * matrix.X.X + position.Y * matrix.Y.X + position.Z * matrix.Z.X + matrix.W.X,
        position.X * matrix.X.Y + position.Y * matrix.Y.Y + position.Z * matrix.Z.Y + matrix.W.Y,
        position.X * matrix.X.Z + position.Y * matrix.Y.Z + position.Z * matrix.Z.Z + matrix.W.Z);

    /// <summary>The direction as a row vector times the matrix, without translation.</summary>
    public static float3 TransformNormal(float3 normal, in float4x4 matrix) => new(
        normal.X * matrix.X.X + normal.Y * matrix.Y.X + normal.Z * matrix.Z.X,
        normal.X * matrix.X.Y + normal.Y * matrix.Y.Y + normal.Z * matrix.Z.Y,
        normal.X * matrix.X.Z + normal.Y * matrix.Y.Z + normal.Z * matrix.Z.Z);

    /// <summary>Rotates the vector by a unit quaternion (q v q*).</summary>
    public static float3 Transform(float3 value, floatQuat rotation)
    {
        // Uses the expanded form of q v q*, with u the vector part: t = 2(u × v), result v + w·t +
        // u × t. For q = (0, 0, 0.7071, 0.7071) and v = UnitX, t = (0, 1.414, 0), w·t = (0, 1, 0)
        // and u × t = (−1, 0, 0), giving UnitY.
        var u = new float3(rotation.X, rotation.Y, rotation.Z);
        var t = 2f * Cross(u, value);
        return value + rotation.W * t + Cross(u, t);
    }

    public static float3 Rgb(float r, float g, float b) => new(r, g, b);
    public static float3 Grayscale(float value) => new(value);

    /// <summary>Narrows a double vector to floats, each component rounded to the nearest float.</summary>
    public static float3 Pack(in double3 value, Ellatix.Numerics.Pack.Float mode = Ellatix.Numerics.Pack.Float.None) => (float3)value;

    /// <summary>Narrows each double vector of <paramref name="source"/> into <paramref name="destination"/>.</summary>
    public static void PackSpan(ref ReadOnlySpan<double3> source, Span<float3> destination)
    {
        // The loop runs over source's length, so destination must be at least as long. A shorter
        // one throws IndexOutOfRangeException after the earlier elements are written. source is
        // only read.
        for (var i = 0; i < source.Length; i++)
        {
            destination[i] = (float3)source[i];
        }
    }

    /// <summary>Widens to doubles (exact).</summary>
    public readonly double3 Unpack() => this;

    /// <summary>
    /// Equality is component-wise float ==, so 0 and −0 compare equal, and a vector holding NaN is
    /// unequal to every vector, itself included.
    /// </summary>
    public readonly bool Equals(float3 other) => this == other;
    public override readonly bool Equals(object obj) => obj is float3 other && this == other;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"<{X}, {Y}, {Z}>";
}
