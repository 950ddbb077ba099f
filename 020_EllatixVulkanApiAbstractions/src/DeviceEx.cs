/*
 * Extends Device into a simple image and buffer allocator that gives each resource its own
 * VkDeviceMemory, sized from the resource's memory requirements and bound at offset zero. Each
 * buffer allocation also owns a small native record, its address stored in AllocHandle, that
 * counts outstanding maps and remembers the mapped region. Nested MapMemory calls on a subregion
 * therefore reuse one Vulkan mapping, and only the last UnmapMemory unmaps it. Freeing checks that
 * the allocation came from this device and, for buffers, that it is no longer mapped. It then
 * destroys the resource before freeing its memory.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Ellatix.Memory;
using Ellatix.Pointers;

namespace Ellatix.VulkanApi.Abstractions;

public class DeviceEx : Device, IImageAllocator, IAllocator, IBufferAllocator
{
    /// <summary>
    /// Passes every field straight through to the base Device.
    /// </summary>
    internal DeviceEx(PhysicalDevice physicalDevice, CreateInfo createInfo)
        : base(physicalDevice, new Device.CreateInfo
        {
            Extensions = createInfo.Extensions,
            Features = createInfo.Features,
            QueueCreateInfos = createInfo.QueueCreateInfos,
            Next = createInfo.Next,
            Allocator = createInfo.Allocator
        })
    {
    }

    /// <summary>
    /// Dispose suppresses finalization, so this runs only for a device that was never disposed, and
    /// it reports that through a debug message.
    /// </summary>
    ~DeviceEx()
    {
        System.Diagnostics.Debug.WriteLine("Device was not disposed. Please call Dispose() to free resources.");
    }

    /// <summary>
    /// Creates the image, queries its memory requirements, picks a memory type from the required
    /// and preferred properties, allocates exactly the required size and binds it at offset zero;
    /// the debug name is set only in DEBUG builds.
    /// </summary>
    public ImageAllocationInfo AllocateImage(in string name, in VkImageCreateInfo imageCreateInfo, in AllocationInfo.CreateInfo allocateCreateInfo)
    {
        var image = this.CreateImage(in imageCreateInfo, VkAllocator);

        var memoryRequirements = this.GetImageMemoryRequirements(image);

        var memoryTypeIndex = PhysicalDevice.FindMemoryType(memoryRequirements.MemoryTypeBits, allocateCreateInfo.RequiredProperties,
            allocateCreateInfo.PreferredProperties);
        var imageAllocateInfo = new VkMemoryAllocateInfo
        {
            AllocationSize = memoryRequirements.Size,
            MemoryTypeIndex = memoryTypeIndex
        };
        var memory = this.AllocateMemory(in imageAllocateInfo, VkAllocator);
        this.BindImageMemory(image, memory, ByteSize.Zero);

        this.SetDebugName(image, name);

        return new ImageAllocationInfo
        {
            Image = image,
            Extent = imageCreateInfo.Extent,
            Format = imageCreateInfo.Format,
            MipLevels = imageCreateInfo.MipLevels,
            ArrayLayers = imageCreateInfo.ArrayLayers,
            MemAllocationInfo = new AllocationInfo
            {
                Allocator = this,
                Memory = memory,
                AllocOffset = ByteSize.Zero,
                AllocSize = (ByteSize)memoryRequirements.Size,
                MemoryTypeIndex = memoryTypeIndex
            },
        };
    }

    /// <summary>
    /// A default allocation with null memory is a no-op, so freeing an empty ImageAllocationInfo
    /// does nothing.
    /// </summary>
    public void FreeAllocation(in ImageAllocationInfo inAllocation)
    {
        if (inAllocation.MemAllocationInfo.Memory.IsNull())
        {
            return;
        }

        if (inAllocation.MemAllocationInfo.Allocator is null)
        {
            throw new InvalidOperationException("Tried to free memory but allocator was null. Who allocated this?");
        }

        if (inAllocation.MemAllocationInfo.Allocator != this)
        {
            throw new InvalidOperationException("Allocation was not made from this allocator.");
        }

        this.DestroyImage(inAllocation.Image, VkAllocator);
        this.FreeMemory(inAllocation.MemAllocationInfo.Memory, VkAllocator);
    }

    /// <summary>
    /// Native record behind a buffer allocation: RefCount is the number of outstanding maps and Key
    /// the pointer, size and offset of the current mapping.
    /// </summary>
    private struct BufferAllocationHandle
    {
        public int RefCount;
        public AllocationMapInfo.MapKey Key;
    }

    public unsafe void FreeAllocation(in BufferAllocationInfo inAllocation)
    {
        if (inAllocation.AllocationInfo.Memory.IsNull())
        {
            return;
        }

        if (inAllocation.AllocationInfo.Allocator is null)
        {
            throw new InvalidOperationException("Tried to free memory but allocator was null. Who allocated this?");
        }

        if (inAllocation.AllocationInfo.Allocator != this)
        {
            throw new InvalidOperationException("Allocation was not made from this allocator.");
        }

        // The record address made by AllocateBuffer travels in AllocHandle; zero here throws
        // instead of being dereferenced.
        var handle = (BufferAllocationHandle*)inAllocation.AllocationInfo.AllocHandle;
        if (handle == null)
        {
            throw new InvalidOperationException("Allocation handle is null.");
        }

        // A buffer still mapped by any caller cannot be freed; each MapMemory must be matched by
        // UnmapMemory first.
        if (handle->RefCount != 0)
        {
            throw new InvalidOperationException("Memory is still mapped. Unmap the memory before freeing it.");
        }

        this.DestroyBuffer(inAllocation.VkBuffer, VkAllocator);
        this.FreeMemory(inAllocation.AllocationInfo.Memory, VkAllocator);
        Mem.Free(handle);
    }

    /// <summary>
    /// Same steps as AllocateImage, plus the Next chain from the create info goes onto the memory
    /// allocation. Size reports the requested buffer size, while AllocSize is the requirement size,
    /// which can be larger.
    /// </summary>
    public unsafe BufferAllocationInfo AllocateBuffer(in string name, in VkBufferCreateInfo bufferCreateInfo, in AllocationInfo.CreateInfo allocateCreateInfo)
    {
        var buffer = this.CreateBuffer(in bufferCreateInfo, VkAllocator);
        var memoryRequirements = this.GetBufferMemoryRequirements(buffer);

        var memoryTypeIndex = PhysicalDevice.FindMemoryType(memoryRequirements.MemoryTypeBits, allocateCreateInfo.RequiredProperties,
            allocateCreateInfo.PreferredProperties);

        var allocateInfo = new VkMemoryAllocateInfo
        {
            AllocationSize = memoryRequirements.Size,
            MemoryTypeIndex = memoryTypeIndex,
            Next = allocateCreateInfo.Next
        };
        var memory = this.AllocateMemory(in allocateInfo, VkAllocator);
        this.BindBufferMemory(buffer, memory, ByteSize.Zero);

        this.SetDebugName(buffer, name);

        // Zeroed so RefCount starts at 0, meaning unmapped; the record is freed only by
        // FreeAllocation.
        var handle = (BufferAllocationHandle*)Mem.AllocZeroed<BufferAllocationHandle>();

        return new BufferAllocationInfo
        (
            VkBuffer: buffer,
            Offset: ByteSize.Zero,
            Size: (ByteSize)bufferCreateInfo.Size,
            Usage: bufferCreateInfo.Usage,
            AllocationInfo: new AllocationInfo
            {
                Allocator = this,
                Memory = memory,
                AllocOffset = ByteSize.Zero,
                AllocSize = (ByteSize)memoryRequirements.Size,
                MemoryTypeIndex = memoryTypeIndex,
                AllocHandle = (nint)handle
            }
        );
    }

    /// <summary>
    /// Reference-counted mapping. The first call maps the requested region and records it; later
    /// calls while mapped must pass IsSubsetOf against that record and get a pointer into the same
    /// mapping.
    /// </summary>
    unsafe Ptr IAllocator.MapMemory(in AllocationMapInfo allocationMapInfo)
    {
        var allocationInfo = allocationMapInfo.AllocationInfo;
        var handle = (BufferAllocationHandle*)allocationMapInfo.AllocationInfo.AllocHandle;

        if (handle->RefCount != 0)
        {
            if (!allocationMapInfo.IsSubsetOf(handle->Key))
            {
                throw new InvalidOperationException("Memory is already mapped to a different region. Unmap the memory before mapping again.");
            }

            handle->RefCount++;
            // Example: the first map had offset 256 and a later one asks for offset 512, so the
            // returned pointer is MapPtr plus 256.
            return handle->Key.MapPtr.Offset(allocationMapInfo.Region.Offset - handle->Key.MapOffset);
        }

        // Only the first map reaches Vulkan, which rejects mapping memory that is already mapped,
        // hence the count.
        var memoryPtr = this.MapMemory(allocationInfo.Memory, allocationMapInfo.Region.Offset, allocationMapInfo.Region.Size);
        if (memoryPtr == null)
        {
            throw new InvalidOperationException("Failed to map memory.");
        }

        // The count and region are stored only after the map succeeded, so a failure leaves the
        // record unmapped.
        handle->RefCount = 1;
        handle->Key =
            new AllocationMapInfo.MapKey((Ptr)memoryPtr, allocationMapInfo.Region.Size, allocationMapInfo.Region.Offset);
        return (Ptr)memoryPtr;
    }

    /// <summary>
    /// Drops one use of the buffer's mapped region; the memory is unmapped when the last use ends.
    /// </summary>
    unsafe void IAllocator.UnmapMemory(in AllocationMapInfo allocationMapInfo)
    {
        var handle = (BufferAllocationHandle*)allocationMapInfo.AllocationInfo.AllocHandle;
        if (--handle->RefCount == 0)
        {
            this.UnmapMemory(allocationMapInfo.AllocationInfo.Memory);
        }
    }

    Device IAllocator.GetDevice() => this;

    /// <summary>
    /// The allocator callbacks used for every create, allocate, destroy and free in this class.
    /// </summary>
    public VkAllocator VkAllocator => _vkAllocator;

    public override void Dispose()
    {
        base.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The explicit parameterless constructor makes the field initializers run on new CreateInfo();
    /// default(CreateInfo) skips them and leaves Extensions null.
    /// </summary>
    public unsafe ref struct CreateInfo
    {
        public HashSet<string> Extensions = new HashSet<string>();
        public Ptr<VkPhysicalDeviceFeatures> Features = null;
        public ReadOnlySpan<VkDeviceQueueCreateInfo> QueueCreateInfos = default;
        public Ptr Next = null;

        public VkAllocator? Allocator;

        public unsafe CreateInfo()
        {
        }
    }

    /// <summary>
    /// The explicit interface members forward to the public methods, so both routes behave the
    /// same.
    /// </summary>
    ImageAllocationInfo IImageAllocator.AllocateImage(in string name, in VkImageCreateInfo imageCreateInfo,
        in AllocationInfo.CreateInfo allocateCreateInfo)
    {
        return AllocateImage(in name, in imageCreateInfo, in allocateCreateInfo);
    }

    void IImageAllocator.FreeAllocation(in ImageAllocationInfo inAllocation)
    {
        FreeAllocation(in inAllocation);
    }

    BufferAllocationInfo IBufferAllocator.AllocateBuffer(in string name, in VkBufferCreateInfo bufferCreateInfo,
        in AllocationInfo.CreateInfo allocateCreateInfo)
    {
        return AllocateBuffer(in name, in bufferCreateInfo, in allocateCreateInfo);
    }

    void IBufferAllocator.FreeAllocation(in BufferAllocationInfo inAllocation)
    {
        FreeAllocation(in inAllocation);
    }
}
