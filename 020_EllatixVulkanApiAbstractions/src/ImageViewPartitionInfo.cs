namespace Ellatix.VulkanApi.Abstractions;

/// <summary>
/// A region of an image view: a run of array layers and, inside them, an offset and extent. A
/// partitioner hands these out of a backing partition that covers the whole view.
/// </summary>
public struct ImageViewPartitionInfo
{
    public ImageViewEx ImageView;
    public ImageEx Image;
    public int ArrayCount;
    public int ArrayOffset;
    public VkExtent3D Extent;
    public VkOffset3D Offset;
    public IImageViewPartitioner? Partitioner;

    public ImageViewPartitionInfo(ImageViewEx imageView, int arrayCount, int arrayOffset, VkExtent3D extent, VkOffset3D offset, IImageViewPartitioner? partitioner)
    {
        ImageView = imageView;
        Image = imageView.Image;
        ArrayCount = arrayCount;
        ArrayOffset = arrayOffset;
        Extent = extent;
        Offset = offset;
        Partitioner = partitioner;
    }

    public readonly VkImage VkImage => Image.VkImage;

    /// <summary>
    /// The view's subresource range narrowed to this partition's array layers.
    /// </summary>
    public readonly VkImageSubresourceRange LocalSubresourceRange => ImageView.SubresourceRange with
    {
        BaseArrayLayer = ArrayOffset,
        LayerCount = ArrayCount
    };

    /// <summary>
    /// What a partitioner is asked for: the extent of the region and how many layers it spans.
    /// </summary>
    public struct CreateInfo
    {
        public VkExtent3D Extent;
        public int LayerCount;
    }
}
