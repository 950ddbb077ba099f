namespace DORDEREN;

/// <summary>
/// Bits of a profiler tag's flags, which its samples and their frame carry.
/// </summary>
public static class SampleFlags
{
    /// <summary>
    /// The zone wraps a profiler frame of its own, so the frame tree opens down to it.
    /// </summary>
    public const uint IsProfilerFrame = 1u << 0;
}
