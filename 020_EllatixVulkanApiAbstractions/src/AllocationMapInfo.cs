using Ellatix.Pointers;
using Ellatix.Vulkan;

namespace Ellatix.VulkanApi.Abstractions;

/// <summary>
/// Stores information about an allocation and a map.
/// </summary>
public readonly record struct AllocationMapInfo(AllocationInfo AllocationInfo)
{
    /// <summary>
    /// Allocation info for the base allocation of this memory map.
    /// </summary>
    public AllocationInfo AllocationInfo { get; init; } = AllocationInfo;

    /// <summary>
    /// Region of the full allocation that the map covers.
    /// </summary>
    public MapRegion Region { get; init; } = new MapRegion();

    /// <summary>
    /// Flags for the map operation.
    /// </summary>
    public VkMemoryMapFlags Flags { get; init; } = default;

    /// <summary>
    /// Returns true if this is a subset of the other map if both maps are from the same allocation.
    /// </summary>
    public readonly bool IsSubsetOf(MapKey other)
    {
        // Compares only offsets and sizes and ignores the pointer, so it is meaningful only within
        // one allocation. For example, offset 64 and size 32 fit in a map at offset 0 with size
        // 128.
        return
            other.MapSize >= Region.Size &&
            other.MapOffset <= Region.Offset &&
            other.MapOffset + other.MapSize >= Region.Offset + Region.Size;
    }

    public record struct MapKey(Ptr MapPtr, ByteSize MapSize, ByteSize MapOffset);
}
