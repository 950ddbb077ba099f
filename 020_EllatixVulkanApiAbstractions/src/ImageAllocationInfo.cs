/*
 * Sequential-layout record of a Vulkan image and its memory allocation; the handle and allocator
 * are read through the embedded AllocationInfo.
 */
using System.Runtime.InteropServices;
using Ellatix.Logging;
using Vortice.Vulkan;

namespace Ellatix.VulkanApi.Abstractions;

[StructLayout(LayoutKind.Sequential)]
public struct ImageAllocationInfo
{
    public VkImage Image;
    public VkExtent3D Extent;
    public VkFormat Format;
    public int MipLevels;
    public int ArrayLayers;
    public AllocationInfo MemAllocationInfo;

    public nint AllocHandle => MemAllocationInfo.AllocHandle;

    /// <summary>
    /// Throws InvalidCastException when that allocator is not an IImageAllocator.
    /// </summary>
    public IImageAllocator Allocator => (IImageAllocator)MemAllocationInfo.Allocator;
}
