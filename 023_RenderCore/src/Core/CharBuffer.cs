namespace Core;

/// <summary>
/// Provides constant values for Char Buffers.
/// </summary>
public static class CharBuffer
{
    /// <summary>
    /// Each constant's name spells out its own value.
    /// </summary>
    public const int _128 = 128;

    public const int _256 = 256;

    public const int _1024 = 1024;
}
