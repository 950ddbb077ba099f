/*
 * Validates a map request against an IMappable's size, resolves WHOLE_SIZE, shifts the region into
 * allocation-relative offsets and maps it. For example, MapSize 256, MapOffset 1024 and a region
 * at offset 64 with WHOLE_SIZE resolve to 192 bytes, and bytes 1088 to 1279 of the allocation are
 * mapped.
 */
using Ellatix.Pointers;
using static Ellatix.Vulkan.VK;

namespace Ellatix.VulkanApi.Abstractions;

public static class MappableExtensions
{
    public static MappedMemory Map<T>(this T mappable) where T : IMappable
    {
        return mappable.Map(new IMappable.MapInfo { Region = new MapRegion() });
    }

    public static unsafe MappedMemory Map<T>(this T mappable, IMappable.MapInfo mapInfo) where T : IMappable
    {
        MapRegion region = mapInfo.Region;

        if (region.Offset > mappable.MapSize)
        {
            throw new ArgumentException("Byte offset exceeds buffer size", nameof(MapRegion.Offset));
        }

        if (region.Size.Bytes == WHOLE_SIZE)
        {
            region = region with { Size = mappable.MapSize - region.Offset };
        }

        if ((region.Offset + region.Size) > mappable.MapSize)
        {
            throw new ArgumentException("Data exceeds buffer size", nameof(MapRegion.Size));
        }

        AllocationMapInfo map = new(mappable.AllocationInfo)
        {
            Region = region with { Offset = region.Offset + mappable.MapOffset },
            Flags = mapInfo.Flags
        };

        // Passing Ptr.Null makes the MappedMemory constructor perform the actual mapping.
        return new MappedMemory(map, Ptr.Null);
    }
}
