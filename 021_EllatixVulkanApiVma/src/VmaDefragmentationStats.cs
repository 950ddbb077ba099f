using System.Runtime.InteropServices;
using Ellatix;

namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaDefragmentationStats" />
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct VmaDefragmentationStats
{
    /// <summary>
    /// Total number of bytes that have been copied while moving allocations to different places.
    /// </summary>
    [FieldOffset(0)] public ByteSize BytesMoved;

    /// <summary>
    /// Total number of bytes that have been released to the system by freeing empty <see cref="VkDeviceMemory" /> objects.
    /// </summary>
    [FieldOffset(8)] public ByteSize BytesFreed;

    /// <summary>
    /// Number of allocations that have been moved to different places.
    /// </summary>
    [FieldOffset(16)] public uint AllocationsMoved;

    /// <summary>
    /// Number of empty <see cref="VkDeviceMemory" /> objects that have been released to the system.
    /// </summary>
    [FieldOffset(20)] public uint DeviceMemoryBlocksFreed;
}
