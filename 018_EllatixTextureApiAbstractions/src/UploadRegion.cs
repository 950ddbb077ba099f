using Ellatix.Memory;

namespace Ellatix.TextureApi.Abstractions;

/// <summary>
/// A texture upload region.
/// </summary>
public class UploadRegion
{
    /// <summary>
    /// Byte offset from the start of the stage buffer containing the texture's image data.
    /// </summary>
    public ByteSize BufferOffset;

    /// <summary>
    /// Base array layer.
    /// </summary>
    public int BaseLayer { get; set; }

    /// <summary>
    /// Number of array layers to upload.
    /// </summary>
    public int LayerCount { get; set; }

    /// <summary>
    /// Base MIP level.
    /// </summary>
    public int BaseLevel { get; set; }
}
