/*
 * Defines a double-precision 3D vector with component-wise arithmetic, dot and cross products,
 * normalization, interpolation, matrix and quaternion transforms, and conversion to and from float
 * and int vectors. Its fields are public and mutable, while its query members are marked readonly.
 */
namespace Ellatix.Numerics;

/// <summary>
/// Three doubles laid out as native code and shaders take them (x, y, z in a row, 24 bytes).
/// </summary>
public struct double3 : IEquatable<double3>
{
    /// <summary>
    /// The field order X, Y, Z sets the memory layout.
    /// </summary>
    public double X;
    public double Y;
    public double Z;

    public double3(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double3(double value) : this(value, value, value)
    {
    }

    public double3(double2 xy, double z) : this(xy.X, xy.Y, z)
    {
    }

    public static double3 Zero => default;
    public static double3 One => new(1.0);
    public static double3 UnitX => new(1.0, 0.0, 0.0);
    public static double3 UnitY => new(0.0, 1.0, 0.0);
    public static double3 UnitZ => new(0.0, 0.0, 1.0);

    /// <summary>
    /// R is another name for X.
    /// </summary>
    public double R { readonly get => X; set => X = value; }

    public double2 XY { readonly get => new(X, Y); set => (X, Y) = (value.X, value.Y); }

    public double this[int index]
    {
        // Any index other than 0, 1 or 2 throws ArgumentOutOfRangeException, for both reads and
        // writes.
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

    public static double3 operator +(double3 a, double3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static double3 operator -(double3 a, double3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    /// <summary>
    /// Multiplying two vectors works component by component; the scalar product is Dot.
    /// </summary>
    public static double3 operator *(double3 a, double3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
    public static double3 operator *(double3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static double3 operator *(double s, double3 a) => new(a.X * s, a.Y * s, a.Z * s);
    /// <summary>
    /// Division by zero follows IEEE rules and gives infinities or NaN instead of throwing.
    /// </summary>
    public static double3 operator /(double3 a, double s) => new(a.X / s, a.Y / s, a.Z / s);
    public static double3 operator -(double3 a) => new(-a.X, -a.Y, -a.Z);
    /// <summary>
    /// The comparison is exact, so a vector with a NaN component is not equal to itself, and Equals
    /// behaves the same way.
    /// </summary>
    public static bool operator ==(double3 a, double3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(double3 a, double3 b) => !(a == b);

    public readonly void Deconstruct(out double x, out double y, out double z) => (x, y, z) = (X, Y, Z);

    public static implicit operator double3(float3 value) => new(value.X, value.Y, value.Z);

    /// <summary>
    /// (3, 4, 0) has a squared length of 25 and a length of 5; the squared form skips the square
    /// root.
    /// </summary>
    public readonly double LengthSquared() => X * X + Y * Y + Z * Z;
    public readonly double Length() => Math.Sqrt(LengthSquared());

    public static double Dot(double3 a, double3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public readonly double Dot(double3 other) => Dot(this, other);

    /// <summary>Right-handed cross product: Cross(UnitX, UnitY) is UnitZ.</summary>
    public static double3 Cross(double3 a, double3 b) => new(
        a.Y * b.Z - a.Z * b.Y,
        a.Z * b.X - a.X * b.Z,
        a.X * b.Y - a.Y * b.X);

    /// <summary>A zero vector has no direction and gives NaN components.</summary>
    public static double3 Normalize(double3 value) => value / value.Length();

    /// <summary>Like <see cref="Normalize"/>, but a zero vector stays zero.</summary>
    public static double3 NormalizeOrZero(double3 value)
    {
        var length = value.Length();
        // For example, (0, 3, 4) normalizes to (0, 0.6, 0.8).
        return length > 0.0 ? value / length : Zero;
    }

    public static double Distance(double3 a, double3 b) => (a - b).Length();
    public static double DistanceSquared(double3 a, double3 b) => (a - b).LengthSquared();

    /// <summary>
    /// t is not clamped: 0 gives a, 1 gives b, and 2 extrapolates past b.
    /// </summary>
    public static double3 Lerp(double3 a, double3 b, double t) => a + (b - a) * t;

    /// <summary>
    /// Math.Min and Math.Max return NaN when either component is NaN.
    /// </summary>
    public static double3 Min(double3 a, double3 b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
    public static double3 Max(double3 a, double3 b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
    public static double3 Abs(double3 value) => new(Math.Abs(value.X), Math.Abs(value.Y), Math.Abs(value.Z));

    /// <summary>The point as a row vector times the matrix, translation (row W) included.</summary>
    public static double3 Transform(double3 position, in double4x4 matrix) => new(
        position.X * matrix.X.X + position.Y * matrix.Y.X + position.Z * matrix.Z.X + matrix.W.X,
        position.X * matrix.X.Y + position.Y * matrix.Y.Y + position.Z * matrix.Z.Y + matrix.W.Y,
        position.X * matrix.X.Z + position.Y * matrix.Y.Z + position.Z * matrix.Z.Z + matrix.W.Z);

    /// <summary>The direction as a row vector times the matrix, without translation.</summary>
    public static double3 TransformNormal(double3 normal, in double4x4 matrix) => new(
        normal.X * matrix.X.X + normal.Y * matrix.Y.X + normal.Z * matrix.Z.X,
        normal.X * matrix.X.Y + normal.Y * matrix.Y.Y + normal.Z * matrix.Z.Y,
        normal.X * matrix.X.Z + normal.Y * matrix.Y.Z + normal.Z * matrix.Z.Z);

    /// <summary>Rotates the vector by a unit quaternion (q v q*).</summary>
    public static double3 Transform(double3 value, doubleQuat rotation)
    {
        // Computes v + 2w(u×v) + u×(2u×v), where u is the vector part. A 90-degree turn about Z, q
        // = (0, 0, 0.7071, 0.7071), takes (1, 0, 0) through t = (0, 1.414, 0) to (0, 1, 0).
        var u = new double3(rotation.X, rotation.Y, rotation.Z);
        var t = 2.0 * Cross(u, value);
        return value + rotation.W * t + Cross(u, t);
    }

    /// <summary>Widens a float vector to doubles (exact).</summary>
    public static double3 Unpack(in float3 value, Ellatix.Numerics.Unpack.Float mode = Ellatix.Numerics.Unpack.Float.Default) => (double3)value;

    /// <summary>
    /// Every int is exactly representable as a double, so this conversion loses nothing.
    /// </summary>
    public static double3 Unpack(in int3 value) => new(value.X, value.Y, value.Z);

    /// <summary>Narrows to floats, each component rounded to the nearest float.</summary>
    public readonly float3 Pack() => (float3)this;

    /// <inheritdoc cref="Pack()"/>
    public static float3 Pack(in double3 value) => (float3)value;

    /// <inheritdoc cref="Pack()"/>
    public readonly float3 ToFloat() => (float3)this;

    public readonly bool Equals(double3 other) => this == other;
    public override readonly bool Equals(object obj) => obj is double3 other && this == other;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"<{X}, {Y}, {Z}>";
    /// <summary>
    /// The format applies to each component under the current culture, so "F1" on (1, 2, 3) gives
    /// &lt;1.0, 2.0, 3.0&gt; where the decimal separator is a dot.
    /// </summary>
    public readonly string ToString(string? format) => $"<{X.ToString(format)}, {Y.ToString(format)}, {Z.ToString(format)}>";
}
