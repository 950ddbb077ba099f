using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Ellatix.Numerics;

/// <summary>
/// Two floats laid out as native code and shaders take them (x, y in a row, 8 bytes).
/// </summary>
public struct float2 : IEquatable<float2>
{
    public float X;
    public float Y;

    /// <summary>The two components as a span over this vector.</summary>
    [UnscopedRef]
    public Span<float> AsSpan() => MemoryMarshal.CreateSpan(ref X, 2);

    public float2(float x, float y)
    {
        X = x;
        Y = y;
    }

    public float2(float value) : this(value, value)
    {
    }

    public float2(int2 value) : this(value.X, value.Y)
    {
    }

    public static float2 Zero => default;
    public static float2 One => new(1f);
    public static float2 UnitX => new(1f, 0f);
    public static float2 UnitY => new(0f, 1f);

    public float2 XY { readonly get => this; set => this = value; }

    public static float2 operator +(float2 a, float2 b) => new(a.X + b.X, a.Y + b.Y);
    public static float2 operator -(float2 a, float2 b) => new(a.X - b.X, a.Y - b.Y);
    public static float2 operator *(float2 a, float2 b) => new(a.X * b.X, a.Y * b.Y);
    public static float2 operator /(float2 a, float2 b) => new(a.X / b.X, a.Y / b.Y);
    public static float2 operator *(float2 a, float s) => new(a.X * s, a.Y * s);
    public static float2 operator *(float s, float2 a) => new(a.X * s, a.Y * s);
    public static float2 operator /(float2 a, float s) => new(a.X / s, a.Y / s);
    public static bool operator ==(float2 a, float2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(float2 a, float2 b) => !(a == b);

    public static explicit operator float2(double2 value) => new((float)value.X, (float)value.Y);

    public readonly void Deconstruct(out float x, out float y) => (x, y) = (X, Y);

    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly float Length() => MathF.Sqrt(LengthSquared());

    public static float Dot(float2 a, float2 b) => a.X * b.X + a.Y * b.Y;

    /// <summary>A zero vector has no direction and gives NaN components.</summary>
    public static float2 Normalize(float2 value) => value / value.Length();

    /// <summary>Like <see cref="Normalize"/>, but a zero vector stays zero.</summary>
    public static float2 NormalizeOrZero(float2 value)
    {
        var length = value.Length();
        return length > 0f ? value / length : Zero;
    }

    public static float Distance(float2 a, float2 b) => (a - b).Length();
    public static float2 Lerp(float2 a, float2 b, float t) => a + (b - a) * t;
    public static float2 Min(float2 a, float2 b) => new(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y));
    public static float2 Max(float2 a, float2 b) => new(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y));
    public static float2 Clamp(float2 value, float2 min, float2 max) => Min(Max(value, min), max);
    public static float2 Floor(float2 value) => new(MathF.Floor(value.X), MathF.Floor(value.Y));

    /// <summary>The point as a row vector times the 2D affine matrix, translation (row Z) included.</summary>
    public static float2 Transform(float2 position, in float3x2 matrix) => position.X * matrix.X + position.Y * matrix.Y + matrix.Z;

    /// <summary>Narrows a double vector to floats, each component rounded to the nearest float.</summary>
    public static float2 Pack(in double2 value, Ellatix.Numerics.Pack.Float mode = Ellatix.Numerics.Pack.Float.None) => (float2)value;

    /// <summary>Converts whole numbers (sizes, pixel positions) to floats.</summary>
    public static float2 Unpack(in int2 value) => new(value.X, value.Y);

    /// <summary>Widens to doubles, exactly.</summary>
    public readonly double2 Unpack() => this;

    public readonly bool Equals(float2 other) => this == other;
    public override readonly bool Equals(object obj) => obj is float2 other && this == other;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"<{X}, {Y}>";
}
