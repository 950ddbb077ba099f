namespace Ellatix.VulkanApi.Abstractions;

/// <summary>
/// Represents an image that needs to be staged for transfer
/// </summary>
public struct ImageStagingRange
{
    /// <summary>
    /// The target image to stage
    /// </summary>
    public VkImage Image;

    /// <summary>
    /// The local subresource range of the image to stage
    /// </summary>
    public VkImageSubresourceRange SubresourceRange;

    /// <summary>
    /// The offset
    /// </summary>
    public VkOffset3D Offset;

    /// <summary>
    /// The width, height and depth of the staged area
    /// </summary>
    public VkExtent3D Extent;

    /// <summary>
    /// Creates an image staging range from an image and subresource range
    /// </summary>
    public static ImageStagingRange FromImage(VkImage image, VkExtent3D extent3D, VkImageSubresourceRange subresourceRange)
    {
        // The whole image is staged from its origin, so extent3D should be the full extent of the
        // subresource.
        return new ImageStagingRange
        {
            Image = image,
            SubresourceRange = subresourceRange,
            Offset = new VkOffset3D { X = 0, Y = 0, Z = 0 },
            Extent = extent3D,
        };
    }

    /// <inheritdoc cref="FromImage(Ellatix.VulkanApi.VkImage,Ellatix.VulkanApi.VkExtent3D,Ellatix.VulkanApi.VkImageSubresourceRange)"/>
    public static ImageStagingRange FromPartition(ImageViewPartitionInfo subImage)
    {
        // The partition's offset and extent limit the copy to its sub-region of the shared image,
        // such as an atlas slot or array layer.
        return new ImageStagingRange
        {
            Image = subImage.VkImage,
            SubresourceRange = subImage.LocalSubresourceRange,
            Offset = subImage.Offset,
            Extent = subImage.Extent,
        };
    }

    /// <summary>
    /// The number of mip maps to stage
    /// </summary>
    public int MipLevels => SubresourceRange.LevelCount;
}
