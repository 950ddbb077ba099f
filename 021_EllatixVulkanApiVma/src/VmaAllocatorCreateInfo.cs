/*
 * Fixed 88-byte record of allocator settings: instance and device handles, a preferred heap block
 * size, the Vulkan API version, and pointers to callbacks, heap size limits, a function table and
 * external memory handle types.
 */
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Pointers;

namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaAllocatorCreateInfo" />
[StructLayout(LayoutKind.Explicit, Size = 88)]
public struct VmaAllocatorCreateInfo
{
    [FieldOffset(0)] public VmaAllocatorCreateFlags Flags;
    /// <summary>
    /// Offset 8 leaves bytes 4–7 after the 4-byte Flags unused, so the handles start 8-byte
    /// aligned.
    /// </summary>
    [FieldOffset(8)] public VkPhysicalDevice PhysicalDevice;
    [FieldOffset(16)] public VkDevice Device;
    [FieldOffset(24)] public ByteSize PreferredLargeHeapBlockSize;
    [FieldOffset(32)] public Ptr<VkAllocationCallbacks> PAllocationCallbacks;
    [FieldOffset(40)] public Ptr<VmaDeviceMemoryCallbacks> PDeviceMemoryCallbacks;
    [FieldOffset(48)] public Ptr<ByteSize> PHeapSizeLimit;
    [FieldOffset(56)] public Ptr<VmaVulkanFunctions> PVulkanFunctions;
    [FieldOffset(64)] public VkInstance Instance;
    [FieldOffset(72)] public uint VulkanApiVersion;
    [FieldOffset(80)] public Ptr<VkFlags> PTypeExternalMemoryHandleTypes;
}
