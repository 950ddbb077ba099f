/*
 * Gives Vulkan objects readable debug names through VK_EXT_debug_utils, in DEBUG builds only. Both
 * public overloads return early unless the instance has that extension enabled. Both then end in
 * one private helper that pins the UTF-8 bytes and passes their address to
 * SetDebugUtilsObjectNameEXT.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance.Buffers;

namespace Ellatix.VulkanApi.Abstractions;

public static class DebugNameExtensions
{
    private const int MAX_DEBUG_NAME_LENGTH = 256;

    /// <summary>
    /// Because of Conditional("DEBUG"), calls are dropped from callers compiled without DEBUG, so
    /// their argument expressions are not evaluated there either.
    /// </summary>
    [Conditional("DEBUG")]
    public static void SetDebugName<T>(this Device device, T handle, string name)
        where T : IVulkanHandle
    {
        if (!device.PhysicalDevice.Instance.IsExtensionEnabled("VK_EXT_debug_utils"))
        {
            return;
        }

        var nameBuffer = SpanOwner<byte>.Allocate(MAX_DEBUG_NAME_LENGTH);
        var length = Ellatix.Strings.Utf8.GetBytes(name.AsSpan(), nameBuffer.Span);
        // Vulkan reads the name up to a null byte, so the terminator goes right after the encoded
        // bytes, outside the slice passed on.
        nameBuffer.Span[length] = 0;
        device.SetDebugName(handle.VkObjectType, handle.VkHandle, nameBuffer.Span[..length]);
    }

    [Conditional("DEBUG")]
    public static void SetDebugName<T>(this Device device, T handle, ReadOnlySpan<byte> name)
        where T : IVulkanHandle
    {
        if (!device.PhysicalDevice.Instance.IsExtensionEnabled("VK_EXT_debug_utils"))
        {
            return;
        }

        device.SetDebugName(handle.VkObjectType, handle.VkHandle, name);
    }

    private static unsafe void SetDebugName(this Device device, VkObjectType objectType, nint handle, ReadOnlySpan<byte> name)
    {
        fixed (byte* namePtr = &name.GetPinnableReference())
        {
            device.SetDebugUtilsObjectNameEXT(new VkDebugUtilsObjectNameInfoEXT
            {
                ObjectType = objectType,
                ObjectHandle = handle,
                ObjectName = namePtr
            });
        }
    }
}
