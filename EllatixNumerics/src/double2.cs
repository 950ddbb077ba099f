namespace Ellatix.Numerics;

/// <summary>
/// Two doubles in a row (x, y, 16 bytes).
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

    public static double2 operator +(double2 a, double2 b) => new(a.X + b.X, a.Y + b.Y);
    public static double2 operator -(double2 a, double2 b) => new(a.X - b.X, a.Y - b.Y);
    public static double2 operator *(double2 a, double s) => new(a.X * s, a.Y * s);
    public static double2 operator *(double s, double2 a) => new(a.X * s, a.Y * s);
    public static double2 operator /(double2 a, double s) => new(a.X / s, a.Y / s);
    public static double2 operator -(double2 a) => new(-a.X, -a.Y);
    public static bool operator ==(double2 a, double2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(double2 a, double2 b) => !(a == b);

    public static implicit operator double2(float2 value) => new(value.X, value.Y);

    public readonly double LengthSquared() => X * X + Y * Y;
    public readonly double Length() => Math.Sqrt(LengthSquared());

    /// <summary>The unit vector in the same direction; a zero vector stays zero.</summary>
    public static double2 NormalizeOrZero(double2 value)
    {
        var length = value.Length();
        return length > 0.0 ? value / length : Zero;
    }

    /// <summary>Widens a float vector to doubles (exact).</summary>
    public static double2 Unpack(in float2 value) => value;

    /// <summary>Narrows to floats, each component rounded to the nearest float.</summary>
    public readonly float2 Pack() => (float2)this;

    public readonly bool Equals(double2 other) => this == other;
    public override readonly bool Equals(object obj) => obj is double2 other && this == other;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"<{X}, {Y}>";
}
