using Ellatix.TextureApi;

namespace Ellatix.Texture.Resources;

/// <summary>
/// An extent counted in whole texel blocks of a format along X, Y and Z.
/// </summary>
public readonly record struct BlockCount3(int X, int Y, int Z);

/// <summary>
/// The extent of one mip level of an image, in texels and in the format's texel blocks.
/// </summary>
public readonly struct ImageExtent
{
    /// <param name="extent">Extent of the base level in texels.</param>
    /// <param name="level">The mip level; each level halves each axis, down to 1.</param>
    /// <param name="blockExtent">Texel block extent of the format, e.g. 4x4x1 for BC formats.</param>
    public ImageExtent(TexelCount3 extent, int level, TexelCount3 blockExtent)
    {
        Texels = new TexelCount3(Math.Max(1, extent.X >> level), Math.Max(1, extent.Y >> level), Math.Max(1, extent.Z >> level));
        Blocks = InBlocks(Texels, blockExtent);
    }

    public TexelCount3 Texels { get; }

    public BlockCount3 Blocks { get; }

    /// <summary>
    /// Whole blocks covering the texels; a partial block counts as one, so 10 texels in 4-wide
    /// blocks are 3 blocks.
    /// </summary>
    public static BlockCount3 InBlocks(TexelCount3 texels, TexelCount3 blockExtent) => new(
        (texels.X + blockExtent.X - 1) / blockExtent.X,
        (texels.Y + blockExtent.Y - 1) / blockExtent.Y,
        (texels.Z + blockExtent.Z - 1) / blockExtent.Z);
}
