using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;

namespace Core;

/// <summary>
/// Upload helpers over a device context.
/// </summary>
public static class ImGuiPlanet
{
	/// <summary>
	/// A staging pool on the context's allocator that submits to its main queue.
	/// </summary>
	public static StagingPool CreateStagingPool(IVulkanContext inContext, int inInitialCommandBufferCount = 1, VkCommandBufferLevel inLevel = VkCommandBufferLevel.Primary)
		=> inContext.Allocator.CreateStagingPool(inContext.MainQueue, inInitialCommandBufferCount, inLevel);
}
