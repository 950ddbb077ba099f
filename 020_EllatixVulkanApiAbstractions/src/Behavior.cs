namespace Ellatix.VulkanApi.Abstractions;

/// <summary>
/// Describes how stored values are treated when they are read back.
/// </summary>
public enum Behavior
{
    /// <summary> No alteration. </summary>
    None = 0,

    /// <summary> Normalize values to the range [0, 1]. </summary>
    Normalize = 1,

    /// <summary> Scale values by a factor. </summary>
    Scale = 2,
}
