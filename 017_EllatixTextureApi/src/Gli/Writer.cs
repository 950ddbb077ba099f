/*
 * Saves textures through Gli. A GliTexture is saved from its own native handle. Any other ITexture
 * is described by a TextureDescriptor, and from that descriptor a new native texture is created,
 * filled with the descriptor's bytes, saved and then disposed by the using declaration. A failed
 * save raises GliTextureSaveException.
 */
using static Ellatix.GliApi.Gli;

namespace Ellatix.TextureApi.Gli;

public static class Writer
{
    public static void SaveToFile(ITexture texture, string filePath)
    {
        if (texture is GliTexture gliTexture)
        {
            SaveToFileImpl(gliTexture, filePath);
        }
        else
        {
            // The descriptor holds the source's Data span, so the bytes are copied only once, into
            // the new native texture.
            SaveToFile(new TextureDescriptor()
            {
                Data = texture.Data,
                Extent = texture.Extent,
                Format = texture.Format,
                LayerCount = texture.LayerCount,
                FaceCount = texture.FaceCount,
                MipmapCount = texture.LevelCount,
                IsCubemap = texture.IsCubemap
            }, filePath);
        }
    }

    public static unsafe void SaveToFile(TextureDescriptor descriptor, string filePath)
    {
        var target = GliConversionUtils.GetTarget(descriptor.Extent, descriptor.LayerCount, descriptor.IsCubemap);
        using var texture = new Texture(
            target: target,
            format: descriptor.Format.ToGliFormat(),
            extent: new(descriptor.Extent.X, descriptor.Extent.Y, descriptor.Extent.Z),
            layers: descriptor.LayerCount,
            faces: descriptor.FaceCount,
            levels: descriptor.MipmapCount,
            swizzles: Swizzles.Identity);

        // Exactly Data.Length bytes are copied to the start of the native buffer. Data must
        // therefore follow Gli's whole-texture layout and be no longer than the allocation for the
        // given format, extent, layers, faces and levels.
        descriptor.Data.CopyTo(new Span<byte>((void*)texture.Data, descriptor.Data.Length));
        SaveToFileImpl(texture, filePath);
    }

    private static void SaveToFileImpl(Texture texture, string filePath)
    {
        var save = texture.Save(filePath);
        if (!save)
        {
            throw new GliTextureSaveException($"Failed to save texture to file at path: \"{filePath}\".");
        }
    }
}
