namespace Ellatix.VulkanApi;

public static class VkFlagsExtensions
{
    /// <summary>
    /// True when every bit of flag is set.
    /// </summary>
    public static bool IsSet(this VkQueueFlags flags, VkQueueFlags flag) => (flags & flag) == flag;
}
