using Ellatix.GlfwApi;
using Ellatix.VulkanApi;

namespace Core;

/// <summary>
/// Exclusive full screen for the swapchain, which only Windows drivers offer
/// (VK_EXT_full_screen_exclusive). The device bindings carry none of its commands or structs, so
/// the mode is never taken: swapchains are made without it, nothing is ever lost or released,
/// and a swapchain always matches the request, since no other one can be had.
/// </summary>
public static class WindowsFullScreenExclusive
{
	public static void Request(bool inExclusive)
	{
	}

	public static bool RequestMatchesSwapchain => true;

	public static void AddInstanceExtensions(HashSet<string> inExtensions)
	{
	}

	public static void AddDeviceExtensions(PhysicalDevice inPhysicalDevice, HashSet<string> inExtensions)
	{
	}

	public static void Load(Device inDevice)
	{
	}

	/// <summary>The swapchain create info chain entry; none without the mode.</summary>
	public static unsafe void* Next(GlfwWindow inWindow) => null;

	public static bool TryGetSurfaceCapabilities(PhysicalDevice inPhysicalDevice, VkSurfaceKHR inSurface, out VkSurfaceCapabilitiesKHR outCapabilities)
	{
		outCapabilities = default;
		return false;
	}

	public static bool NeedsRebuild(bool inWindowFocused) => false;

	public static void RetryAcquire(Device inDevice, VkSwapchainKHR inSwapchain, bool inWindowFocused)
	{
	}

	public static bool ModeLost(VkResult inResult) => inResult == VkResult.ErrorFullScreenExclusiveModeLostEXT;

	public static void Release(Device inDevice, VkSwapchainKHR inSwapchain)
	{
	}
}
