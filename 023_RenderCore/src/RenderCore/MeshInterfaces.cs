using Ellatix.VulkanApi;

namespace RenderCore;

public interface IMeshDrawStorage
{
    int IndexCount { get; }
    int VertexCount { get; }
    /// <summary>
    /// Offsets locate this mesh inside shared vertex and index buffers, since a bucket can hold
    /// several meshes.
    /// </summary>
    int VertexOffset { get; }
    int IndexOffset { get; }
}

/// <summary>
///     Abstract description of a prepared mesh pipeline wrapper, but with no actual specifics of its contents rasterizer
///     contents.
///     Can be used for creating GPU buffers, texture arrays, render pipeline, etc.
/// </summary>
public interface IMeshRenderer
{
    /// <summary>
    /// Ordering value for renderers; its use is left to the bucket system.
    /// </summary>
    int Priority { get; }
}
