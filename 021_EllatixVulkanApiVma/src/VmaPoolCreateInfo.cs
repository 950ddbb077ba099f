/*
 * Fixed 56-byte pool settings: memory type index, flags, block size, minimum and maximum block
 * counts, priority, minimum alignment and a pointer at offset 48.
 */
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Pointers;

namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaPoolCreateInfo" />
[StructLayout(LayoutKind.Explicit, Size = 56)]
public struct VmaPoolCreateInfo
{
    [FieldOffset(0)] public uint MemoryTypeIndex;
    [FieldOffset(4)] public VmaPoolCreateFlags Flags;
    [FieldOffset(8)] public ByteSize BlockSize;
    [FieldOffset(16)] public nuint MinBlockCount;
    [FieldOffset(24)] public nuint MaxBlockCount;
    [FieldOffset(32)] public float Priority;
    /// <summary>
    /// Offset 40 leaves bytes 36–39 after the 4-byte Priority unused.
    /// </summary>
    [FieldOffset(40)] public ByteSize MinAllocationAlignment;
    [FieldOffset(48)] public Ptr PMemoryAllocateNext;
}
