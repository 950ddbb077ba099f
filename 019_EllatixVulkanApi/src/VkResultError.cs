namespace Ellatix.VulkanApi;

/// <summary>
/// Thrown when a Vulkan command returns an error code; the code is kept for callers that recover
/// from some of them (an out-of-date swapchain, a lost device).
/// </summary>
public class VkResultError(VkResult result, string command) : Exception($"{command} failed: {result}")
{
    public VkResult Result { get; } = result;
}
