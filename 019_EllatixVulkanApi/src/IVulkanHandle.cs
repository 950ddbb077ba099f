namespace Ellatix.VulkanApi;

/// <summary>
/// A Vulkan object handle: its object type and native value, as debug names and wrappers read them.
/// </summary>
public interface IVulkanHandle
{
    VkObjectType VkObjectType { get; }
    nint VkHandle { get; }
}

/// <summary>
/// Function table of wrappers whose handle has no commands of its own.
/// </summary>
public struct VkEmptyTable;
