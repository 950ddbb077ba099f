/*
 * Wraps the core Vulkan device commands for buffers, images and device memory as extension methods
 * on a device handle wrapper. Each method casts an entry of the wrapper's function table to an
 * unmanaged function-pointer type that matches the command's C signature, then calls it with the
 * raw device handle first. Create, allocate and bind route their result through Check, so a
 * negative code becomes a VkResultError. MapMemory returns null instead of throwing, and flush and
 * invalidate hand the raw result back. The usual order is create, query requirements, allocate,
 * bind and map, then unmap, free and destroy to tear down.
 */
namespace Ellatix.VulkanApi;

/// <summary>
/// The device commands the wrappers call by their short names: object creation returns the new
/// handle and throws when the driver reports an error.
/// </summary>
public static unsafe partial class VkDeviceExtensions
{
    /// <summary>
    /// Throws for the error codes (the negative ones); success codes such as Timeout or
    /// SuboptimalKHR are the caller's to read.
    /// </summary>
    private static VkResult Check(VkResult result, string command)
    {
        // Vulkan error codes are all negative and success codes are zero or above, so this one
        // comparison splits them. For example, Timeout comes back unchanged, while an
        // out-of-memory code throws.
        if (result < 0)
        {
            throw new VkResultError(result, command);
        }

        return result;
    }

    public static VkBuffer CreateBuffer(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkBufferCreateInfo createInfo, VkAllocator? allocator = null)
    {
        // The driver writes this through &buffer. It is never returned from a failed call, because
        // Check throws first.
        VkBuffer buffer;
        // An in parameter may refer to storage inside a movable object, so it is pinned here. The
        // pointer is valid only until the block ends, which covers the native call.
        fixed (VkBufferCreateInfo* pCreateInfo = &createInfo)
        {
            Check(((delegate* unmanaged<VkDevice, VkBufferCreateInfo*, VkAllocationCallbacks*, VkBuffer*, VkResult>)handle.Functions.vkCreateBuffer.Invoke)(handle.Handle, pCreateInfo, allocator.AsPointer(), &buffer), "vkCreateBuffer");
        }

        return buffer;
    }

    public static void DestroyBuffer(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkBuffer buffer, VkAllocator? allocator = null) =>
        ((delegate* unmanaged<VkDevice, VkBuffer, VkAllocationCallbacks*, void>)handle.Functions.vkDestroyBuffer.Invoke)(handle.Handle, buffer, allocator.AsPointer());

    public static VkImage CreateImage(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkImageCreateInfo createInfo, VkAllocator? allocator = null)
    {
        VkImage image;
        fixed (VkImageCreateInfo* pCreateInfo = &createInfo)
        {
            Check(((delegate* unmanaged<VkDevice, VkImageCreateInfo*, VkAllocationCallbacks*, VkImage*, VkResult>)handle.Functions.vkCreateImage.Invoke)(handle.Handle, pCreateInfo, allocator.AsPointer(), &image), "vkCreateImage");
        }

        return image;
    }

    public static void DestroyImage(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkImage image, VkAllocator? allocator = null) =>
        ((delegate* unmanaged<VkDevice, VkImage, VkAllocationCallbacks*, void>)handle.Functions.vkDestroyImage.Invoke)(handle.Handle, image, allocator.AsPointer());

    public static VkDeviceMemory AllocateMemory(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkMemoryAllocateInfo allocateInfo, VkAllocator? allocator = null)
    {
        VkDeviceMemory memory;
        fixed (VkMemoryAllocateInfo* pAllocateInfo = &allocateInfo)
        {
            // A negative result, such as the device running out of memory, throws here before any
            // handle is returned.
            Check(((delegate* unmanaged<VkDevice, VkMemoryAllocateInfo*, VkAllocationCallbacks*, VkDeviceMemory*, VkResult>)handle.Functions.vkAllocateMemory.Invoke)(handle.Handle, pAllocateInfo, allocator.AsPointer(), &memory), "vkAllocateMemory");
        }

        return memory;
    }

    public static void FreeMemory(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkDeviceMemory memory, VkAllocator? allocator = null) =>
        ((delegate* unmanaged<VkDevice, VkDeviceMemory, VkAllocationCallbacks*, void>)handle.Functions.vkFreeMemory.Invoke)(handle.Handle, memory, allocator.AsPointer());

    /// <summary>
    /// The ByteSize offset converts to the ulong the command takes. The default leaves it at zero,
    /// which binds from the start of the memory object.
    /// </summary>
    public static void BindBufferMemory(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkBuffer buffer, VkDeviceMemory memory, ByteSize offset = default) =>
        Check(((delegate* unmanaged<VkDevice, VkBuffer, VkDeviceMemory, ulong, VkResult>)handle.Functions.vkBindBufferMemory.Invoke)(handle.Handle, buffer, memory, offset), "vkBindBufferMemory");

    public static void BindImageMemory(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkImage image, VkDeviceMemory memory, ByteSize offset = default) =>
        Check(((delegate* unmanaged<VkDevice, VkImage, VkDeviceMemory, ulong, VkResult>)handle.Functions.vkBindImageMemory.Invoke)(handle.Handle, image, memory, offset), "vkBindImageMemory");

    /// <summary>
    /// Maps a range of the memory; null when the driver refuses.
    /// </summary>
    public static void* MapMemory(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkDeviceMemory memory, ByteSize offset, ByteSize size, VkMemoryMapFlags flags = VkMemoryMapFlags.None)
    {
        // Starts as null, so a failed call leaves no stale pointer to hand back.
        void* data = null;
        var result = ((delegate* unmanaged<VkDevice, VkDeviceMemory, ulong, ulong, VkMemoryMapFlags, void**, VkResult>)handle.Functions.vkMapMemory.Invoke)(handle.Handle, memory, offset, size, flags, &data);
        // Only an exact Success counts. Any other code, negative or not, yields null instead of an
        // exception, so callers must test the pointer before they use it.
        return result == VkResult.Success ? data : null;
    }

    public static void UnmapMemory(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkDeviceMemory memory) =>
        ((delegate* unmanaged<VkDevice, VkDeviceMemory, void>)handle.Functions.vkUnmapMemory.Invoke)(handle.Handle, memory);

    /// <summary>
    /// The raw result comes back without Check. An empty span pins to a null pointer with a count
    /// of zero.
    /// </summary>
    public static VkResult FlushMappedMemoryRanges(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, ReadOnlySpan<VkMappedMemoryRange> ranges)
    {
        fixed (VkMappedMemoryRange* pRanges = ranges)
        {
            return ((delegate* unmanaged<VkDevice, int, VkMappedMemoryRange*, VkResult>)handle.Functions.vkFlushMappedMemoryRanges.Invoke)(handle.Handle, ranges.Length, pRanges);
        }
    }

    public static VkResult InvalidateMappedMemoryRanges(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, ReadOnlySpan<VkMappedMemoryRange> ranges)
    {
        fixed (VkMappedMemoryRange* pRanges = ranges)
        {
            return ((delegate* unmanaged<VkDevice, int, VkMappedMemoryRange*, VkResult>)handle.Functions.vkInvalidateMappedMemoryRanges.Invoke)(handle.Handle, ranges.Length, pRanges);
        }
    }
}
