/*
 * Wraps an 8-bit-per-channel Stb image, passing 1 byte per channel to the base and choosing an
 * 8-bit unorm format by channel count.
 */
using Ellatix.StbApi;

namespace Ellatix.TextureApi.Stb;

public class StbTexture8 : StbTexture
{
    private StbImage8 _image;

    internal StbTexture8(StbImage8 image)
        : base(new CreateInfo { Extent = new(image.Width, image.Height), Channels = image.Channels, BytesPerChannel = 1 })
    {
        _image = image;
    }

    public override TextureFormat Format => _image.Channels switch
    {
        1 => TextureFormat.R8_UNorm,
        2 => TextureFormat.R8G8_UNorm,
        3 => TextureFormat.R8G8B8_UNorm,
        4 => TextureFormat.R8G8B8A8_UNorm,
        _ => throw new ArgumentOutOfRangeException()
    };

    protected override unsafe byte* GetDataPointer() => _image.Data;

    protected override void FreeNativeResources()
    {
        // Skips disposal when the image is null; after disposing, the field is reset to default so
        // the wrapper keeps no released image.
        if (!_image.IsNotNull()) return;

        _image.Dispose();
        _image = default;
    }
}
