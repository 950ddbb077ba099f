namespace Ellatix.VulkanApi;

/// <summary>
/// A Vulkan function pointer as the loader returns it, before it is called with its own signature.
/// </summary>
public readonly unsafe struct PfnVkVoidFunction
{
    public readonly delegate* unmanaged<void> Invoke;
}
