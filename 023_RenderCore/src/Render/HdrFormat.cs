namespace Render;

/// <summary>
/// Controls which HDR output format the swap chain uses.
/// </summary>
public enum HdrFormat {
    /// <summary>
    /// Zero value, so a default HdrFormat selects Auto.
    /// </summary>
    Auto = 0,
    Scrgb = 1,
    Hdr10 = 2,
}
