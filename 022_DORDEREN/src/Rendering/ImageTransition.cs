/*
 * Packages an image, a subresource range and source and destination barrier states, and turns them
 * into a VkImageMemoryBarrier2 for a synchronization2 pipeline barrier.
 */
using Ellatix.VulkanApi;

namespace DORDEREN.Rendering
{
public readonly struct ImageTransition
{
	public readonly VkImage Image;

	public readonly VkImageSubresourceRange Range;

	public readonly ImageBarrierInfo Src;
	public readonly ImageBarrierInfo Dst;

	public ImageTransition(VkImage inImage, ImageBarrierInfo inSrc, ImageBarrierInfo inDst, VkImageSubresourceRange inRange)
	{
		Image = inImage;
		Src = inSrc;
		Dst = inDst;
		Range = inRange;
	}

	public ImageTransition(VkImage inImage, ImageBarrierInfo inSrc, ImageBarrierInfo inDst)
	{
		Image = inImage;
		Src = inSrc;
		Dst = inDst;
		// Defaults to the colour aspect, mip 0 and layer 0, one of each. Depth, mipmapped or
		// layered images need the constructor that takes a range.
		Range = Subresource();
	}

	public static VkImageSubresourceRange Subresource(VkImageAspectFlags aspect = VkImageAspectFlags.Color, int mipLevel = 0, int levelCount = 1,
		int baseArrayLayer = 0, int layerCount = 1)
	{
		return new VkImageSubresourceRange
		{
			AspectMask = aspect,
			BaseMipLevel = mipLevel,
			LevelCount = levelCount,
			BaseArrayLayer = baseArrayLayer,
			LayerCount = layerCount
		};
	}

	public VkImageMemoryBarrier2 CreateBarrier2()
	{
		// The old layout and source masks come from Src, and the new ones from Dst. Both queue
		// family indices are -1, the all-bits-set ignored value, so no queue ownership transfer is
		// made.
		return new VkImageMemoryBarrier2
		{
			Image = Image,
			OldLayout = Src.Layout,
			SrcAccessMask = Src.AccessMask,
			SrcStageMask = Src.StageMask,
			SrcQueueFamilyIndex = -1,
			NewLayout = Dst.Layout,
			DstAccessMask = Dst.AccessMask,
			DstStageMask = Dst.StageMask,
			DstQueueFamilyIndex = -1,
			SubresourceRange = Range
		};
	}
}
}
