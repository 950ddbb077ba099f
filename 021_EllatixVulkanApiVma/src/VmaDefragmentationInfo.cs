/*
 * Fixed 48-byte set of defragmentation parameters: a pool, per-pass byte and allocation limits,
 * and a break callback with its user data pointer.
 */
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Pointers;

namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaDefragmentationInfo" />
[StructLayout(LayoutKind.Explicit, Size = 48)]
public struct VmaDefragmentationInfo
{
    [FieldOffset(0)] public VmaDefragmentationFlags Flags;
    /// <summary>
    /// Offset 8 leaves bytes 4–7 after the 4-byte Flags unused.
    /// </summary>
    [FieldOffset(8)] public VmaPool Pool;
    [FieldOffset(16)] public ByteSize MaxBytesPerPass;
    [FieldOffset(24)] public uint MaxAllocationsPerPass;
    [FieldOffset(32)] public VmaCheckDefragmentationBreakFunction PfnBreakCallback;
    [FieldOffset(40)] public Ptr PBreakCallbackUserData;
}
