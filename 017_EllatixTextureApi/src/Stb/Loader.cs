/*
 * Loads common image files through Stb into StbTexture subclasses chosen by sample type. Both
 * entry points first pick a data type: the one forced in LoadSettings, or else one detected from
 * the file or the bytes. They then call the matching 8-bit, 16-bit or float loader and wrap a
 * non-null result. A null result falls through to a read exception that carries Stb's failure
 * reason.
 */
using Ellatix.Pointers.Extensions;
using Ellatix.StbApi;

namespace Ellatix.TextureApi.Stb;

using Stb = global::Ellatix.StbApi.Stb;

public static class Loader
{
    public static string[] SupportedExtensions { get; } = new[] {".png", ".jpg", ".hdr", ".jpeg", ".tga", ".bmp"};

    public class LoadSettings : TextureLoadSettings
    {
        public Stb.DataType? ForceDataType;
        public int? ForceChannels;

        /// <summary>
        /// A preset that forces four 8-bit channels whatever the source, so, for example, a 16-bit
        /// PNG is read through the Unorm8 loader as four channels.
        /// </summary>
        public static readonly LoadSettings ForceRgba8 = new()
        {
            ForceChannels = 4,
            ForceDataType = Stb.DataType.Unorm8,
        };
    }

    public static StbTexture LoadFromFile(string filePath, LoadSettings? loadInfo = null)
    {
        // Detection is skipped when a data type is forced. Otherwise a 16-bit source gives
        // Unorm16, an HDR source gives Float32, and anything else gives Unorm8.
        var dataType = GetForceDataType(loadInfo) ?? GetNativeDataType(filePath);
        // When no channel count is forced, 0 is passed to the loader.
        var forceChannels = GetForceChannels(loadInfo) ?? 0;
        switch (dataType)
        {
            case Stb.DataType.Unorm8:
                var image8 = Stb.Load(filePath, forceChannels);
                if (image8.IsNotNull()) return new StbTexture8(image8);
                break;

            case Stb.DataType.Unorm16:
                var image16 = Stb.Load16(filePath, forceChannels);
                if (image16.IsNotNull()) return new StbTexture16(image16);
                break;

            case Stb.DataType.Float32:
                var imageF = Stb.LoadF(filePath, forceChannels);
                if (imageF.IsNotNull()) return new StbTextureF(imageF);
                break;
        }

        throw new StbTextureReadException($"Failed to load texture from filePath \"{filePath}\", failure reason: {Stb.GetFailureReason()}");
    }

    public static unsafe StbTexture LoadFromMemory(ReadOnlySpan<byte> data, LoadSettings? loadInfo = null)
    {
        var dataType = GetForceDataType(loadInfo) ?? GetNativeDataType(data);
        var forceChannels = GetForceChannels(loadInfo) ?? 0;
        switch (dataType)
        {
            case Stb.DataType.Unorm8:
                var image8 = Stb.LoadFromMemory(data, forceChannels);
                if (image8.IsNotNull()) return new StbTexture8(image8);
                break;

            case Stb.DataType.Unorm16:
                var image16 = Stb.Load16FromMemory(data, forceChannels);
                if (image16.IsNotNull()) return new StbTexture16(image16);
                break;

            case Stb.DataType.Float32:
                var imageF = Stb.LoadFFromMemory(data, forceChannels);
                if (imageF.IsNotNull()) return new StbTextureF(imageF);
                break;
        }

        // The message reports the address of the input bytes, since there is no path to show.
        throw new StbTextureReadException($"Failed to load texture from data at 0x{(nint)data.AsPointer()}, failure reason: {Stb.GetFailureReason()}");
    }

    /// <summary>
    /// A null settings object behaves like one with no forced values.
    /// </summary>
    private static Stb.DataType? GetForceDataType(LoadSettings? loadInfo)
    {
        var settings = loadInfo ?? new LoadSettings();
        return settings.ForceDataType;
    }

    private static int? GetForceChannels(LoadSettings? loadInfo)
    {
        var settings = loadInfo ?? new LoadSettings();
        return settings.ForceChannels;
    }

    private static Stb.DataType GetNativeDataType(string filePath)
    {
        // 16-bit is checked before HDR, so a source reported as both loads as Unorm16.
        if (Stb.Is16Bit(filePath)) return Stb.DataType.Unorm16;
        if (Stb.IsHdr(filePath)) return Stb.DataType.Float32;
        return Stb.DataType.Unorm8;
    }

    private static Stb.DataType GetNativeDataType(ReadOnlySpan<byte> data)
    {
        if (Stb.Is16BitFromMemory(data)) return Stb.DataType.Unorm16;
        if (Stb.IsHdrFromMemory(data)) return Stb.DataType.Float32;
        return Stb.DataType.Unorm8;
    }
}

public class StbTextureReadException(string message) : Exception(message);
