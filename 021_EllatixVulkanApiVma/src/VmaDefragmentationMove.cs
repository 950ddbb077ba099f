/*
 * One 24-byte move entry: a 4-byte operation code padded to offset 8, then the source allocation
 * handle and the temporary destination allocation handle.
 */
using System.Runtime.InteropServices;
using Ellatix;

namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaDefragmentationMove" />
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct VmaDefragmentationMove
{
    [FieldOffset(0)] public VmaDefragmentationMoveOperation Operation;
    [FieldOffset(8)] public VmaAllocation SrcAllocation;
    [FieldOffset(16)] public VmaAllocation DstTmpAllocation;
}
