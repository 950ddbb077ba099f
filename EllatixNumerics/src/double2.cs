
namespace Ellatix.Numerics;

/// <summary>
/// Two doubles laid out as native code and shaders take them (x, y in a row, 16 bytes).
/// </summary>
public struct double2 : IEquatable<double2>
{
    public double X;
    public double Y;

    public double2(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double2(double value) : this(value, value)
    {
    }

    public static double2 Zero => default;
    public static double2 One => new(1.0);
    public static double2 UnitX => new(1.0, 0.0);
    public static double2 UnitY => new(0.0, 1.0);

    public double this[int index]
    {
        readonly get => index switch { 0 => X, 1 => Y, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
        set
        {
            switch (index)
            {
                case 0: X = value; break;
                case 1: Y = value; break;
                default: throw new ArgumentOutOfRangeException(nameof(index));
            }
        }
    }

    public static double2 operator +(double2 a, double2 b) => new(a.X + b.X, a.Y + b.Y);
    public static double2 operator -(double2 a, double2 b) => new(a.X - b.X, a.Y - b.Y);
    public static double2 operator *(double2 a, double2 b) => new(a.X * b.X, a.Y * b.Y);
    public static double2 operator /(double2 a, double2 b) => new(a.X / b.X, a.Y / b.Y);
    public static double2 operator *(double2 a, double s) => new(a.X * s, a.Y * s);
    public static double2 operator *(double s, double2 a) => new(a.X * s, a.Y * s);
    public static double2 operator /(double2 a, double s) => new(a.X / s, a.Y / s);
    public static double2 operator -(double2 a) => new(-a.X, -a.Y);
    public static bool operator ==(double2 a, double2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(double2 a, double2 b) => !(a == b);

    public static explicit operator double2(float2 value) => new(value.X, value.Y);

    public readonly void Deconstruct(out double x, out double y) => (x, y) = (X, Y);

    public readonly double LengthSquared() => X * X + Y * Y;
    public readonly double Length() => Math.Sqrt(LengthSquared());

    public static double Dot(double2 a, double2 b) => a.X * b.X + a.Y * b.Y;

    /// <summary>A zero vector has no direction and gives NaN components.</summary>
    public static double2 Normalize(double2 value) => value / value.Length();

    /// <summary>Like <see cref="Normalize"/>, but a zero vector stays zero.</summary>
    public static double2 NormalizeOrZero(double2 value)
    {
        var length = value.Length();
        return length > 0.0 ? value / length : Zero;
    }

    public static double Distance(double2 a, double2 b) => (a - b).Length();
    public static double2 Lerp(double2 a, double2 b, double t) => a + (b - a) * t;
    public static double2 Min(double2 a, double2 b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y));
    public static double2 Max(double2 a, double2 b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
    public static double2 Clamp(double2 value, double2 min, double2 max) => Min(Max(value, min), max);
    public static double2 Floor(double2 value) => new(Math.Floor(value.X), Math.Floor(value.Y));

    /// <summary>The point as a row vector times the matrix, translation (row W) included.</summary>
    public static double2 Transform(double2 position, in double4x4 matrix) => new(
        position.X * matrix.X.X + position.Y * matrix.Y.X + matrix.W.X,
        position.X * matrix.X.Y + position.Y * matrix.Y.Y + matrix.W.Y);

    /// <summary>Widens a float vector to doubles (exact).</summary>
    public static double2 Unpack(in float2 value) => (double2)value;

    /// <summary>Narrows to floats, each component rounded to the nearest float.</summary>
    public readonly float2 Pack() => (float2)this;

    public readonly bool Equals(double2 other) => this == other;
    public override readonly bool Equals(object obj) => obj is double2 other && this == other;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"<{X}, {Y}>";
}
