using System.Runtime.InteropServices;
using Ellatix;

namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaStatistics" />
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct VmaStatistics
{
    /// <summary>
    /// Number of <see cref="VkDeviceMemory" /> Vulkan memory blocks allocated. 
    /// </summary>
    [FieldOffset(0)]
    public uint BlockCount;

    /// <summary>
    /// Number of <see cref="VmaAllocation" /> allocation objects allocated. 
    /// </summary>
    [FieldOffset(4)]
    public uint AllocationCount;

    /// <summary>
    /// Total number of bytes occupied by all <see cref="VkDeviceMemory" /> blocks.
    /// </summary>
    [FieldOffset(8)]
    public ByteSize BlockBytes;

    /// <summary>
    /// Total number of bytes occupied by all <see cref="VmaAllocation" /> allocations.
    /// </summary>
    [FieldOffset(16)]
    public ByteSize AllocationBytes;
}
