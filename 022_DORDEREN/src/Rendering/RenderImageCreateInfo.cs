/*
 * Describes a render image to create, with a name, allocator, device, size, format and usage that
 * callers must set. Depth, mip levels, array layers, kind, view mode, sample count and create
 * flags have defaults: one slice, one level, one layer, a 2D image, the default view and single
 * sampling.
 */
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN.Rendering;

public readonly struct RenderImageCreateInfo
{
    /// <summary>
    /// An explicit parameterless constructor lets the property initializers below run when the
    /// struct is built with `new`. `default(RenderImageCreateInfo)` skips it and leaves Depth,
    /// MipLevels and ArrayLayers at 0.
    /// </summary>
    public RenderImageCreateInfo()
    {
    }

    public required string Name { get; init; }
    public required IImageAllocator Allocator { get; init; }
    public required DeviceEx Device { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required VkFormat Format { get; init; }
    public required VkImageUsageFlags Usage { get; init; }
    public int Depth { get; init; } = 1;
    public int MipLevels { get; init; } = 1;
    public int ArrayLayers { get; init; } = 1;
    public RenderImageKind Kind { get; init; } = RenderImageKind.Image2D;

    public RenderImageViewMode ViewMode { get; init; } = RenderImageViewMode.DefaultView;

    public VkSampleCountFlags Samples { get; init; } = VkSampleCountFlags.Count1;

    public VkImageCreateFlags CreateFlags { get; init; }
}
