using System;
using Ellatix.Vulkan;

namespace Ellatix.VulkanApi.Abstractions;

public class FrameResources : IDisposable
{
	#region Data

	private Device device;

	/// Index of the frame corresponding to each set of color and depth attachments.
	public int FrameIndex = 0;

	public VkFramebuffer Framebuffer = VkFramebuffer.NullHandle;

	/// Image to store the color data, for presenting and resolving to other images.
	public VkImage ColorImage = VkImage.NullHandle;

	/// <summary>
	/// When false, the color image and its memory belong to another owner, and Dispose destroys
	/// only the view.
	/// </summary>
	public bool OwnsColorImage = false;
	public VkDeviceMemory ColorImageMemory = VkDeviceMemory.NullHandle;

	/// Image view to read the color image.
	public VkImageView ColorImageView = VkImageView.NullHandle;

	/// Image to store the depth buffer.
	public VkImage DepthImage = VkImage.NullHandle;

	public VkDeviceMemory DepthImageMemory = VkDeviceMemory.NullHandle;

	/// Image view to read the depth image.
	public VkImageView DepthImageView = VkImageView.NullHandle;

	/// Intermediate image to store multisampled data.
	public VkImage MultisampledImage = VkImage.NullHandle;

	public VkDeviceMemory MultisampledImageMemory = VkDeviceMemory.NullHandle;

	/// Image view to read the multisampled image.
	public VkImageView MultisampledImageView = VkImageView.NullHandle;

	/// Allocator to use with Vulkan objects within this structure.
	public required VkAllocator Allocator;

	#endregion

	public FrameResources(Device inDevice)
	{
		device = inDevice;
	}

	/// <summary>
	/// Every handle is passed as is; Vulkan ignores null handles, so attachments that were never
	/// created are skipped. Views go first, before the images they read.
	/// </summary>
	public void Dispose()
	{
		// Dispose images.
		device.DestroyImageView(ColorImageView, Allocator);
		device.DestroyImageView(DepthImageView, Allocator);
		device.DestroyImageView(MultisampledImageView, Allocator);

		// An image that is not owned must not be destroyed or freed here.
		if (OwnsColorImage)
		{
			device.DestroyImage(ColorImage, Allocator);
			device.FreeMemory(ColorImageMemory, Allocator);
		}

		device.DestroyImage(DepthImage, Allocator);
		device.DestroyImage(MultisampledImage, Allocator);
		device.FreeMemory(DepthImageMemory, Allocator);
		device.FreeMemory(MultisampledImageMemory, Allocator);

		// Dispose framebuffer.
		device.DestroyFramebuffer(Framebuffer, Allocator);
	}
}
