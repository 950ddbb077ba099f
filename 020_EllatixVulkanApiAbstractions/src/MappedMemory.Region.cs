using Ellatix.Vulkan;

namespace Ellatix.VulkanApi.Abstractions;

public readonly partial struct MappedMemory
{
    /// <summary>
    /// A view of part of this mapping, reusing its pointer: the region is relative to this one, and
    /// a size of WHOLE_SIZE runs to its end.
    /// </summary>
    public MappedMemory Offset(MapRegion region)
    {
        var size = region.Size.Bytes == VK.WHOLE_SIZE ? Region.Size - region.Offset : region.Size;
        var map = _allocationMapInfo with { Region = new MapRegion { Offset = Region.Offset + region.Offset, Size = size } };
        return new MappedMemory(in map, MapPtr.Offset(region.Offset));
    }

    /// <summary>
    /// The start of the mapped region as a T, read and written in place.
    /// </summary>
    public ref T As<T>() where T : unmanaged => ref AsSpan<T>()[0];
}
