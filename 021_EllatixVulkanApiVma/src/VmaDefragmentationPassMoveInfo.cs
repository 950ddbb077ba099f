/*
 * A count and a pointer to VmaDefragmentationMove entries, with the pointer placed at offset 8 for
 * alignment.
 */
using System.Runtime.InteropServices;
using Ellatix.Pointers;

namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaDefragmentationPassMoveInfo" />
[StructLayout(LayoutKind.Explicit, Size = 16)]
public struct VmaDefragmentationPassMoveInfo
{ 
    [FieldOffset(0)] public uint MoveCount;
    [FieldOffset(8)] public Ptr<VmaDefragmentationMove> PMoves;
}
