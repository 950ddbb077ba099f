/*
 * Virtual block flags, where AlgorithmMask equals LinearAlgorithmBit, 0x1, so masking isolates
 * just that bit.
 */
namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaVirtualBlockCreateFlagBits" />
[Flags]
public enum VmaVirtualBlockCreateFlags : uint
{
    None = 0,
    LinearAlgorithmBit = 0x00000001,
    AlgorithmMask = 0x00000001,
    FlagBitsMaxEnum = 0x7FFFFFFF
}
