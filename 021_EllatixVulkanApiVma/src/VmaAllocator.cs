/*
 * Wraps a native VMA allocator so that Vulkan buffers and images can be created, destroyed and
 * mapped through the generic allocator interfaces. Each allocation call converts the memory
 * preferences into VMA create info and calls VmaAllocatorEx. It then packs the returned object,
 * device memory, offset, size and raw allocation handle into a record that names this allocator as
 * owner. Map, unmap and free calls rebuild a VmaAllocation from that stored raw handle. Frees
 * reject records that name a different allocator.
 */
using Ellatix.Pointers;
using Ellatix.VulkanApi.Abstractions;
using System;

namespace Ellatix.VulkanApi.Vma;

public class VmaAllocator : IVmaAllocator, IImageAllocator, IAllocator, IBufferAllocator
{
    public VmaAllocatorHandle         VkHandle { get; }

    /// <summary>
    /// Only GetDevice reads this; allocation calls pass this wrapper to VmaAllocatorEx instead.
    /// </summary>
    private readonly Device _device;

    public VmaAllocator(Device device, VmaAllocatorHandle inHandle)
    {
        _device = device;
        VkHandle = inHandle;
    }

    public Device GetDevice()
    {
        return _device;
    }

    public VkAllocator VkAllocator { get; }

    public Ptr MapMemory(in AllocationMapInfo allocationMapInfo)
    {
        unsafe
        {
            // VMA writes the mapped host address here, but it is read only when the call returns
            // Success.
            void* handle;
            // Rebuilds the VMA allocation from the raw handle stored when the buffer or image was
            // created.
            var allocation = new VmaAllocation(allocationMapInfo.AllocationInfo.AllocHandle);
            var r = VmaAllocatorEx.MapMemory(this, allocation, &handle);
            if (r != VkResult.Success)
            {
                throw new Exception("Failed to map memory");
            }

            // VMA counts nested maps of one allocation, so each successful map needs one matching
            // UnmapMemory before the memory is freed.
            return handle;
        }
    }

    public void UnmapMemory(in AllocationMapInfo allocationMapInfo)
    {
        var allocation = new VmaAllocation(allocationMapInfo.AllocationInfo.AllocHandle);
        VmaAllocatorEx.UnmapMemory(this, allocation);
    }

    public BufferAllocationInfo AllocateBuffer(in VkBufferCreateInfo bufferCreateInfo, in AllocationInfo.CreateInfo allocateCreateInfo)
    {
        // Delegates with an empty name to the named overload.
        var temp = "";
        return AllocateBuffer(in temp, in bufferCreateInfo, in allocateCreateInfo);
    }

    public BufferAllocationInfo AllocateBuffer(in string name, in VkBufferCreateInfo bufferCreateInfo, in AllocationInfo.CreateInfo allocateCreateInfo)
    {
        var info     = ConvertInfo(in allocateCreateInfo);
        // VMA creates the buffer, allocates its memory and binds the two in one call; any
        // non-Success result throws.
        var r        = VmaAllocatorEx.CreateBuffer(this, bufferCreateInfo, info, out var vkBuffer, out var handle, out var vmaInfo);
        if (r != VkResult.Success)
        {
            throw new Exception("Vma Failed to create buffer");
        }

        // Records the memory block, its type index, and the offset and size within it, plus this
        // allocator as the owner checked by FreeAllocation.
        var allocInfo = new AllocationInfo()
        {
            Allocator        = this,
            Memory           = vmaInfo.DeviceMemory,
            MemoryTypeIndex  = (int)vmaInfo.MemoryType,
            AllocOffset      = vmaInfo.Offset,
            AllocSize        = vmaInfo.Size,
            AllocHandle      = handle.VkHandle,
        };
        // The buffer size is the requested one, which can be smaller than AllocSize because VMA
        // may round allocations up for alignment.
        return new BufferAllocationInfo(vkBuffer, ByteSize.Zero, (ByteSize)bufferCreateInfo.Size, bufferCreateInfo.Usage, allocInfo);
    }

    public void FreeAllocation(in BufferAllocationInfo inAllocation)
    {
        // A record with no device memory, such as a default one, counts as nothing to free and
        // returns quietly.
        if (inAllocation.AllocationInfo.Memory.IsNull())
            return;

        // Only the allocator recorded at creation may destroy the buffer, because the raw handle
        // belongs to that VMA instance.
        if (inAllocation.AllocationInfo.Allocator == null)
            throw new InvalidOperationException("Tried to free memory but allocator was null. Who allocated this?");
        if (inAllocation.AllocationInfo.Allocator != this)
            throw new InvalidOperationException("Allocation was not made from this allocator.");

        var allocation     = new VmaAllocation(inAllocation.AllocationInfo.AllocHandle);
        // Destroys the buffer and frees its memory together, so the record must not be mapped or
        // freed again.
        VmaAllocatorEx.DestroyBuffer(this, inAllocation.VkBuffer, allocation);
    }

    public ImageAllocationInfo AllocateImage(in VkImageCreateInfo imageCreateInfo, in AllocationInfo.CreateInfo allocateCreateInfo)
    {
        var temp = "";
        return AllocateImage(in temp, in imageCreateInfo, in allocateCreateInfo);
    }

    public ImageAllocationInfo AllocateImage(in string name, in VkImageCreateInfo imageCreateInfo, in AllocationInfo.CreateInfo allocateCreateInfo)
    {
        var info     = ConvertInfo(in allocateCreateInfo);
        // Image creation, allocation and binding happen in one VMA call, as they do for buffers.
        var r        = VmaAllocatorEx.CreateImage(this, imageCreateInfo, info, out var image, out var handle, out var vmaInfo);
        if (r != VkResult.Success)
        {
            throw new Exception("Vma Failed to create image");
        }

        // Extent, format, mip levels and array layers are copied from the create info, not read
        // back from VMA.
        var result = new ImageAllocationInfo
        {
            Image = image,
            Extent = imageCreateInfo.Extent,
            Format = imageCreateInfo.Format,
            MipLevels = imageCreateInfo.MipLevels,
            ArrayLayers = imageCreateInfo.ArrayLayers,
            MemAllocationInfo = new AllocationInfo()
            {
                Allocator = this,
                Memory = vmaInfo.DeviceMemory,
                MemoryTypeIndex = (int)vmaInfo.MemoryType,
                AllocOffset = vmaInfo.Offset,
                AllocSize = vmaInfo.Size,
                AllocHandle = handle.VkHandle,
            },
        };
        return result;
    }

    public void FreeAllocation(in ImageAllocationInfo inAllocation)
    {
        // Same rules as the buffer overload: empty records are skipped and records from another
        // allocator are rejected.
        if (inAllocation.MemAllocationInfo.Memory.IsNull())
            return;

        if (inAllocation.MemAllocationInfo.Allocator == null)
            throw new InvalidOperationException("Tried to free memory but allocator was null. Who allocated this?");
        if (inAllocation.MemAllocationInfo.Allocator != this)
            throw new InvalidOperationException("Allocation was not made from this allocator.");

        var allocation     = new VmaAllocation(inAllocation.AllocHandle);
        VmaAllocatorEx.DestroyImage(this, inAllocation.Image, allocation);
    }

    /// <summary>
    /// PreferGpu maps to AutoPreferDevice. PreferCpu maps to Auto with random host access. Any
    /// other preference becomes plain Auto with no flags.
    /// </summary>
    private static VmaAllocationCreateInfo ConvertInfo(in AllocationInfo.CreateInfo allocationCreateInfo)
    {
        var flags = VmaAllocationCreateFlags.None;
        var memUsage = VmaMemoryUsage.Auto;
        if (allocationCreateInfo.Preference == MemoryPreference.PreferGpu)
        {
            memUsage = VmaMemoryUsage.AutoPreferDevice;
        }
        else if (allocationCreateInfo.Preference == MemoryPreference.PreferCpu)
        {
            memUsage = VmaMemoryUsage.Auto;
            flags |= VmaAllocationCreateFlags.HostAccessRandomBit;
        }

        // Requiring host-visible or host-coherent memory also requests random host access so that
        // the memory can be mapped. For example, PreferGpu with HostVisible gives AutoPreferDevice
        // plus HostAccessRandomBit.
        if ((allocationCreateInfo.RequiredProperties & (VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent)) != 0)
        {
            flags |= VmaAllocationCreateFlags.HostAccessRandomBit;
        }

        // A MemoryTypeBits value of zero lets VMA accept any memory type that meets the required
        // flags.
        var createInfo = new VmaAllocationCreateInfo
        {
            Usage = memUsage,
            RequiredFlags = allocationCreateInfo.RequiredProperties,
            Flags = flags,
            PreferredFlags = allocationCreateInfo.PreferredProperties,
            Priority = allocationCreateInfo.Priority,
            MemoryTypeBits = 0
        };

        return createInfo;
    }

    /// <summary>
    /// The explicit interface members below only forward to the public overloads above.
    /// </summary>
    ImageAllocationInfo IImageAllocator.AllocateImage(in string name, in VkImageCreateInfo imageCreateInfo, in AllocationInfo.CreateInfo allocateCreateInfo)
    {
        return AllocateImage(in name, in imageCreateInfo, in allocateCreateInfo);
    }

    void IImageAllocator.FreeAllocation(in ImageAllocationInfo inAllocation)
    {
        FreeAllocation(in inAllocation);
    }

    BufferAllocationInfo IBufferAllocator.AllocateBuffer(in string name, in VkBufferCreateInfo bufferCreateInfo, in AllocationInfo.CreateInfo allocateCreateInfo)
    {
        return AllocateBuffer(in name, in bufferCreateInfo, in allocateCreateInfo);
    }

    void IBufferAllocator.FreeAllocation(in BufferAllocationInfo inAllocation)
    {
        FreeAllocation(in inAllocation);
    }

    Ptr IAllocator.MapMemory(in AllocationMapInfo allocationMapInfo)
    {
        return MapMemory(in allocationMapInfo);
    }

    void IAllocator.UnmapMemory(in AllocationMapInfo allocationMapInfo)
    {
        UnmapMemory(in allocationMapInfo);
    }
}
