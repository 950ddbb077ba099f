/*
 * Three operation codes, 0 to 2, stored as a 32-bit unsigned value.
 */
namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaDefragmentationMoveOperation" />
public enum VmaDefragmentationMoveOperation : uint
{
    Copy = 0,
    Ignore = 1,
    Destroy = 2
}
