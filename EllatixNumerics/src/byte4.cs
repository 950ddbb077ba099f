using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Ellatix.Numerics;

/// <summary>
/// Four bytes in a row (x, y, z, w, 4 bytes); as a colour red, green, blue and alpha, 0..255.
/// </summary>
public struct byte4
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

    /// <summary>The colour as 0xAARRGGBB: red in bits 16–23, green in 8–15, blue in 0–7.</summary>
    public static implicit operator uint(byte4 value) => (uint)value.W << 24 | (uint)value.X << 16 | (uint)value.Y << 8 | value.Z;

    /// <summary>The four bytes as a span over this colour.</summary>
    [UnscopedRef]
    public Span<byte> AsSpan() => MemoryMarshal.CreateSpan(ref X, 4);

    public static byte4 Rgb(byte r, byte g, byte b) => new(r, g, b, 255);
    public static byte4 Grayscale(byte value, byte alpha = 255) => new(value, value, value, alpha);

    /// <summary>Packs a normalized colour: each component clamped to [0, 1], times 255, rounded.</summary>
    public static byte4 Pack(in float4 value, Ellatix.Numerics.Pack.Float mode = Ellatix.Numerics.Pack.Float.Normalized) =>
        new(PackUtils.Float.ToByte(value.X, mode), PackUtils.Float.ToByte(value.Y, mode), PackUtils.Float.ToByte(value.Z, mode), PackUtils.Float.ToByte(value.W, mode));

    /// <inheritdoc cref="Pack(in float4, Float)"/>
    public static byte4 Pack(in double4 value, Ellatix.Numerics.Pack.Float mode = Ellatix.Numerics.Pack.Float.Normalized) => Pack((float4)value, mode);

    public override readonly string ToString() => $"<{X}, {Y}, {Z}, {W}>";
}
