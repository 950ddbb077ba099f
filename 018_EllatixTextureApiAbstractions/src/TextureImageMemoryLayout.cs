using Ellatix.Numerics;
using Ellatix.Texture.Resources;

namespace Ellatix.TextureApi.Abstractions;

/// <summary>
/// Information about the memory layout of a 3d texture image.
/// </summary>
public class TextureImageMemoryLayout
{
    /// <param name="extent">Image extents.</param>
    /// <param name="rowPitch">Image row pitch.</param>
    /// <param name="blockSizeInBytes">Texel block size in bytes.</param>
    public TextureImageMemoryLayout(ImageExtent extent, ByteSize rowPitch, ByteSize blockSizeInBytes)
    {
        // RowPadBytes must be computed after RowPitch and Extent are assigned, because it reads
        // both.
        Extent = extent;
        RowPitch = rowPitch;
        // Padding is the pitch minus the packed row width. For example, a pitch of 256 with 60
        // blocks of 4 bytes gives 256 - 240 = 16 bytes.
        RowPadBytes = RowPitch - Extent.Blocks.X * blockSizeInBytes;
    }

    /// <summary>
    /// Image extents in blocks and texels.
    /// </summary>
    public ImageExtent Extent { get; }

    /// <summary>
    /// Image row pitch in bytes.
    /// </summary>
    public ByteSize RowPitch { get; }

    /// <summary>
    /// Amount of row padding in bytes. Layout is the same regardless of pitch type.
    /// </summary>
    public ByteSize RowPadBytes { get; }

    /// <summary>
    /// Actual extent of data on a single row in bytes. This is equal to row pitch minus row padding.
    /// </summary>
    public ByteSize RowExtentBytes => RowPitch - RowPadBytes;

    /// <summary>
    /// Whether or not row padding is applied to the texture image.
    /// </summary>
    public bool IsRowPadded => RowPadBytes != ByteSize.Zero;
}
