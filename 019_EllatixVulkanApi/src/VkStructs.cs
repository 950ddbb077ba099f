/*
 * Holds the structs that bring Vulkan up and back resources with memory. Application and instance
 * info create the instance, and queue infos feed the device create info. Each buffer or image
 * create info is followed by a memory requirements query and an allocation, with mapped memory
 * ranges for flushing or invalidating host writes.
 */
namespace Ellatix.VulkanApi;

// The Vulkan structs that callers fill or read by their own field names: Vulkan's layout, with
// PascalCase fields, counts and indices as int, and sType set by the parameterless constructor.

public unsafe struct VkApplicationInfo()
{
    public VkStructureType SType = VkStructureType.ApplicationInfo;
    public void* Next;
    public byte* ApplicationName;
    /// <summary>
    /// Versions are packed as major &lt;&lt; 22 | minor &lt;&lt; 12 | patch, so ApiVersion 1.3.0 is
    /// 4206592.
    /// </summary>
    public int ApplicationVersion;
    public byte* EngineName;
    public int EngineVersion;
    public int ApiVersion;
}

public unsafe struct VkInstanceCreateInfo()
{
    public VkStructureType SType = VkStructureType.InstanceCreateInfo;
    public void* Next;
    public VkInstanceCreateFlags Flags;
    public VkApplicationInfo* ApplicationInfo;
    public int EnabledLayerCount;
    /// <summary>
    /// Points to EnabledLayerCount null-terminated UTF-8 strings; the extension names follow the
    /// same form.
    /// </summary>
    public byte** EnabledLayerNames;
    public int EnabledExtensionCount;
    public byte** EnabledExtensionNames;
}

public unsafe struct VkDeviceQueueCreateInfo()
{
    public VkStructureType SType = VkStructureType.DeviceQueueCreateInfo;
    public void* Next;
    public VkDeviceQueueCreateFlags Flags;
    public int QueueFamilyIndex;
    public int QueueCount;
    /// <summary>
    /// Holds QueueCount priorities, each between 0 and 1.
    /// </summary>
    public float* QueuePriorities;
}

public unsafe struct VkDeviceCreateInfo()
{
    public VkStructureType SType = VkStructureType.DeviceCreateInfo;
    public void* Next;
    public uint Flags;
    public int QueueCreateInfoCount;
    public VkDeviceQueueCreateInfo* QueueCreateInfos;
    public int EnabledLayerCount;
    public byte** EnabledLayerNames;
    public int EnabledExtensionCount;
    public byte** EnabledExtensionNames;
    /// <summary>
    /// EnabledFeatures must be null when a features structure is chained through Next instead.
    /// </summary>
    public VkPhysicalDeviceFeatures* EnabledFeatures;
}

public unsafe struct VkBufferCreateInfo()
{
    public VkStructureType SType = VkStructureType.BufferCreateInfo;
    public void* Next;
    public VkBufferCreateFlags Flags;
    public ulong Size;
    public VkBufferUsageFlags Usage;
    public VkSharingMode SharingMode;
    public int QueueFamilyIndexCount;
    /// <summary>
    /// Read only under concurrent sharing.
    /// </summary>
    public int* QueueFamilyIndices;
}

public struct VkExtent3D(int width, int height, int depth)
{
    public int Width = width;
    public int Height = height;
    public int Depth = depth;
}

public unsafe struct VkImageCreateInfo()
{
    public VkStructureType SType = VkStructureType.ImageCreateInfo;
    public void* Next;
    public VkImageCreateFlags Flags;
    public VkImageType ImageType;
    public VkFormat Format;
    public VkExtent3D Extent;
    /// <summary>
    /// A full mip chain for a 256 by 256 image has 9 levels, which is log2 of the largest side plus
    /// one.
    /// </summary>
    public int MipLevels;
    public int ArrayLayers;
    public VkSampleCountFlags Samples;
    public VkImageTiling Tiling;
    public VkImageUsageFlags Usage;
    public VkSharingMode SharingMode;
    public int QueueFamilyIndexCount;
    public int* QueueFamilyIndices;
    public VkImageLayout InitialLayout;
}

public struct VkMemoryRequirements
{
    public ulong Size;
    public ulong Alignment;
    /// <summary>
    /// Bit i allows memory type i, so 0b0101 permits types 0 and 2;
    /// VkMemoryAllocateInfo.MemoryTypeIndex must name an allowed type.
    /// </summary>
    public uint MemoryTypeBits;
}

public unsafe struct VkMemoryAllocateInfo()
{
    public VkStructureType SType = VkStructureType.MemoryAllocateInfo;
    public void* Next;
    public ulong AllocationSize;
    public int MemoryTypeIndex;
}

public unsafe struct VkMappedMemoryRange()
{
    public VkStructureType SType = VkStructureType.MappedMemoryRange;
    public void* Next;
    public VkDeviceMemory Memory;
    /// <summary>
    /// For non-coherent memory, Offset and Size must be multiples of the device's atom size unless
    /// the range runs to the end of the allocation.
    /// </summary>
    public ulong Offset;
    public ulong Size;
}
