/*
 * Pool flags, where AlgorithmMask equals LinearAlgorithmBit, 0x04, so the mask isolates only that
 * bit.
 */
namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaPoolCreateFlagBits" />
[Flags]
public enum VmaPoolCreateFlags : uint
{
    None = 0,
    IgnoreBufferImageGranularityBit = 0x02,
    LinearAlgorithmBit = 0x04,
    AlgorithmMask = 0x04,
    FlagBitsMaxEnum = 0x7FFFFFFF
}
