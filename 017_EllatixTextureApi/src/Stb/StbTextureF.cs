/*
 * Wraps a 32-bit float Stb image, passing 4 bytes per channel to the base and choosing a float
 * format by channel count.
 */
using Ellatix.StbApi;
using Ellatix.Numerics;

namespace Ellatix.TextureApi.Stb;

public class StbTextureF : StbTexture
{
    private StbImageF _image;

    internal StbTextureF(StbImageF image)
        : base(new CreateInfo { Extent = new(image.Width, image.Height), Channels = image.Channels, BytesPerChannel = 4 })
    {
        _image = image;
    }

    public override TextureFormat Format => _image.Channels switch
    {
        1 => TextureFormat.R32_SFloat,
        2 => TextureFormat.R32G32_SFloat,
        3 => TextureFormat.R32G32B32_SFloat,
        4 => TextureFormat.R32G32B32A32_SFloat,
        _ => throw new ArgumentOutOfRangeException()
    };

    protected override unsafe byte* GetDataPointer() => (byte*)_image.Data;

    protected override void FreeNativeResources()
    {
        // Skips disposal when the image is null; after disposing, the field is reset to default so
        // the wrapper keeps no released image.
        if (!_image.IsNotNull()) return;

        _image.Dispose();
        _image = default;
    }
}
