namespace DORDEREN;

/// <summary>
/// Extension methods for <see cref="EngineFlags"/>.
/// </summary>
public static class EngineFlagsEx
{
    /// <summary>
    /// Returns true if all other flags are set. Convenience.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static bool IsSet(this EngineFlags self, EngineFlags other) => (self & other) == other;
}
