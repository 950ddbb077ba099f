namespace Ellatix;

/// <summary>
/// Helpers on single floats.
/// </summary>
public static class Float
{
    /// <summary>Clamps to [0, 1].</summary>
    public static float Saturate(float value) => Math.Clamp(value, 0f, 1f);
}
