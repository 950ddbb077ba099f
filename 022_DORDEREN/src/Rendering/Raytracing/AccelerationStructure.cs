/*
 * Backs ray-tracing acceleration structures with Vulkan buffers. The allocator creates a buffer,
 * gives it one dedicated memory block sized from the buffer's memory requirements with the
 * device-address flag set, binds the two, and returns them as a BufferAllocationInfo. Mapping,
 * unmapping and freeing are passed straight to the device. AccelerationStructure holds the
 * structure handle, its device address and the buffers it owns, and releases them all in Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Ellatix;
using Ellatix.Memory;

using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

using Ellatix.Pointers;

namespace DORDEREN.Rendering.Raytracing;

public class AccelerationStructureAllocator : IBufferAllocator, IAllocator
{
    public AccelerationStructureAllocator(DeviceEx device)
    {
        Device = device;
    }

    public DeviceEx Device { get; }

    public Device GetDevice()
    {
        return Device;
    }

    public VkAllocator VkAllocator => Device.VkAllocator;

    public Ptr MapMemory(in AllocationMapInfo allocationInfo)
    {
        // The allocation's memory handle is turned into a MapInfo so the device can take it by
        // reference.
        var map = (MapInfo)allocationInfo.AllocationInfo.Memory;
        return Device.MapMemory(ref map);
    }

    public void UnmapMemory(in AllocationMapInfo allocationInfo)
    {
        Device.UnmapMemory(allocationInfo.AllocationInfo.Memory);
    }

    private struct BufferAllocationHandle
    {
        public int RefCount;
        public AllocationMapInfo.MapKey Key;
    }

    public unsafe BufferAllocationInfo AllocateBuffer
    (
        in string name,
        in VkBufferCreateInfo bufferCreateInfo,
        in AllocationInfo.CreateInfo allocateCreateInfo
    )
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException($"Name cannot be null or empty. Name is {nameof(name)}");

        var buffer = Device.CreateBuffer(bufferCreateInfo);
        var memoryRequirements = Device.GetBufferMemoryRequirements(buffer);

        // Chained through Next below, this flag lets the memory back a buffer whose GPU device
        // address is queried later.
        var flagsInfo = new VkMemoryAllocateFlagsInfo()
        {
            Flags = VkMemoryAllocateFlags.DeviceAddress
        };
        // The size comes from the memory requirements, not the requested buffer size, since the
        // driver may ask for more.
        var memAllocInfo = new VkMemoryAllocateInfo()
        {
            AllocationSize = memoryRequirements.Size,
            MemoryTypeIndex = Device.PhysicalDevice.FindMemoryType(
                memoryRequirements.MemoryTypeBits, allocateCreateInfo.RequiredProperties
            ),
            Next = &flagsInfo
        };

        var memory = Device.AllocateMemory(memAllocInfo);
        Device.BindBufferMemory(buffer, memory);

        // A zeroed handle starts with RefCount 0 and a default Key and is stored as the
        // allocation's AllocHandle.
        var bufferHandle = Ellatix.Memory.Mem.AllocZeroed<BufferAllocationHandle>();

        // Offset is zero because the buffer owns its whole block: the reported buffer size is the
        // requested one, while AllocSize is the requirement size.
        return new BufferAllocationInfo
        (
            buffer, ByteSize.Zero, bufferCreateInfo.Size, bufferCreateInfo.Usage,
            new AllocationInfo()
            {
                Allocator = Device,
                Memory = memory,
                MemoryTypeIndex = memAllocInfo.MemoryTypeIndex,
                AllocOffset = ByteSize.Zero,
                AllocSize = memAllocInfo.AllocationSize,
                AllocHandle = bufferHandle
            }
        );
    }

    public void FreeAllocation(in BufferAllocationInfo inAllocation)
    {
        Device.FreeAllocation(in inAllocation);
    }

    /// <summary>
    /// The explicit interface members forward to the public methods above.
    /// </summary>
    BufferAllocationInfo IBufferAllocator.AllocateBuffer
        (in string name, in VkBufferCreateInfo bufferCreateInfo, in AllocationInfo.CreateInfo allocateCreateInfo)
        => AllocateBuffer(name, bufferCreateInfo, allocateCreateInfo);

    void IBufferAllocator.FreeAllocation(in BufferAllocationInfo inAllocation)
        => FreeAllocation(in inAllocation);

    Ptr IAllocator.MapMemory(in AllocationMapInfo allocationMapInfo)
        => MapMemory(allocationMapInfo);

    void IAllocator.UnmapMemory(in AllocationMapInfo allocationMapInfo)
        => UnmapMemory(allocationMapInfo);
}

public struct AccelerationStructure
{
    public VkAccelerationStructureKHR Handle;
    public long DeviceAddress;

    public BufferEx Buffer;
    public BufferEx? TransformBuffer;

    /// <summary>
    /// Optional buffer is skipped when null; the structure handle is destroyed last with the
    /// allocator's device and callbacks.
    /// </summary>
    public void Dispose(IAllocator allocator)
    {
        Buffer.Dispose();
        TransformBuffer?.Dispose();
        allocator.GetDevice().DestroyAccelerationStructureKHR(Handle, allocator.VkAllocator);
    }
}
