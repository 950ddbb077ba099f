/*
 * Wraps a 16-bit-per-channel Stb image, passing 2 bytes per channel to the base and choosing a
 * 16-bit unorm format by channel count.
 */
using Ellatix.StbApi;

namespace Ellatix.TextureApi.Stb;

public class StbTexture16 : StbTexture
{
    private StbImage16 _image;

    internal StbTexture16(StbImage16 image)
        : base(new CreateInfo { Extent = new(image.Width, image.Height), Channels = image.Channels, BytesPerChannel = 2 })
    {
        _image = image;
    }

    public override TextureFormat Format => _image.Channels switch
    {
        1 => TextureFormat.R16_UNorm,
        2 => TextureFormat.R16G16_UNorm,
        3 => TextureFormat.R16G16B16_UNorm,
        4 => TextureFormat.R16G16B16A16_UNorm,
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
