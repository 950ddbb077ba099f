/*
 * Device extensions that create a VMA allocator, wrap it with the device and destroy it.
 */
using System.Runtime.CompilerServices;

namespace Ellatix.VulkanApi.Vma;

public static class VmaDeviceExtensions
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe VmaAllocator CreateVmaAllocator(this Device device, VmaAllocatorCreateInfo pCreateInfo)
    {
        var pAllocator = new VmaAllocatorHandle();
        // VMA reads the stack copy of the create info and writes the new allocator into the zeroed
        // handle.
        var result     = PInvoke.vmaCreateAllocator(&pCreateInfo, &pAllocator);
        if (result != VkResult.Success)
        {
            throw new System.Exception("Failed to create VmaAllocator");
        }

        return new VmaAllocator(device, pAllocator);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void DestroyVmaAllocator(this Device device, VmaAllocator allocator)
    {
        PInvoke.vmaDestroyAllocator(allocator.VkHandle);
    }
}
