/*
 * Three 8-byte handles at offsets 0, 8 and 16 for the instance, physical device and device, 24
 * bytes in all.
 */
using System.Runtime.InteropServices;

namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaAllocatorInfo" />
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct VmaAllocatorInfo
{
    [FieldOffset(0)] public VkInstance Instance;
    [FieldOffset(8)] public VkPhysicalDevice PhysicalDevice;
    [FieldOffset(16)] public VkDevice Device;
}
