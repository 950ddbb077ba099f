namespace Ellatix.FmodApi;

/// <summary>
/// Only the "unspecified" sentinel is defined here; platform-specific indices are passed as raw
/// ulong casts.
/// </summary>
[Flags]
public enum PortIndex : ulong
{
    /// <summary>
    /// All 64 bits are set, and this must never be used as a real index.
    /// </summary>
    None = ulong.MaxValue,      /* This port's index is not specified. */
}
