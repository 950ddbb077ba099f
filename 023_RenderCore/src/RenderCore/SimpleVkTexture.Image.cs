using Ellatix.VulkanApi;

namespace RenderCore;

public partial class SimpleVkTexture
{
    public VkExtent3D Extent => ImageEx.Extent;

    public VkFormat Format => ImageEx.Format;

    public int MipMapCount => ImageEx.MipLevels;

    /// <summary>
    /// Layers of the image, six for each cubemap, as the full view range covers them.
    /// </summary>
    public int ArrayLayerCount => ImageEx.ArrayLayers;

    /// <summary>
    /// The view goes before the image it looks into.
    /// </summary>
    public void Dispose()
    {
        ImageViewEx.Dispose();
        ImageEx.Dispose();
    }
}
