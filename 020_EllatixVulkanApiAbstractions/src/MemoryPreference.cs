namespace Ellatix.VulkanApi.Abstractions;

/// <summary>
/// Preference for where an allocation should be placed.
/// </summary>
public enum MemoryPreference : byte
{
    /// <summary>
    /// Default; no placement preference is stated.
    /// </summary>
    None,

    /// <summary>
    /// Ask for memory on the graphics card.
    /// </summary>
    PreferGpu,

    /// <summary>
    /// Ask for memory on the main processor side.
    /// </summary>
    PreferCpu
}
