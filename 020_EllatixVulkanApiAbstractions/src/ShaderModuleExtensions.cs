/*
 * Creates a shader module from SPIR-V bytes, pinning the span and reinterpreting it as 32-bit
 * words for the create info.
 */
using Ellatix.Pointers.Extensions;
using CommunityToolkit.HighPerformance;

namespace Ellatix.VulkanApi.Abstractions;

public static class ShaderModuleExtensions
{
    public static unsafe VkShaderModule FromSpirv(
        Device device,
        ReadOnlySpan<byte> bytes,
        VkAllocator allocator)
    {
        fixed (byte* pinned = bytes)
        {
            var createInfo = new VkShaderModuleCreateInfo
            {
                Code = bytes.Cast<byte, int>().AsPointer(),
                CodeSize = (ByteSize64)ByteSize.Of(bytes),
            };
            return device.CreateShaderModule(ref createInfo, allocator);
        }
    }
}
