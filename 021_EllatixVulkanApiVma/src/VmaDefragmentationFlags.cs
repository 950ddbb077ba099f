/*
 * Defragmentation flags, where the four algorithm bits 0x1, 0x2, 0x4 and 0x8 together make
 * FlagAlgorithmMask, 0xF.
 */
namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaDefragmentationFlagBits" />
[Flags]
public enum VmaDefragmentationFlags : uint
{
    None = 0,
    FlagAlgorithmFastBit = 0x1,
    FlagAlgorithmBalancedBit = 0x2,
    FlagAlgorithmFullBit = 0x4,
    FlagAlgorithmExtensiveBit = 0x8,
    FlagAlgorithmMask = 0xF,
    FlagBitsMaxEnum = 0x7FFFFFFF
}
