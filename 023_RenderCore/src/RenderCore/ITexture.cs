/*
 * Small views onto Vulkan images: one gives an image with its subresource range and extent, the
 * others give an image view.
 */
using Ellatix.VulkanApi;

namespace RenderCore;

public interface IImageSubresourceRange
{
    VkImage Image { get; }
    VkImageSubresourceRange SubresourceRange { get; }
    VkExtent3D Extent { get; }
}

public interface IImageView
{
    VkImageView ImageView { get; }
}

public interface ITexture
{
    VkImage Image { get; }
    VkImageView ImageView { get; }
}
