namespace Ellatix.Numerics;

/// <summary>
/// Four doubles laid out in a row (x, y, z, w, 32 bytes).
/// </summary>
public struct double4
{
    public double X;
    public double Y;
    public double Z;
    public double W;

    public double4(double x, double y, double z, double w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public double4(double value) : this(value, value, value, value)
    {
    }

    public double4(double3 xyz, double w) : this(xyz.X, xyz.Y, xyz.Z, w)
    {
    }

    public static double4 Zero => default;

    public double3 XYZ { readonly get => new(X, Y, Z); set => (X, Y, Z) = (value.X, value.Y, value.Z); }
    public double3 RGB { readonly get => XYZ; set => XYZ = value; }

    public static double4 operator +(double4 a, double4 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);
    public static double4 operator -(double4 a, double4 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.W - b.W);
    public static double4 operator *(double4 a, double s) => new(a.X * s, a.Y * s, a.Z * s, a.W * s);
    public static double4 operator *(double s, double4 a) => a * s;
    public static double4 operator /(double4 a, double s) => new(a.X / s, a.Y / s, a.Z / s, a.W / s);

    public static implicit operator double4(float4 value) => new(value.X, value.Y, value.Z, value.W);

    public static double4 Lerp(double4 a, double4 b, double t) => a + (b - a) * t;

    /// <summary>The vector as a row vector times the matrix.</summary>
    public static double4 Transform(double4 value, in double4x4 matrix) =>
        value.X * matrix.X + value.Y * matrix.Y + value.Z * matrix.Z + value.W * matrix.W;

    public readonly double4 Transform(in double4x4 matrix) => Transform(this, matrix);

    /// <summary>Rotates the XYZ part by a unit quaternion; W is kept.</summary>
    public static double4 Transform(double4 value, doubleQuat rotation) => new(double3.Transform(value.XYZ, rotation), value.W);

    /// <summary>Narrows to floats, each component rounded to the nearest float.</summary>
    public readonly float4 ToFloat4(Ellatix.Numerics.Pack.Float mode = Ellatix.Numerics.Pack.Float.None) => (float4)this;

    /// <inheritdoc cref="ToFloat4"/>
    public readonly float4 Pack() => (float4)this;

    public override readonly string ToString() => $"<{X}, {Y}, {Z}, {W}>";
}
