/*
 * Turns an ITexture or a TextureDescriptor into a native KTX2 texture handle. ToV2KtxTexture
 * copies the texture's fields into a descriptor and wraps the resulting handle in a KtxTexture.
 * ToKtxTexture2Handle validates the descriptor and builds the create info with storage allocated
 * by the library. It then requires the descriptor's data length to match the allocated size
 * exactly before copying the bytes into the library's buffer. The returned handle holds native
 * memory; the Writer callers release it through KtxTexture.Destroy.
 */
using Ellatix.KtxApi;

namespace Ellatix.TextureApi.Ktx;

public static class Converter
{
    public static KtxTexture ToV2KtxTexture(ITexture texture)
    {
        var descriptor = new TextureDescriptor
        {
            Data = texture.Data,

            Extent = texture.Extent,
            Format = texture.Format,
            LayerCount = texture.LayerCount,
            FaceCount = texture.FaceCount,
            MipmapCount = texture.LevelCount,
            IsCubemap = texture.IsCubemap
        };

        return new KtxTexture((KtxTextureHandle)ToKtxTexture2Handle(descriptor));
    }

    internal static unsafe KtxTexture2Handle ToKtxTexture2Handle(TextureDescriptor descriptor)
    {
        ValidateSaveInfo(descriptor);

        var createInfo = new KtxTextureCreateInfo
        {
            BaseWidth = (uint)descriptor.Extent.X,
            BaseHeight = (uint)descriptor.Extent.Y,
            BaseDepth = (uint)descriptor.Extent.Z,

            GenerateMipmaps = false,
            NumLevels = (uint)descriptor.MipmapCount,
            NumLayers = (uint)descriptor.LayerCount,

            NumDimensions = CalculateDimensions(descriptor),

            NumFaces = (uint)descriptor.FaceCount,
            IsArray = descriptor.Extent.X > 0 &&
                      descriptor.LayerCount > 1 &&
                      (descriptor.FaceCount == 1 || descriptor.IsCubemap),

            PDfd = null, // Compute from VkFormat
            VkFormat = (uint)descriptor.Format,
            GlInternalformat = 0 // Compute from VkFormat
        };

        KtxTexture2Handle texture = default;
        var status = KtxTexture2.Create(ref createInfo, KtxTextureCreateStorageEnum.AllocStorage, ref texture);
        if (status != KtxErrorCode.KTX_SUCCESS)
        {
            throw new KtxTextureException($"Failed to create texture to save. KtxErrorCode:{status}", status);
        }

        // Exact equality is required, so data with extra padding or missing levels is rejected
        // before anything is copied.
        if (descriptor.Data.Length != (int)KtxTexture2.GetDataSize(texture))
        {
            throw new KtxTextureException($"Size mismatch. Ellatix.Ktx allocated {KtxTexture2.GetDataSize(texture)} bytes but the save data had {descriptor.Data.Length}");
        }

        descriptor.Data.CopyTo(new Span<byte>((void*)KtxTexture2.GetData(texture), (int)KtxTexture2.GetDataSize(texture)));

        return texture;
    }

    private static void ValidateSaveInfo(TextureDescriptor descriptor)
    {
        if (descriptor.Extent.X == 0)
            throw new KtxTextureException("Texture width cannot be 0");

        // A 6-face descriptor must be square with depth 0. For example, 64x64x0 passes and 64x32x0
        // throws.
        if (descriptor.FaceCount == 6)
        {
            if (descriptor.Extent.Y != descriptor.Extent.X
                || descriptor.Extent.Z != 0)
            {
                throw new KtxTextureException("Cubemap textures must have 6 faces, have the same width and height, and have a depth of 0");
            }
        }
    }

    /// <summary>
    /// Cubemaps always give 2. Otherwise a depth above 1 gives 3, a height above 1 with depth 1
    /// gives 2, and height and depth both 1 give 1. For example, 256x1x1 gives 1, while a
    /// non-cubemap with zero height or zero depth matches no case and throws.
    /// </summary>
    private static uint CalculateDimensions(TextureDescriptor descriptor)
    {
        if (descriptor.IsCubemap)
            return 2;

        var extent = descriptor.Extent;

        if (extent.X > 0 && extent.Y > 0 && extent.Z > 1)
            return 3;

        if (extent.X > 0 && extent.Y > 1 && extent.Z == 1)
            return 2;

        if (extent.X > 0 && extent.Y == 1 && extent.Z == 1)
            return 1;

        throw new KtxTextureException($"Invalid extent for dimension calculation. extent: {extent.X}, {extent.Y}, {extent.Z}");
    }
}
