/*
 * Reports whether the wrapped image view handle is null.
 */
namespace Ellatix.VulkanApi.Abstractions;

public readonly partial struct ImageViewEx
{
    public bool IsNull() => VkImageView.IsNull();
}
