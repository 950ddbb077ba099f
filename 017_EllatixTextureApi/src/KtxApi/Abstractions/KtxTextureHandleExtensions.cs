namespace Ellatix.KtxApi.Abstractions;

public static class KtxTextureHandleExtensions
{
    /// <summary>
    /// The bytes of one image (a face, a layer's face or a depth slice) of a loaded texture.
    /// </summary>
    public static unsafe KtxErrorCode GetImageData(this KtxTextureHandle texture, uint level, uint layer, uint faceSlice, out Span<byte> imageData)
    {
        imageData = default;
        var result = KtxTexture.GetImageOffset(texture, level, layer, faceSlice, out var offset);
        if (result != KtxErrorCode.KTX_SUCCESS)
            return result;

        imageData = new Span<byte>(KtxTexture.GetData(texture) + offset, (int)KtxTexture.GetImageSize(texture, level));
        return KtxErrorCode.KTX_SUCCESS;
    }

    /// <summary>
    /// The same native texture as a KTX 2 texture; the caller knows it is one.
    /// </summary>
    public static unsafe KtxTexture2Handle AsKtxTexture2Handle(this KtxTextureHandle texture) => new(texture.Texture);
}
