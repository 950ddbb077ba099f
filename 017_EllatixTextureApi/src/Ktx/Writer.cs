/*
 * Saves textures as KTX2 files. A KtxTexture is written directly and left for its owner to
 * destroy. Any other ITexture, or a raw descriptor, is first converted into a temporary native KTX
 * texture, which is destroyed in a finally block whether or not the write succeeds.
 */
using Ellatix.KtxApi;

namespace Ellatix.TextureApi.Ktx;

public static class Writer
{
    public static void SaveToFile(ITexture texture, string filePath)
    {
        KtxTexture ktxTexture = texture is KtxTexture ktxTex
            ? ktxTex
            : Converter.ToV2KtxTexture(texture);

        try
        {
            var status = ktxTexture.SaveToFile(filePath);
            if (status != KtxErrorCode.KTX_SUCCESS)
            {
                throw new KtxTextureException($"Failed to save texture KtxErrorCode:{status}", status);
            }
        }
        finally
        {
            if (texture is not KtxTexture)
            {
                ktxTexture.Destroy();
            }
        }
    }

    public static void SaveToFile(TextureDescriptor descriptor, string filePath)
    {
        var handle = Converter.ToKtxTexture2Handle(descriptor);
        var ktxTexture = new KtxTexture((KtxTextureHandle)handle);
        try
        {
            SaveToFile(ktxTexture, filePath);
        }
        finally
        {
            ktxTexture.Destroy();
        }
    }
}
