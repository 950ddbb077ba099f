/*
 * Represents one mapped region of an allocation. The constructor maps memory through the
 * allocation's allocator unless a pointer is supplied, and Unmap or Dispose releases it through
 * that same allocator. Flush and Invalidate cover exactly the mapped region on the allocator's
 * device, and AsSpan exposes that region as typed memory.
 */
using Ellatix.Pointers;
using Ellatix.Vulkan;

using CommunityToolkit.HighPerformance;

namespace Ellatix.VulkanApi.Abstractions;

public readonly partial struct MappedMemory : IDisposable, IEquatable<MappedMemory>
{
    private readonly AllocationMapInfo _allocationMapInfo;
    public readonly Ptr MapPtr;

    private IAllocator Allocator => _allocationMapInfo.AllocationInfo.Allocator;

    public MapRegion Region => _allocationMapInfo.Region;
    public VkDeviceMemory DeviceMemory => _allocationMapInfo.AllocationInfo.Memory;

    internal MappedMemory(in AllocationMapInfo allocationAllocationMapInfo, Ptr existingPtr)
    {
        _allocationMapInfo = allocationAllocationMapInfo;
        MapPtr = existingPtr;

        // A supplied pointer is reused as it is, so construction does not map the memory again.
        if (existingPtr.IsNull())
        {
            MapPtr = allocationAllocationMapInfo.AllocationInfo.Allocator.MapMemory(_allocationMapInfo);
        }
    }

    public MappedMemory Offset(ByteSize bytes)
    {
        return Offset(new MapRegion() { Offset = bytes });
    }

    public void Unmap()
    {
        Allocator.UnmapMemory(_allocationMapInfo);
    }

    public void Flush()
    {
        var device = Allocator.GetDevice();
        var memoryRange = new VkMappedMemoryRange
        {
            Memory = DeviceMemory,
            Offset = Region.Offset,
            Size = Region.Size
        };

        device.FlushMappedMemoryRanges(new ReadOnlySpan<VkMappedMemoryRange>(in memoryRange));
    }

    public void Invalidate()
    {
        var device = Allocator.GetDevice();
        var memoryRange = new VkMappedMemoryRange
        {
            Memory = DeviceMemory,
            Offset = Region.Offset,
            Size = Region.Size
        };

        device.InvalidateMappedMemoryRanges(new ReadOnlySpan<VkMappedMemoryRange>(in memoryRange));
    }

    public Span<byte> AsSpan() => AsSpan<byte>();

    public unsafe Span<T> AsSpan<T>() where T : unmanaged
    {
        // Only room for one element is required; Cast drops any trailing remainder, so a 10-byte
        // region viewed as 4-byte elements yields 2.
        if (Region.Size < ByteSize.Of<T>())
        {
            throw new ArgumentException("Requested data exceeds buffer size", nameof(T));
        }

        return new Span<byte>((void*)MapPtr, (int)Region.Size).Cast<byte, T>();
    }

    public void Dispose() => Unmap();

    public static unsafe MappedMemory Map(AllocationMapInfo allocationMapInfo) => new(in allocationMapInfo, Ptr.Null);

    /// <summary>
    /// Two values are equal only if they describe the same map and point to the same address; the
    /// hash uses just the map info, which equal values always share.
    /// </summary>
    public bool Equals(MappedMemory other) => _allocationMapInfo.Equals(other._allocationMapInfo) && MapPtr == other.MapPtr;

    public override bool Equals(object? obj) => obj is MappedMemory other && Equals(other);
    public override int GetHashCode() => _allocationMapInfo.GetHashCode();
}
