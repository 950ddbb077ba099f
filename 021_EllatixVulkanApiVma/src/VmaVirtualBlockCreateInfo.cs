/*
 * Settings for a 24-byte virtual block: its total size, 4-byte flags padded out to offset 16, and
 * an allocation callbacks pointer.
 */
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Pointers;

namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaVirtualBlockCreateInfo" />
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct VmaVirtualBlockCreateInfo
{
    [FieldOffset(0)] public ByteSize Size;
    [FieldOffset(8)] public VmaVirtualBlockCreateFlags Flags;
    [FieldOffset(16)] public Ptr<VkAllocationCallbacks> PAllocationCallbacks;
}
