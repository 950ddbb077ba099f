/*
 * Lets an IImageAllocator create an ImageEx directly from CreateInfo.
 */
namespace Ellatix.VulkanApi.Abstractions;

public static class ImageExExtensions
{
    public static ImageEx CreateImage(this IImageAllocator allocator, ImageEx.CreateInfo createInfo) => new(allocator, createInfo);
}
