/*
 * Input for an allocation request, laid out at explicit byte offsets in a fixed 48-byte block so
 * native code can read it as is.
 */
using System.Runtime.InteropServices;
using Ellatix.Pointers;

namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaAllocationCreateInfo" />
[StructLayout(LayoutKind.Explicit, Size = 48)]
public struct VmaAllocationCreateInfo
{
    [FieldOffset(0)] public VmaAllocationCreateFlags Flags;
    [FieldOffset(4)] public VmaMemoryUsage Usage;
    [FieldOffset(8)] public VkMemoryPropertyFlags RequiredFlags;
    [FieldOffset(12)] public VkMemoryPropertyFlags PreferredFlags;
    [FieldOffset(16)] public uint MemoryTypeBits;
    /// <summary>
    /// Offset 24 leaves bytes 20–23 unused, so Pool sits on an 8-byte boundary.
    /// </summary>
    [FieldOffset(24)] public VmaPool Pool;
    [FieldOffset(32)] public Ptr PUserData;
    [FieldOffset(40)] public float Priority;
}
