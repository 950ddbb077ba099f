/*
 * A 24-byte result for one virtual allocation: its offset and size as ByteSize values, then its
 * user data pointer.
 */
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Pointers;

namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaVirtualAllocationInfo" />
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct VmaVirtualAllocationInfo
{
    [FieldOffset(0)] public ByteSize Offset;
    [FieldOffset(8)] public ByteSize Size;
    [FieldOffset(16)] public Ptr PUserData;
}
