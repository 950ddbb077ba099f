namespace Ellatix.Vulkan;

/// <summary>
/// Vulkan's API constants.
/// </summary>
public static class VK
{
    public const ulong WHOLE_SIZE = ulong.MaxValue;
    public const int QUEUE_FAMILY_IGNORED = -1;
    public const uint SHADER_UNUSED_KHR = uint.MaxValue;
}
