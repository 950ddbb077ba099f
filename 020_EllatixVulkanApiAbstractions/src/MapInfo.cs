/*
 * MapInfo names a device memory object plus an optional region and map flags for MapMemory. By
 * default the region starts at zero and spans VK.WHOLE_SIZE, and a plain VkDeviceMemory converts
 * implicitly to this default.
 */
using System.Diagnostics;

namespace Ellatix.VulkanApi.Abstractions;

[DebuggerDisplay("Offset: {Offset}, Size: {Size}")]
public struct MapRegion
{
    /// <summary>
    /// Declared so that new MapRegion() runs the initializers below. default(MapRegion) still
    /// leaves Size at zero.
    /// </summary>
    public MapRegion()
    {
    }

    public ByteSize Offset { get; init; } = ByteSize.Zero;
    public ByteSize Size { get; init; } = VK.WHOLE_SIZE;
}

public readonly struct MapInfo
{
    public readonly VkDeviceMemory Memory;

    public MapInfo(
        VkDeviceMemory memory)
    {
        this.Memory = memory;
    }

    public MapRegion Region { get; init; } = new();

    public VkMemoryMapFlags Flags { get; init; } = VkMemoryMapFlags.None;

    public static implicit operator MapInfo(VkDeviceMemory memory)
    {
        return new MapInfo(memory);
    }
}
