/*
 * Named colours are built afresh on each read, mostly from float3 values that the implicit
 * conversion gives an alpha of 1. Preset keeps a single float4 and converts to and from the other
 * colour forms on demand. Byte forms go out through byte4.Pack, which clamps, scales by 255 and
 * rounds, and come back in through float4.Unpack. A byte3 first becomes a byte4 with alpha 255, so
 * every incoming form ends up as the stored float4.
 */
namespace Ellatix.Numerics;

/// <summary>
/// Named colours, and <see cref="Preset"/>, the colour value that settings and UI code keep.
/// </summary>
public static class Color
{
    /// <summary>
    /// Unlike the other names, Clear has alpha 0 as well, so it is fully transparent black.
    /// </summary>
    public static Preset Clear => new(float4.Zero);
    public static Preset Black => float3.Rgb(0f, 0f, 0f);
    public static Preset White => float3.Rgb(1f, 1f, 1f);
    public static Preset Gray => float3.Grayscale(0.5f);
    public static Preset Red => float3.Rgb(1f, 0f, 0f);
    public static Preset Green => float3.Rgb(0f, 1f, 0f);
    public static Preset Blue => float3.Rgb(0f, 0f, 1f);
    public static Preset Yellow => float3.Rgb(1f, 1f, 0f);
    public static Preset Cyan => float3.Rgb(0f, 1f, 1f);
    public static Preset Magenta => float3.Rgb(1f, 0f, 1f);

    /// <summary>
    /// A colour as normalized red, green, blue and alpha; made from any of the colour forms
    /// (float3 with alpha 1, float4, byte3 and byte4 on 0..255).
    /// </summary>
    public readonly struct Preset : IEquatable<Preset>
    {
        public readonly float4 Value;

        public Preset(float4 value) => Value = value;

        public Preset(Preset value) => Value = value.Value;

        public static Preset Gray => Color.Gray;
        public static Preset Cyan => Color.Cyan;

        public float4 AsFloat4 => Value;
        public float3 AsFloat3 => Value.XYZ;
        /// <summary>
        /// For example, a component of 0.2 gives 0.2 * 255 = 51, and 1.5 is clamped to 1 and gives
        /// 255.
        /// </summary>
        public byte4 AsByte4 => byte4.Pack(Value);

        public static implicit operator Preset(float4 value) => new(value);
        public static implicit operator Preset(float3 value) => new(new float4(value, 1f));
        public static implicit operator Preset(byte4 value) => new(float4.Unpack(value));
        /// <summary>
        /// This goes through the byte4 conversion, so the byte3 becomes opaque: alpha 255, which
        /// unpacks as the alpha of the stored float4.
        /// </summary>
        public static implicit operator Preset(byte3 value) => new byte4(value, 255);
        public static implicit operator float4(Preset value) => value.Value;
        public static implicit operator float3(Preset value) => value.AsFloat3;
        public static implicit operator byte4(Preset value) => value.AsByte4;
        /// <summary>
        /// The alpha byte is dropped here.
        /// </summary>
        public static implicit operator byte3(Preset value) => value.AsByte4.XYZ;

        public bool Equals(Preset other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Preset other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }
}
