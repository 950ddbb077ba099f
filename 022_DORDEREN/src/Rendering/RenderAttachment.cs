/*
 * Describes one dynamic-rendering attachment and copies its fields into a
 * VkRenderingAttachmentInfo on request.
 */
using Ellatix.VulkanApi;

namespace DORDEREN.Rendering
{
public readonly struct RenderAttachment
{
	public required VkImageView ImageView { get; init; }
	public required VkImageLayout Layout { get; init; }

	/// <summary>
	/// The resolve fields are optional. Left at their zero defaults, they request no resolve.
	/// </summary>
	public VkResolveModeFlags ResolveMode { get; init; }
	public VkImageView ResolveImageView { get; init; }
	public VkImageLayout ResolveImageLayout { get; init; }

	public required VkAttachmentLoadOp LoadOp { get; init; }
	public required VkAttachmentStoreOp StoreOp { get; init; }
	public required VkClearValue ClearValue { get; init; }

	public VkRenderingAttachmentInfo ToAttachmentInfo()
	{
		return new VkRenderingAttachmentInfo
		{
			ImageView = ImageView,
			ImageLayout = Layout,
			ResolveMode = ResolveMode,
			ResolveImageView = ResolveImageView,
			ResolveImageLayout = ResolveImageLayout,
			LoadOp = LoadOp,
			StoreOp = StoreOp,
			ClearValue = ClearValue
		};
	}
}
}
