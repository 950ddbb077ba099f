using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Vma;

namespace DORDEREN;

/// <summary>
/// The game's device-memory allocator: the VMA allocator made for the renderer's device.
/// </summary>
public class DorderenVmaAllocator(Device device, VmaAllocatorHandle handle) : VmaAllocator(device, handle);
