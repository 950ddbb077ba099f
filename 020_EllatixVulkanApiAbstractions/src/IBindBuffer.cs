/*
 * Gives a native buffer handle and its binding byte offset.
 */
namespace Ellatix.VulkanApi.Abstractions;

public interface IBindBuffer
{
    VkBuffer VkBuffer { get; }
    ByteSize BindOffset { get; }
}
