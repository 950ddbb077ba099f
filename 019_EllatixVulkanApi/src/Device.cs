/*
 * Creates a Vulkan logical device and hands out queue and command buffer wrappers that call
 * through its function table. The constructor creates the device with the physical device's
 * instance-level vkCreateDevice. It then fills the device-level table through vkGetDeviceProcAddr,
 * so the table is ready only once construction succeeds. Queue takes the device's table box and
 * CommandBuffer keeps a reference to its Device, so they all see one table. Dispose destroys the
 * device with the allocator it was created with.
 */
using System.Runtime.CompilerServices;

namespace Ellatix.VulkanApi;

/// <summary>
/// A logical device made on a physical device, with its device-level function table loaded
/// through vkGetDeviceProcAddr. Queues and command buffers made from it share the table.
/// </summary>
public unsafe class Device : VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable>, IDisposable
{
    /// <summary>
    /// Kept so that Dispose hands vkDestroyDevice the same allocation callbacks that vkCreateDevice
    /// received.
    /// </summary>
    protected readonly VkAllocator? _vkAllocator;

    /// <summary>
    /// The handle starts as default and is set only after creation succeeds; the new StrongBox is
    /// this device's own table, later shared with its queues.
    /// </summary>
    public Device(PhysicalDevice physicalDevice, CreateInfo createInfo) : base(default, new StrongBox<VkDevice.FunctionTable>())
    {
        PhysicalDevice = physicalDevice;
        _vkAllocator = createInfo.Allocator;

        // Native UTF-8 copies of the extension names, freed in the finally block whether creation
        // succeeds or throws.
        var extensions = Utf8Strings.Alloc(createInfo.Extensions);
        try
        {
            fixed (VkDeviceQueueCreateInfo* queues = createInfo.QueueCreateInfos)
            {
                var info = new VkDeviceCreateInfo
                {
                    Next = createInfo.Next,
                    QueueCreateInfoCount = createInfo.QueueCreateInfos.Length,
                    QueueCreateInfos = queues,
                    EnabledExtensionCount = createInfo.Extensions?.Count ?? 0,
                    EnabledExtensionNames = extensions,
                    EnabledFeatures = createInfo.Features
                };
                VkDevice handle;
                // vkCreateDevice comes from the physical device's instance-level table, since the
                // device table cannot be loaded before a device exists.
                var create = (delegate* unmanaged<VkPhysicalDevice, VkDeviceCreateInfo*, VkAllocationCallbacks*, VkDevice*, VkResult>)
                    physicalDevice.Functions.vkCreateDevice.Invoke;
                var result = create(physicalDevice.Handle, &info, _vkAllocator.AsPointer(), &handle);
                // On failure the constructor throws with Handle still default, and the extension
                // strings are still freed.
                if (result != VkResult.Success)
                {
                    throw new VkResultError(result, "vkCreateDevice");
                }

                Handle = handle;
            }
        }
        finally
        {
            Utf8Strings.Free(extensions, createInfo.Extensions?.Count ?? 0);
        }

        // Device functions are looked up through vkGetDeviceProcAddr, which is itself an
        // instance-level lookup. The handle is copied to a local that the lookup lambda captures.
        var getDeviceProcAddr = (delegate* unmanaged<VkDevice, byte*, nint>)VulkanLoader.GetInstanceProc(physicalDevice.Instance.Handle, "vkGetDeviceProcAddr");
        var device = Handle;
        VulkanLoader.Load(ref Functions, name => VulkanLoader.GetDeviceProc(device, getDeviceProcAddr, name));
    }

    public PhysicalDevice PhysicalDevice { get; }

    public Queue GetQueue(int queueFamilyIndex, int queueIndex = 0)
    {
        VkQueue queue;
        ((delegate* unmanaged<VkDevice, int, int, VkQueue*, void>)Functions.vkGetDeviceQueue.Invoke)(Handle, queueFamilyIndex, queueIndex, &queue);
        return new Queue(this, queue) { Family = queueFamilyIndex, Index = queueIndex };
    }

    /// <summary>
    /// Allocates count command buffers of the given level from the pool.
    /// </summary>
    public List<CommandBuffer> AllocateCommandBuffers(VkCommandPool commandPool, VkCommandBufferLevel level, int count)
    {
        // One handle slot per requested buffer; each handle is then wrapped with this device, so
        // its commands go through this table.
        var handles = new VkCommandBuffer[count];
        this.AllocateCommandBuffersInternal(new VkCommandBufferAllocateInfo { CommandPool = commandPool, Level = level, CommandBufferCount = count }, handles);
        var commandBuffers = new List<CommandBuffer>(count);
        foreach (var handle in handles)
        {
            commandBuffers.Add(new CommandBuffer(this, handle));
        }

        return commandBuffers;
    }

    public void FreeCommandBuffers(VkCommandPool commandPool, params ReadOnlySpan<CommandBuffer> commandBuffers)
    {
        // The native call needs a contiguous handle array, so the handles are copied to the stack;
        // each buffer's own Device is not consulted.
        var handles = stackalloc VkCommandBuffer[commandBuffers.Length];
        for (var i = 0; i < commandBuffers.Length; i++)
        {
            handles[i] = commandBuffers[i].Handle;
        }

        ((delegate* unmanaged<VkDevice, VkCommandPool, int, VkCommandBuffer*, void>)Functions.vkFreeCommandBuffers.Invoke)(Handle, commandPool, commandBuffers.Length, handles);
    }

    public void WaitIdle() => ((delegate* unmanaged<VkDevice, VkResult>)Functions.vkDeviceWaitIdle.Invoke)(Handle);

    public virtual void Dispose()
    {
        ((delegate* unmanaged<VkDevice, VkAllocationCallbacks*, void>)Functions.vkDestroyDevice.Invoke)(Handle, _vkAllocator.AsPointer());
    }

    /// <summary>
    /// A ref struct because it holds a ReadOnlySpan; a null Extensions counts as no extensions.
    /// </summary>
    public ref struct CreateInfo
    {
        public HashSet<string> Extensions;
        public Ptr<VkPhysicalDeviceFeatures> Features;
        public ReadOnlySpan<VkDeviceQueueCreateInfo> QueueCreateInfos;
        public Ptr Next;
        public VkAllocator? Allocator;
    }
}

/// <summary>
/// A queue of a device, calling through the device's function table.
/// </summary>
public sealed class Queue : VulkanHandleWrapper<VkQueue, VkDevice.FunctionTable>
{
    /// <summary>
    /// Shares the device's table box, so the queue calls the same device-level functions.
    /// </summary>
    public Queue(Device device, VkQueue handle) : base(handle, device.FunctionsBox)
    {
        Device = device;
    }

    public Device Device { get; }

    /// <summary>
    /// The queue family the queue belongs to.
    /// </summary>
    public int Family { get; init; }

    /// <summary>
    /// The queue's index within its family.
    /// </summary>
    public int Index { get; init; }
}

/// <summary>
/// A command buffer of a device, calling through the device's function table. It is a value, so a
/// default one is the null command buffer.
/// </summary>
public readonly struct CommandBuffer(Device device, VkCommandBuffer handle) : IVulkanHandle, INullable
{
    public Device Device { get; } = device;

    public VkCommandBuffer Handle { get; } = handle;

    public VkObjectType VkObjectType => Handle.VkObjectType;

    public nint VkHandle => Handle.VkHandle;

    public bool IsNull() => Handle.IsNull();

    /// <summary>
    /// Lets a CommandBuffer be passed wherever a raw VkCommandBuffer handle is expected.
    /// </summary>
    public static implicit operator VkCommandBuffer(CommandBuffer commandBuffer) => commandBuffer.Handle;
}
