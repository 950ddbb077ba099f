/*
 * Value record of a texture's size, Vulkan format, mip range, array layers and cube-map flag.
 * FromTexture fills it from a loaded ITexture, converting the format through VkUtils, and always
 * starts at mip 0.
 */
using Ellatix.VulkanApi;

namespace RenderCore;

public struct TextureDescriptor
{
    public required VkExtent3D  Extent;
    public required VkFormat    Format;
    public required int         MipLevels;
    public required int         FirstMipLevel;
    public required int         ArrayLayers;
    public required bool        IsCubeMap;  
    
    public static TextureDescriptor FromTexture(Ellatix.TextureApi.ITexture texture)
        => new()
        {
            MipLevels     = texture.LevelCount,
            ArrayLayers   = texture.LayerCount,
            Format        = VkUtils.ToVkFormat(texture.Format),
            Extent        = new(texture.Extent.X, texture.Extent.Y, texture.Extent.Z),
            IsCubeMap     = texture.IsCubemap,
            FirstMipLevel = 0,
        };

    /// <summary>
    /// These shortcuts read straight from Extent, so they change if Extent is reassigned.
    /// </summary>
    public int  Width  => Extent.Width;
    public int  Height => Extent.Height;
    public int  Depth  => Extent.Depth;
}
