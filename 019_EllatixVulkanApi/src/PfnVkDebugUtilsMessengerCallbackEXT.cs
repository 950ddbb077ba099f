namespace Ellatix.VulkanApi;

/// <summary>
/// The debug messenger callback as Vulkan calls it: severity, types, the message data and the
/// user data pointer; returning false lets the call that raised the message go on.
/// </summary>
public readonly unsafe struct PfnVkDebugUtilsMessengerCallbackEXT(
    delegate* unmanaged[Cdecl]<VkDebugUtilsMessageSeverityFlagsEXT, VkDebugUtilsMessageTypeFlagsEXT, VkDebugUtilsMessengerCallbackDataEXT*, void*, Bool32> invoke)
{
    public readonly delegate* unmanaged[Cdecl]<VkDebugUtilsMessageSeverityFlagsEXT, VkDebugUtilsMessageTypeFlagsEXT, VkDebugUtilsMessengerCallbackDataEXT*, void*, Bool32> Invoke = invoke;
}
