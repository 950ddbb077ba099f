/*
 * Allocate and free function pointers plus a user data pointer, in 8-byte slots at offsets 0, 8
 * and 16.
 */
using System.Runtime.InteropServices;
using Ellatix.Pointers;

namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaDeviceMemoryCallbacks" />
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct VmaDeviceMemoryCallbacks
{
    [FieldOffset(0)] public VmaAllocateDeviceMemoryFunction PfnAllocate;
    [FieldOffset(8)] public VmaFreeDeviceMemoryFunction PfnFree;
    [FieldOffset(16)] public Ptr PUserData;
}
