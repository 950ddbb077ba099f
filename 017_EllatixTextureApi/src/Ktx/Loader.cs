/*
 * Loads KTX and KTX2 textures from a file path or from memory into KtxTexture wrappers.
 * LoadSettings decides whether image data is read at creation or deferred until KtxTexture first
 * needs it, and which format supercompressed data is transcoded to. File loads transcode
 * supercompressed textures before wrapping, because the KtxTexture constructor rejects them.
 * Memory loads create a KTX2 handle and wrap it without transcoding.
 */
using Ellatix.KtxApi;
using Ellatix.KtxApi.Abstractions;

namespace Ellatix.TextureApi.Ktx;

public static class Loader
{
    public static string[] SupportedExtensions { get; } = new[] {".ktx", ".ktx2"};

    public class LoadSettings : TextureLoadSettings
    {
        public bool LazyLoad;
        public KtxTranscodeFmt SuperCompressionTranscodeFormat = KtxTranscodeFmt.KTX_TTF_BC7_RGBA;

        public static LoadSettings Default { get; } = new();
    }

    public static KtxTexture LoadFromFile(string filePath, LoadSettings? loadOptions = null)
    {
        loadOptions ??= LoadSettings.Default;

        KtxErrorCode result = KtxApi.KtxTexture.CreateFromNamedFile(System.Text.Encoding.UTF8.GetBytes(filePath), LoadFlags(loadOptions), out var textureHandle);
        if (result != KtxErrorCode.KTX_SUCCESS)
        {
            // The handle is disposed on each failure path before throwing, so its native resources
            // are released.
            textureHandle.Dispose();
            throw new KtxTextureException($"Failed to load texture from filePath \"{filePath}\". error:{result}", result);
        }

        if (!KtxApi.KtxTexture.NeedsTranscoding(textureHandle))
            return new KtxTexture(textureHandle);

        result = Transcode(textureHandle, loadOptions.SuperCompressionTranscodeFormat);
        if (result == KtxErrorCode.KTX_SUCCESS)
        {
            return new KtxTexture(textureHandle);
        }

        textureHandle.Dispose();
        throw new KtxTextureException($"Failed to transcode supercompressed texture. KtxErrorCode:{result}");
    }

    public static KtxTexture LoadFromMemory(ReadOnlySpan<byte> data, LoadSettings? loadData = null)
    {
        // A missing settings object gets a fresh instance here rather than the shared Default;
        // both mean eager loading.
        var loadSettings = loadData ?? new LoadSettings();
        KtxErrorCode result = KtxTexture2.CreateFromMemory(data, LoadFlags(loadSettings), out var textureHandle);
        if (result != KtxErrorCode.KTX_SUCCESS)
        {
            throw new KtxTextureException("Failed to create texture from memory", result);
        }

        return new KtxTexture((KtxTextureHandle)textureHandle);
    }

    private static KtxTextureCreateFlagBits LoadFlags(LoadSettings loadSettings)
    {
        // Eager loading is the default. Lazy mode passes no flags, leaving the image data to be
        // loaded later by KtxTexture's EnsureLoaded.
        if (!loadSettings.LazyLoad)
            return KtxTextureCreateFlagBits.KTX_TEXTURE_CREATE_LOAD_IMAGE_DATA_BIT;

        return 0;
    }

    private static KtxErrorCode Transcode(KtxTextureHandle textureHandle, KtxTranscodeFmt transcodeFormat)
    {
        // This is reached only for textures that need transcoding; the handle is treated as KTX2
        // and transcoded with the high-quality flag.
        KtxTexture2Handle texture2 = textureHandle.AsKtxTexture2Handle();
        return KtxTexture2.TranscodeBasis(texture2, transcodeFormat, KtxTranscodeFlagBits.KTX_TF_HIGH_QUALITY);
    }
}
