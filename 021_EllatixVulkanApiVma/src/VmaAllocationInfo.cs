/*
 * Fixed 56-byte record describing one allocation: its memory type, device memory, offset and size,
 * plus mapped-data, user-data and name pointers.
 */
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Pointers;

namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaAllocationInfo" />
[StructLayout(LayoutKind.Explicit, Size = 56)]
public struct VmaAllocationInfo
{
    [FieldOffset(0)] public uint MemoryType;
    /// <summary>
    /// Offset 8 leaves bytes 4–7 after the 4-byte MemoryType unused.
    /// </summary>
    [FieldOffset(8)] public VkDeviceMemory DeviceMemory;
    [FieldOffset(16)] public ByteSize Offset;
    [FieldOffset(24)] public ByteSize Size;
    [FieldOffset(32)] public Ptr PMappedData;
    [FieldOffset(40)] public Ptr PUserData;
    [FieldOffset(48)] public Ptr<byte> PName;
}
