/*
 * Builds GliTexture wrappers from a file path or a byte span. When the native constructor yields a
 * null texture, the handle is disposed and a GliTextureException is thrown, so callers get either
 * a usable wrapper or an exception.
 */
using static Ellatix.GliApi.Gli;
using Ellatix.Pointers.Extensions;

namespace Ellatix.TextureApi.Gli;

public static class Loader
{
    public static string[] SupportedExtensions { get; } = [".dds", ".ktx", ".kmg"];

    public static GliTexture LoadFromFile(string filePath)
    {
        var texture = new Texture(filePath);
        if (texture.IsNull())
        {
            texture.Dispose();
            throw new GliTextureException($"Failed to load texture from filePath \"{filePath}\"");
        }

        return new GliTexture(texture);
    }

    public static unsafe GliTexture LoadFromMemory(ReadOnlySpan<byte> data)
    {
        var texture = new Texture(data);
        if (texture.IsNull())
        {
            texture.Dispose();
            throw new GliTextureException($"Failed to load texture from data at 0x{(nint)data.AsPointer()}");
        }
        
        return new GliTexture(texture);
    }
}
