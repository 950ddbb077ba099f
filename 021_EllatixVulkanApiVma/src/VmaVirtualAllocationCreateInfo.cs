/*
 * A 32-byte virtual allocation request: size and alignment at 0 and 8, then 4-byte flags at 16
 * padded to 24, then a user data pointer.
 */
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Pointers;

namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaVirtualAllocationCreateInfo" />
[StructLayout(LayoutKind.Explicit, Size = 32)]
public struct VmaVirtualAllocationCreateInfo
{
    [FieldOffset(0)] public ByteSize Size;
    [FieldOffset(8)] public ByteSize Alignment;
    [FieldOffset(16)] public VmaVirtualAllocationCreateFlags Flags;
    [FieldOffset(24)] public Ptr PUserData;
}
