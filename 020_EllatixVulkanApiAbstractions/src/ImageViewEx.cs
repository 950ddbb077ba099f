/*
 * Pairs a VkImageView with the ImageEx it was made from, the device that created it and its
 * allocation callbacks, and can describe itself as a partition covering the image. Dispose
 * destroys only the view, and the image stays allocated.
 */
using Ellatix.Vulkan;

namespace Ellatix.VulkanApi.Abstractions;

/// <summary>
/// An image view wraps an <see cref="ImageEx" /> for use as an attachment or texture.
/// </summary>
public readonly partial struct ImageViewEx : IDisposable, INullable
{
    private readonly Device _device;
    private readonly VkAllocator _allocator;

    public readonly ImageEx Image;

    public readonly VkImageView VkImageView;
    public readonly VkImageViewType Type;

    public readonly VkImageSubresourceRange SubresourceRange;

    public ImageViewEx(Device device, ImageEx image, VkImageView imageView, VkImageViewType imageViewType, VkImageSubresourceRange subresourceRange, VkAllocator allocator)
    {
        _device = device;
        _allocator = allocator;
        Image = image;
        VkImageView = imageView;
        Type = imageViewType;
        SubresourceRange = subresourceRange;
    }

    public void Dispose()
    {
        _device.DestroyImageView(VkImageView, _allocator);
    }

    public ImageViewPartitionInfo AsPartition()
    {
        if (IsNull())
        {
            throw new NullReferenceException(nameof(VkImageView));
        }

        // The partition uses the image's array layer count and full extent, not the view's
        // subresource range.
        return new ImageViewPartitionInfo(
            this,
            Image.AllocationInfo.ArrayLayers,
            0,
            Image.Extent,
            default,
            null);
    }

    /// <summary>
    /// Converting a null view throws, just as AsPartition does.
    /// </summary>
    public static implicit operator ImageViewPartitionInfo(ImageViewEx inValue) => inValue.AsPartition();
}
