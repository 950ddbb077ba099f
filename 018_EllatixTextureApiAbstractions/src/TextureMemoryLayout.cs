using Ellatix.Memory;
using Ellatix.Texture.Resources;

namespace Ellatix.TextureApi.Abstractions;

/// <summary>
/// Texture memory layout information functions.
/// </summary>
public class TextureMemoryLayout
{
    private readonly ITexture _texture;
    private readonly FormatDescriptor _descriptor;

    private readonly TextureImageMemoryLayout[] _imageLayouts;

    /// <param name="texture">The texture to describe.</param>
    public TextureMemoryLayout(ITexture texture)
    {
        _texture = texture;
        _descriptor = texture.Format.Descriptor();
        // Per-level layouts are built lazily on first request and then cached.
        _imageLayouts = new TextureImageMemoryLayout[texture.LevelCount];
    }

    /// <summary>
    /// Gets the descriptor of the underlying texture's texel block format.
    /// </summary>
    public FormatDescriptor Descriptor => _descriptor;

    /// <summary>
    /// Gets memory layout information for a given level.
    /// </summary>
    /// <param name="level">MIP level.</param>
    public TextureImageMemoryLayout ImageLayout(int level)
    {
        // The level must be within the texture's level count, because the cache array is sized to
        // it.
        if (level < 0 || level >= _texture.LevelCount)
            throw new ArgumentOutOfRangeException($"Level must be in the range [0-{_texture.LevelCount - 1})");

        // The factory stores into the slot itself. The ??= assignment only writes the same
        // instance again.
        return _imageLayouts[level] ??= CacheImageLayoutForLevel(level);
    }

    private TextureImageMemoryLayout CacheImageLayoutForLevel(int level)
    {
        return _imageLayouts[level] = new TextureImageMemoryLayout(
            extent: new ImageExtent(_texture.Extent, level, _descriptor.BlockExtent),
            rowPitch: _texture.RowPitch(level),
            blockSizeInBytes: _descriptor.BlockSizeInBytes);
    }
}
