namespace Ellatix.VulkanApi;

/// <summary>
/// Vulkan's special index values under their C# names.
/// </summary>
public static class Vk
{
    public const int QueueFamilyIgnored = -1;
}

public static class VkSubpass
{
    public const int External = -1;
}
