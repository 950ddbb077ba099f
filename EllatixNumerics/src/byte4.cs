using Ellatix.Numerics.Pack;

namespace Ellatix.Numerics;

/// <summary>
/// Four bytes in a row (x, y, z, w, 4 bytes); as a colour red, green, blue and alpha, 0..255.
/// </summary>
public struct byte4 : IEquatable<byte4>
{
    public byte X;
    public byte Y;
    public byte Z;
    public byte W;

    public byte4(byte x, byte y, byte z, byte w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public byte4(byte3 xyz, byte w) : this(xyz.X, xyz.Y, xyz.Z, w)
    {
    }

    public static byte4 Zero => default;

    public byte R { readonly get => X; set => X = value; }
    public byte G { readonly get => Y; set => Y = value; }
    public byte B { readonly get => Z; set => Z = value; }
    public byte A { readonly get => W; set => W = value; }

    public byte3 XYZ { readonly get => new(X, Y, Z); set => (X, Y, Z) = (value.X, value.Y, value.Z); }

    public static bool operator ==(byte4 a, byte4 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
    public static bool operator !=(byte4 a, byte4 b) => !(a == b);

    /// <summary>The colour as 0xAARRGGBB: red in bits 16–23, green in 8–15, blue in 0–7.</summary>
    public static explicit operator uint(byte4 value) => (uint)value.W << 24 | (uint)value.X << 16 | (uint)value.Y << 8 | value.Z;

    public static byte4 Rgb(byte r, byte g, byte b) => new(r, g, b, 255);
    public static byte4 Grayscale(byte value, byte alpha = 255) => new(value, value, value, alpha);

    /// <summary>Packs a normalized colour: each component clamped to [0, 1], times 255, rounded.</summary>
    public static byte4 Pack(in float4 value, Float mode = Float.Normalized) =>
        new(ToByte(value.X), ToByte(value.Y), ToByte(value.Z), ToByte(value.W));

    /// <inheritdoc cref="Pack(in float4, Float)"/>
    public static byte4 Pack(in double4 value, Float mode = Float.Normalized) => Pack((float4)value, mode);

    private static byte ToByte(float value) => (byte)MathF.Round(Math.Clamp(value, 0f, 1f) * 255f);

    public readonly bool Equals(byte4 other) => this == other;
    public override readonly bool Equals(object obj) => obj is byte4 other && this == other;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override readonly string ToString() => $"<{X}, {Y}, {Z}, {W}>";
}
