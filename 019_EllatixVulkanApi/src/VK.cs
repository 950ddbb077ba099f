namespace Ellatix.Vulkan;

/// <summary>
/// Vulkan's API constants.
/// </summary>
public static class VK
{
    public const ulong WHOLE_SIZE = ulong.MaxValue;
}
