/*
 * Wraps each Vulkan object handle in a readonly struct with one pointer-sized field. Handles of
 * different object kinds then cannot be passed in each other's place, yet each struct has the
 * layout of the raw handle in native calls. Every struct pairs its value with the VkObjectType tag
 * for its kind through IVulkanHandle, and reports emptiness through INullable by comparing the
 * value with zero. The extension classes take and return these structs directly in their unmanaged
 * function-pointer signatures. Nothing here creates, owns or destroys the native object.
 */
namespace Ellatix.VulkanApi;

// The handles beside VkDevice (VkDevice.gen.cs), in its shape: a readonly value holding the
// native handle, null when zero. VkInstance keeps its function table in VkInstance.gen.cs.

public readonly partial struct VkInstance(nint handle) : IVulkanHandle, INullable
{
    /// <summary>
    /// Left at its default value, whose VkHandle is 0, so IsNull on it returns true; new
    /// VkInstance(0) behaves the same way.
    /// </summary>
    public static VkInstance NullHandle;
    /// <summary>
    /// Fixed per type rather than stored, so every value of the struct, the null one included,
    /// reports the same object kind.
    /// </summary>
    public VkObjectType VkObjectType => VkObjectType.Instance;
    /// <summary>
    /// Set once from the primary constructor parameter; a readonly struct with a get-only property
    /// allows no later change, so every copy carries the handle it was built with.
    /// </summary>
    public nint VkHandle { get; } = handle;
    /// <summary>
    /// Zero is the only null test, so a non-zero handle to an object that has already been
    /// destroyed still reports false.
    /// </summary>
    public bool IsNull() => VkHandle == 0;
}

/// <summary>
/// Obtained by enumeration from an instance rather than created, so there is no destroy call for
/// it, and it stays usable as long as that instance.
/// </summary>
public readonly struct VkPhysicalDevice(nint handle) : IVulkanHandle, INullable
{
    public static VkPhysicalDevice NullHandle;
    public VkObjectType VkObjectType => VkObjectType.PhysicalDevice;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

/// <summary>
/// Retrieved from a logical device rather than created, and released together with that device.
/// </summary>
public readonly struct VkQueue(nint handle) : IVulkanHandle, INullable
{
    public static VkQueue NullHandle;
    public VkObjectType VkObjectType => VkObjectType.Queue;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

/// <summary>
/// Allocated from a VkCommandPool and freed with or back to that pool; like VkInstance,
/// VkPhysicalDevice and VkQueue, it is a dispatchable handle.
/// </summary>
public readonly struct VkCommandBuffer(nint handle) : IVulkanHandle, INullable
{
    public static VkCommandBuffer NullHandle;
    public VkObjectType VkObjectType => VkObjectType.CommandBuffer;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

/// <summary>
/// Non-dispatchable handles such as this one are opaque numbers that the driver hands back from
/// create calls; the struct only carries the number.
/// </summary>
public readonly struct VkBuffer(nint handle) : IVulkanHandle, INullable
{
    public static VkBuffer NullHandle;
    public VkObjectType VkObjectType => VkObjectType.Buffer;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

public readonly struct VkCommandPool(nint handle) : IVulkanHandle, INullable
{
    public static VkCommandPool NullHandle;
    public VkObjectType VkObjectType => VkObjectType.CommandPool;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

public readonly struct VkDescriptorPool(nint handle) : IVulkanHandle, INullable
{
    public static VkDescriptorPool NullHandle;
    public VkObjectType VkObjectType => VkObjectType.DescriptorPool;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

/// <summary>
/// Allocated from a VkDescriptorPool; destroying or resetting that pool frees every set taken from
/// it, whatever handles are still held here.
/// </summary>
public readonly struct VkDescriptorSet(nint handle) : IVulkanHandle, INullable
{
    public static VkDescriptorSet NullHandle;
    public VkObjectType VkObjectType => VkObjectType.DescriptorSet;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

public readonly struct VkDescriptorSetLayout(nint handle) : IVulkanHandle, INullable
{
    public static VkDescriptorSetLayout NullHandle;
    public VkObjectType VkObjectType => VkObjectType.DescriptorSetLayout;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

public readonly struct VkDeviceMemory(nint handle) : IVulkanHandle, INullable
{
    public static VkDeviceMemory NullHandle;
    public VkObjectType VkObjectType => VkObjectType.DeviceMemory;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

public readonly struct VkFence(nint handle) : IVulkanHandle, INullable
{
    public static VkFence NullHandle;
    public VkObjectType VkObjectType => VkObjectType.Fence;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

public readonly struct VkFramebuffer(nint handle) : IVulkanHandle, INullable
{
    public static VkFramebuffer NullHandle;
    public VkObjectType VkObjectType => VkObjectType.Framebuffer;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

public readonly struct VkImage(nint handle) : IVulkanHandle, INullable
{
    public static VkImage NullHandle;
    public VkObjectType VkObjectType => VkObjectType.Image;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

public readonly struct VkImageView(nint handle) : IVulkanHandle, INullable
{
    public static VkImageView NullHandle;
    public VkObjectType VkObjectType => VkObjectType.ImageView;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

public readonly struct VkPipeline(nint handle) : IVulkanHandle, INullable
{
    public static VkPipeline NullHandle;
    public VkObjectType VkObjectType => VkObjectType.Pipeline;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

public readonly struct VkPipelineCache(nint handle) : IVulkanHandle, INullable
{
    public static VkPipelineCache NullHandle;
    public VkObjectType VkObjectType => VkObjectType.PipelineCache;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

public readonly struct VkPipelineLayout(nint handle) : IVulkanHandle, INullable
{
    public static VkPipelineLayout NullHandle;
    public VkObjectType VkObjectType => VkObjectType.PipelineLayout;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

public readonly struct VkRenderPass(nint handle) : IVulkanHandle, INullable
{
    public static VkRenderPass NullHandle;
    public VkObjectType VkObjectType => VkObjectType.RenderPass;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

public readonly struct VkSampler(nint handle) : IVulkanHandle, INullable
{
    public static VkSampler NullHandle;
    public VkObjectType VkObjectType => VkObjectType.Sampler;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

public readonly struct VkSemaphore(nint handle) : IVulkanHandle, INullable
{
    public static VkSemaphore NullHandle;
    public VkObjectType VkObjectType => VkObjectType.Semaphore;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

public readonly struct VkShaderModule(nint handle) : IVulkanHandle, INullable
{
    public static VkShaderModule NullHandle;
    public VkObjectType VkObjectType => VkObjectType.ShaderModule;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

public readonly struct VkQueryPool(nint handle) : IVulkanHandle, INullable
{
    public static VkQueryPool NullHandle;
    public VkObjectType VkObjectType => VkObjectType.QueryPool;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

/// <summary>
/// Belongs to an instance rather than a device, which is why DestroySurfaceKHR is called on the
/// instance wrapper.
/// </summary>
public readonly struct VkSurfaceKHR(nint handle) : IVulkanHandle, INullable
{
    public static VkSurfaceKHR NullHandle;
    public VkObjectType VkObjectType => VkObjectType.SurfaceKHR;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

public readonly struct VkSwapchainKHR(nint handle) : IVulkanHandle, INullable
{
    public static VkSwapchainKHR NullHandle;
    public VkObjectType VkObjectType => VkObjectType.SwapchainKHR;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

public readonly struct VkAccelerationStructureKHR(nint handle) : IVulkanHandle, INullable
{
    public static VkAccelerationStructureKHR NullHandle;
    public VkObjectType VkObjectType => VkObjectType.AccelerationStructureKHR;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}

/// <summary>
/// Like the surface, the messenger is an instance-level object, tagged with its own object kind.
/// </summary>
public readonly struct VkDebugUtilsMessengerEXT(nint handle) : IVulkanHandle, INullable
{
    public static VkDebugUtilsMessengerEXT NullHandle;
    public VkObjectType VkObjectType => VkObjectType.DebugUtilsMessengerEXT;
    public nint VkHandle { get; } = handle;
    public bool IsNull() => VkHandle == 0;
}
