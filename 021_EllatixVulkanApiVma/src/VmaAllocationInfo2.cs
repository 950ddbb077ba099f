/*
 * Embeds the 56-byte VmaAllocationInfo at offset 0 and appends a block size at 56 and a Bool32 at
 * 64, padded to 72 bytes.
 */
using System.Runtime.InteropServices;
using Ellatix;

namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaAllocationInfo2" />
[StructLayout(LayoutKind.Explicit, Size = 72)]
public struct VmaAllocationInfo2
{
    [FieldOffset(0)] public VmaAllocationInfo AllocationInfo;
    [FieldOffset(56)] public ByteSize BlockSize;
    [FieldOffset(64)] public Bool32 DedicatedMemory;
}
