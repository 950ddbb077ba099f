using Ellatix.KtxApi;

namespace Ellatix.TextureApi.Ktx;

public static class Writer
{
    public static void SaveToFile(ITexture texture, string filePath)
    {
        // Non-KTX textures are converted first, which copies all their data.
        KtxTexture ktxTexture = texture is KtxTexture ktxTex
            ? ktxTex
            : Converter.ToV2KtxTexture(texture);

        var status = ktxTexture.SaveToFile(filePath);
        if (status != KtxErrorCode.KTX_SUCCESS)
        {
            throw new KtxTextureException($"Failed to save texture KtxErrorCode:{status}", status);
        }
    }

    public static void SaveToFile(TextureDescriptor descriptor, string filePath)
    {
        var handle = Converter.ToKtxTexture2Handle(descriptor);
        SaveToFile(new KtxTexture((KtxTextureHandle)handle), filePath);
    }
}
