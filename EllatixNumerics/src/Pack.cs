namespace Ellatix.Numerics;

/// <summary>
/// Options of the <c>Pack</c> methods, which narrow components (double to float, a normalized
/// float to a byte).
/// </summary>
public static class Pack
{
    /// <summary>
    /// How a floating-point component is packed. A double narrowed to a float always rounds to
    /// the nearest float, whatever the option; a normalized [0, 1] float packed into a byte is
    /// scaled to 0..255 and rounded to the nearest step.
    /// </summary>
    public enum Float
    {
        None,
        RoundToNearest,
        From,
        Half,
        Normalized,
    }
}

/// <summary>
/// Options of the <c>Unpack</c> methods, which widen components (float to double).
/// </summary>
public static class Unpack
{
    /// <summary>Widening a float to a double is exact, so there is only the default.</summary>
    public enum Float
    {
        Default,
    }
}

/// <summary>
/// Single-component packing used where a colour is built channel by channel.
/// </summary>
public static class PackUtils
{
    public static class Float
    {
        /// <summary>A normalized [0, 1] value as a byte 0..255, rounded to the nearest step.</summary>
        public static byte ToByte(float value, Pack.Float mode) => (byte)MathF.Round(Math.Clamp(value, 0f, 1f) * 255f);
    }
}
