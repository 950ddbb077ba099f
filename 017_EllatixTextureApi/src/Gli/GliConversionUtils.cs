/*
 * Converts an ITexture into a Gli texture. GetTarget picks the Gli target from the cubemap flag,
 * the layer count and the extent. ToGliTexture builds a Gli texture with that target, the
 * converted format and identity swizzles, wraps it in a newly allocated GliTexture, and copies the
 * source bytes into it.
 */
using Ellatix.GliApi;
using Ellatix.Numerics;

namespace Ellatix.TextureApi.Gli;

public static class GliConversionUtils
{
    public static GliTexture ToGliTexture(this ITexture texture)
    {
        var target = GetTarget(texture);

        var gliTexture = new Ellatix.GliApi.Gli.Texture(target,
            texture.Format.ToGliFormat(),
            new int3(texture.Extent.X, texture.Extent.Y, texture.Extent.Z),
            texture.LayerCount,
            texture.FaceCount,
            texture.LevelCount,
            GliApi.Gli.Swizzles.Identity);

        // Allocates new memory and copies it.
        var glitex = new GliTexture(gliTexture);
        texture.Data.CopyTo(glitex.Data);

        return glitex;
    }

    public static GliApi.Gli.Target GetTarget(ITexture texture) => GetTarget(texture.Extent, texture.LayerCount, texture.IsCubemap);

    /// <summary>
    /// The checks run in this order: cubemap, then height, then depth. So a cubemap with 6 layers
    /// gives TargetCubearray whatever its extent, and an extent of (8,1,4) with one layer gives
    /// Target1d because height is tested before depth.
    /// </summary>
    public static GliApi.Gli.Target GetTarget(TexelCount3 extent, int layerCount, bool isCubemap)
    {
        var isLayered = layerCount > 1;

        if (isCubemap)
        {
            if (!isLayered)
                return GliApi.Gli.Target.TargetCube;

            return GliApi.Gli.Target.TargetCubearray;
        }

        if (extent.Y == 1)
        {
            if (!isLayered)
                return GliApi.Gli.Target.Target1d;

            return GliApi.Gli.Target.Target1darray;
        }

        if (extent.Z == 1)
        {
            if (!isLayered)
                return GliApi.Gli.Target.Target2d;

            return GliApi.Gli.Target.Target2darray;
        }

        // A 3D extent with more than one layer has no target here and throws.
        if (isLayered)
            throw new NotImplementedException("Didn't anticipate Gli compatibility with 3d array textures");

        return GliApi.Gli.Target.Target3d;
    }
}
