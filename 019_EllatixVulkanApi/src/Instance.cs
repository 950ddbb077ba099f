/*
 * Wraps a Vulkan instance: it loads the function table on construction, caches the physical
 * devices on first request and destroys the instance with its allocator on Dispose.
 */
using System.Runtime.CompilerServices;

namespace Ellatix.VulkanApi;

/// <summary>
/// A Vulkan instance with its instance-level function table and the physical devices it reports.
/// </summary>
public sealed unsafe class Instance : VulkanHandleWrapper<VkInstance, VkInstance.FunctionTable>, IDisposable
{
    private readonly VkAllocator? _allocator;
    private readonly HashSet<string> _enabledExtensions;
    private PhysicalDevice[]? _physicalDevices;

    internal Instance(VkInstance handle, VkAllocator? allocator, HashSet<string>? enabledExtensions) : base(handle, new StrongBox<VkInstance.FunctionTable>())
    {
        _allocator = allocator;
        // Copies the set, so later changes by the caller do not alter what IsExtensionEnabled
        // reports; null becomes empty.
        _enabledExtensions = enabledExtensions is null ? [] : [.. enabledExtensions];
        VulkanLoader.Load(ref Functions, name => VulkanLoader.GetInstanceProc(handle, name));
    }

    public IReadOnlyList<PhysicalDevice> PhysicalDevices
    {
        get
        {
            // Enumerates once with a count call followed by a write call, then caches the
            // wrappers, so devices that appear later are not seen.
            if (_physicalDevices is null)
            {
                var handles = new VkPhysicalDevice[this.EnumeratePhysicalDevicesInternal_Count()];
                this.EnumeratePhysicalDevicesInternal_Write(handles);
                // Each wrapper gets this instance and shares its function table.
                _physicalDevices = Array.ConvertAll(handles, h => new PhysicalDevice(this, h));
            }

            return _physicalDevices;
        }
    }

    public bool IsExtensionEnabled(string name) => _enabledExtensions.Contains(name);

    public void Dispose()
    {
        ((delegate* unmanaged<VkInstance, VkAllocationCallbacks*, void>)Functions.vkDestroyInstance.Invoke)(Handle, _allocator.AsPointer());
    }

    public ref struct CreateInfo
    {
        public void* Next;
        public VkApplicationInfo AppInfo;
        public VkInstanceCreateFlags Flags;
        public HashSet<string> EnabledExtensions;
        public HashSet<string> EnabledLayers;
    }
}
