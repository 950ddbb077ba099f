/*
 * Holds three ints for texel and cell extents and offsets, with indexed access, subtraction,
 * component-wise Max and value equality.
 */
namespace Ellatix.Numerics;

/// <summary>
/// Three ints in a row (x, y, z, 12 bytes): extents and offsets of texels and cells.
/// </summary>
public struct int3 : IEquatable<int3>
{
    public int X;
    public int Y;
    public int Z;

    public int3(int x, int y, int z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public int3(int2 xy, int z) : this(xy.X, xy.Y, z)
    {
    }

    public int3(int value) : this(value, value, value)
    {
    }

    public static int3 Zero => default;
    public static int3 One => new(1);

    public int this[int index]
    {
        // Index 0, 1 and 2 map to X, Y and Z. Any other index throws on read and on write, so a
        // loop over axes must stay within 0..2.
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

    /// <summary>
    /// Subtraction gives the per-axis offset from b to a; overflow wraps unless checked arithmetic
    /// is on.
    /// </summary>
    public static int3 operator -(int3 a, int3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static bool operator ==(int3 a, int3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(int3 a, int3 b) => !(a == b);

    /// <summary>
    /// Max works per axis: Max((1, 5, 2), (3, 0, 2)) is (3, 5, 2), and Max(extent, One) keeps every
    /// axis at least 1.
    /// </summary>
    public static int3 Max(int3 a, int3 b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));

    public readonly bool Equals(int3 other) => this == other;
    public override readonly bool Equals(object obj) => obj is int3 other && this == other;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"<{X}, {Y}, {Z}>";
}
