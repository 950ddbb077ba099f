using Ellatix.Memory;

namespace Ellatix.TextureApi.Abstractions;

/// <summary>
/// Intermediate copy region.
/// </summary>
public class StagingRegion
{
    /// <summary>
    /// Start of the source data relative to image memory.
    /// </summary>
    public ByteSize SourceStartOffset;

    /// <summary>
    /// Destination offset relative to the staging buffer.
    /// </summary>
    public ByteSize DestinationOffset;

    /// <summary>
    /// Length of this staging region in bytes.
    /// </summary>
    public ByteSize SizeInBytes;

    /// <summary>
    /// Row width in blocks.
    /// </summary>
    public int RowWidthInBlocks;

    /// <summary>
    /// Size of a single block of the texture this region is a part of.
    /// </summary>
    public ByteSize BlockSizeBytes;

    /// <summary>
    /// Row pitch of the texture this region is a part of.
    /// </summary>
    public required ByteSize RowPitch;
}
