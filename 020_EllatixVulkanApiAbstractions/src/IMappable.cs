/*
 * Describes mappable memory by allocation, size and offset; MapInfo pairs a required region with
 * optional map flags.
 */
namespace Ellatix.VulkanApi.Abstractions;

public interface IMappable
{
    AllocationInfo AllocationInfo { get; }
    ByteSize MapSize { get; }
    ByteSize MapOffset { get; }

    public readonly struct MapInfo
    {
        public MapInfo()
        {
        }

        public required MapRegion Region { get; init; }
        public VkMemoryMapFlags Flags { get; init; }
    }
}
