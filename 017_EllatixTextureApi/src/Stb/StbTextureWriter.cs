/*
 * Writes 8-bit images as PNG, BMP, TGA or JPEG, and float images as HDR, through Stb, choosing the
 * encoder from the lowercased file extension. Both public overloads reduce a descriptor or texture
 * to data type, width, height, channel count and raw bytes, then call the internal SaveToFile.
 * That method checks the data type against the extension before encoding, and throws a write
 * exception for unsupported extensions or when Stb reports failure. An StbTexture supplies its own
 * channel count; other inputs derive it from their format.
 */
using Ellatix.StbApi;
using CommunityToolkit.HighPerformance;

namespace Ellatix.TextureApi.Stb;

using Stb = global::Ellatix.StbApi.Stb;

public static class Writer
{
    public class JpegWriteSettings
    {
        public const int DEFAULT_QUALITY = 90;

        public int Quality;

        /// <summary>
        /// Default builds a new instance on every call, so changing its Quality does not affect
        /// later defaults.
        /// </summary>
        public static JpegWriteSettings Default => new() {Quality = DEFAULT_QUALITY};
    }

    public static void SaveToFile(TextureDescriptor descriptor, string filePath, JpegWriteSettings? saveOptions = null)
    {
        // Only the width and height of the extent are used; depth, layers and levels are not
        // written.
        SaveToFile(filePath, descriptor.Format.ToStbDataType(), descriptor.Extent.X, descriptor.Extent.Y, NumChannels(descriptor.Format), descriptor.Data, saveOptions);
    }

    public static void SaveToFile(ITexture texture, string filePath, JpegWriteSettings? saveInfo = null)
    {
        if (texture is StbTexture stbTexture)
            SaveToFile(filePath, texture.Format.ToStbDataType(), texture.Width, texture.Height, stbTexture.Channels, texture.Data, saveInfo);
        else
            SaveToFile(filePath, texture.Format.ToStbDataType(), texture.Width, texture.Height, NumChannels(texture.Format), texture.Data, saveInfo);
    }

    internal static void SaveToFile(string filePath, Stb.DataType dataType, int width, int height, int channels, ReadOnlySpan<byte> data, JpegWriteSettings? saveInfo)
    {
        // Lowercasing first makes extension matching case-insensitive, so IMAGE.PNG selects the
        // PNG branch.
        var extension = Path.GetExtension(filePath.ToLowerInvariant().AsSpan());
        // Validation runs before the switch, so an unknown extension with non-8-bit data throws
        // the 8-bit message rather than the unsupported-extension one.
        ValidateDataType(dataType, extension);

        bool success;

        switch (extension)
        {
            case ".png":
                // Rows are tightly packed one byte per channel; for example, 3 channels at width
                // 100 give a stride of 300 bytes.
                var stride = channels * width;
                success = Stb.WritePng(filePath, width, height, channels, data, stride);
                break;

            case ".bmp":
                success = Stb.WriteBmp(filePath, width, height, channels, data);
                break;

            case ".tga":
                success = Stb.WriteTga(filePath, width, height, channels, data);
                break;

            case ".jpg" or ".jpeg":
                // The settings are used only for JPEG; null falls back to quality 90.
                var jpgInfo = saveInfo ?? JpegWriteSettings.Default;
                var quality = jpgInfo.Quality;
                success = Stb.WriteJpg(filePath, width, height, channels, data, quality);
                break;

            case ".hdr":
                // The bytes are reinterpreted as floats, which validation has already required to
                // be Float32 data.
                success = Stb.WriteHdr(filePath, width, height, channels, data.Cast<byte, float>());
                break;
            default:
                throw new StbTextureWriteException($"Unsupported file extension {extension}");
        }

        if (success)
            return;

        var failureReason = Stb.GetFailureReason();
        throw new StbTextureWriteException($"Failed to write texture to file at path: {filePath}, reason: {failureReason}");
    }

    private static void ValidateDataType(Stb.DataType dataType, ReadOnlySpan<char> extension)
    {
        if (extension.SequenceEqual(".hdr".AsSpan()) && dataType != Stb.DataType.Float32)
            throw new StbTextureWriteException("Textures can only be saved as .hdr if they are of a float-type format");

        if (!extension.SequenceEqual(".hdr".AsSpan()) && dataType != Stb.DataType.Unorm8)
            throw new StbTextureWriteException(".png, .bmp, .tga, .jpg, .jpeg only support 8-bit textures");
    }

    /// <summary>
    /// The channel count follows the number of components in the format, whatever its bit depth;
    /// any format outside these twelve throws.
    /// </summary>
    private static int NumChannels(TextureFormat format)
    {
        switch (format)
        {
            case TextureFormat.R8_UNorm:
            case TextureFormat.R16_UNorm:
            case TextureFormat.R32_SFloat:
                return 1;

            case TextureFormat.R8G8_UNorm:
            case TextureFormat.R16G16_UNorm:
            case TextureFormat.R32G32_SFloat:
                return 2;

            case TextureFormat.R8G8B8_UNorm:
            case TextureFormat.R16G16B16_UNorm:
            case TextureFormat.R32G32B32_SFloat:
                return 3;

            case TextureFormat.R8G8B8A8_UNorm:
            case TextureFormat.R16G16B16A16_UNorm:
            case TextureFormat.R32G32B32A32_SFloat:
                return 4;

            default:
                throw new ArgumentOutOfRangeException(nameof(format), format, "TextureFormat not supported by Stb");
        }
    }
}

public class StbTextureWriteException(string message) : Exception(message);
