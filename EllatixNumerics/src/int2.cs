/*
 * Holds a pair of ints for pixel sizes and positions, with subtraction, scaling, component-wise
 * Min, deconstruction and conversion to float2.
 */
namespace Ellatix.Numerics;

/// <summary>
/// Two ints in a row (x, y, 8 bytes): sizes and positions in pixels.
/// </summary>
public struct int2 : IEquatable<int2>
{
    public int X;
    public int Y;

    public int2(int x, int y)
    {
        X = x;
        Y = y;
    }

    public int2(int value) : this(value, value)
    {
    }

    public static int2 Zero => default;
    public static int2 One => new(1);

    public static int2 operator -(int2 a, int2 b) => new(a.X - b.X, a.Y - b.Y);
    /// <summary>
    /// Overflow wraps unless the build enables checked arithmetic.
    /// </summary>
    public static int2 operator *(int2 a, int s) => new(a.X * s, a.Y * s);
    public static bool operator ==(int2 a, int2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(int2 a, int2 b) => !(a == b);

    /// <summary>
    /// Deconstruct lets callers write var (width, height) = size.
    /// </summary>
    public readonly void Deconstruct(out int x, out int y) => (x, y) = (X, Y);

    /// <summary>
    /// Min works per component, so Min((4, 1), (2, 3)) is (2, 1), which need not equal either
    /// input.
    /// </summary>
    public static int2 Min(int2 a, int2 b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y));

    /// <summary>Converts to floats.</summary>
    public readonly float2 Unpack() => new(this);

    public readonly bool Equals(int2 other) => this == other;
    public override readonly bool Equals(object obj) => obj is int2 other && this == other;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"<{X}, {Y}>";
}
