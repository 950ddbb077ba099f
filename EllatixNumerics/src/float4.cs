/*
 * Provides a four-float vector used both as a homogeneous point or direction and as an RGBA
 * colour. It offers component-wise arithmetic, swizzles, a row-vector transform by float4x4 and
 * conversion from double4. Every swizzle and colour property reads or writes the same four fields,
 * so R and X, or RGB and XYZ, share one storage.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Ellatix.Numerics;

/// <summary>
/// Four floats laid out as native code and shaders take them (x, y, z, w in a row, 16 bytes).
/// As a colour, X Y Z W are red, green, blue and alpha.
/// </summary>
public struct float4 : IEquatable<float4>
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public float4(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public float4(float value) : this(value, value, value, value)
    {
    }

    public float4(float3 xyz, float w) : this(xyz.X, xyz.Y, xyz.Z, w)
    {
    }

    public float4(float2 xy, float z, float w) : this(xy.X, xy.Y, z, w)
    {
    }

    public float4(float2 xy, float2 zw) : this(xy.X, xy.Y, zw.X, zw.Y)
    {
    }

    public static float4 Zero => default;
    public static float4 One => new(1f);

    public float R { readonly get => X; set => X = value; }
    public float G { readonly get => Y; set => Y = value; }
    public float B { readonly get => Z; set => Z = value; }
    public float A { readonly get => W; set => W = value; }

    /// <summary>
    /// The getters build new vectors from the named components. The setters copy components back
    /// and leave the others unchanged: setting YZW to (5, 6, 7) on (1, 2, 3, 4) gives (1, 5, 6, 7).
    /// </summary>
    public float2 XY { readonly get => new(X, Y); set => (X, Y) = (value.X, value.Y); }
    public float2 ZW { readonly get => new(Z, W); set => (Z, W) = (value.X, value.Y); }
    public float3 XYZ { readonly get => new(X, Y, Z); set => (X, Y, Z) = (value.X, value.Y, value.Z); }
    public float3 YZW { readonly get => new(Y, Z, W); set => (Y, Z, W) = (value.X, value.Y, value.Z); }
    public float4 RGBA { readonly get => this; set => this = value; }
    public float3 RGB { readonly get => XYZ; set => XYZ = value; }

    public float this[int index]
    {
        // Index 0 to 3 map to X to W; anything else throws, on read and on write.
        readonly get => index switch { 0 => X, 1 => Y, 2 => Z, 3 => W, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
        set
        {
            switch (index)
            {
                case 0: X = value; break;
                case 1: Y = value; break;
                case 2: Z = value; break;
                case 3: W = value; break;
                default: throw new ArgumentOutOfRangeException(nameof(index));
            }
        }
    }

    public static float4 operator +(float4 a, float4 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);
    public static float4 operator -(float4 a, float4 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.W - b.W);
    public static float4 operator *(float4 a, float4 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z, a.W * b.W);
    /// <summary>
    /// Division is component-wise. A zero component of b gives infinity, or NaN when a's component
    /// is zero too.
    /// </summary>
    public static float4 operator /(float4 a, float4 b) => new(a.X / b.X, a.Y / b.Y, a.Z / b.Z, a.W / b.W);
    public static float4 operator *(float4 a, float s) => new(a.X * s, a.Y * s, a.Z * s, a.W * s);
    public static float4 operator *(float s, float4 a) => a * s;
    public static float4 operator /(float4 a, float s) => new(a.X / s, a.Y / s, a.Z / s, a.W / s);
    public static bool operator ==(float4 a, float4 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
    public static bool operator !=(float4 a, float4 b) => !(a == b);

    /// <summary>The four components as a span over this vector.</summary>
    [UnscopedRef]
    public Span<float> AsSpan() => MemoryMarshal.CreateSpan(ref X, 4);

    /// <summary>
    /// Each double is rounded to the nearest float; out-of-range magnitudes become infinity.
    /// </summary>
    public static explicit operator float4(double4 value) => new((float)value.X, (float)value.Y, (float)value.Z, (float)value.W);

    public readonly float LengthSquared() => Dot(this, this);
    public readonly float Length() => MathF.Sqrt(LengthSquared());

    public static float Dot(float4 a, float4 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;

    /// <summary>A zero vector has no direction and gives NaN components.</summary>
    public static float4 Normalize(float4 value) => value / value.Length();

    /// <summary>Like <see cref="Normalize"/>, but a zero vector stays zero.</summary>
    public static float4 NormalizeOrZero(float4 value)
    {
        // A zero or NaN length fails the > 0 test and returns Zero.
        var length = value.Length();
        return length > 0f ? value / length : Zero;
    }

    /// <summary>
    /// t is not clamped, so values outside 0..1 extrapolate. Halfway from black (0, 0, 0, 1) to
    /// white (1, 1, 1, 1) gives (0.5, 0.5, 0.5, 1).
    /// </summary>
    public static float4 Lerp(float4 a, float4 b, float t) => a + (b - a) * t;

    /// <summary>The vector as a row vector times the matrix.</summary>
    public static float4 Transform(float4 value, in float4x4 matrix) =>
        value.X * matrix.X + value.Y * matrix.Y + value.Z * matrix.Z + value.W * matrix.W;

    /// <summary>
    /// Each result is a weighted sum of the matrix rows. (1, 2, 3, 1) times a matrix with row W =
    /// (5, 0, 0, 1) and identity elsewhere gives (6, 2, 3, 1); a w of 0 would leave the translation
    /// out.
    /// </summary>
    public readonly float4 Transform(in float4x4 matrix) => Transform(this, matrix);

    /// <summary>
    /// Alpha is fixed at 1, so the colour is opaque.
    /// </summary>
    public static float4 Rgb(float r, float g, float b) => new(r, g, b, 1f);
    public static float4 Rgba(float r, float g, float b, float a) => new(r, g, b, a);
    public static float4 Grayscale(float value, float alpha = 1f) => new(value, value, value, alpha);

    /// <summary>Narrows a double vector to floats, each component rounded to the nearest float.</summary>
    public static float4 Pack(in double4 value, Ellatix.Numerics.Pack.Float mode = Ellatix.Numerics.Pack.Float.None) => (float4)value;

    /// <summary>Reads a byte colour as normalized floats (0..255 to 0..1).</summary>
    public static float4 Unpack(in byte4 value) => new float4(value.X, value.Y, value.Z, value.W) / 255f;

    /// <summary>Widens to doubles (exact).</summary>
    public readonly double4 Unpack() => this;

    /// <summary>
    /// Comparison uses float == per component, so NaN never compares equal and 0 equals −0.
    /// </summary>
    public readonly bool Equals(float4 other) => this == other;
    public override readonly bool Equals(object obj) => obj is float4 other && this == other;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override readonly string ToString() => $"<{X}, {Y}, {Z}, {W}>";
}
