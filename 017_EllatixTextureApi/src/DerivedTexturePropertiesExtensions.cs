/*
 * Derives dimensionality tests, width, height, depth and per-level extents for any ITexture from
 * its DimensionCount and Extent.
 */
namespace Ellatix.TextureApi;

public static class DerivedTexturePropertiesExtensions
{
    extension (ITexture texture)
    {
        public bool Is3d => texture.DimensionCount == 3;
        public bool Is2d => texture.DimensionCount == 2;
        public bool Is1d => texture.DimensionCount == 1;

        public int Width => texture.Extent.X;
        public int Height => texture.Extent.Y;
        public int Depth => texture.Extent.Z;

        // Each axis halves per level and is clamped at 1, so width 100 at level 3 gives 100 >> 3 =
        // 12.
        public TexelCount3 Extent(int level) => new(
            Math.Max(1, texture.Width >> level),
            Math.Max(1, texture.Height >> level),
            Math.Max(1, texture.Depth >> level));
    }
}
