namespace Ellatix.TextureApi;

public static class TextureWriter
{
    /// <summary>
    /// Saves a texture to a file, choosing the writer by the file extension.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// No writer was found that supports the extension of <paramref name="filePath"/>.
    /// </exception>
    public static void SaveToFile(ITexture texture, string filePath)
    {
        var extension = Path.GetExtension(filePath);
        // Formats are checked in a fixed order, so an extension supported by more than one backend
        // is written by the first one that lists it.
        if (Ktx.Loader.SupportedExtensions.Contains(extension))
        {
            Ktx.Writer.SaveToFile(texture, filePath);
            return;
        }

        if (Stb.Loader.SupportedExtensions.Contains(extension))
        {
            // Null settings leave JPEG options to the writer's defaults.
            Stb.Writer.SaveToFile(texture, filePath, (Stb.Writer.JpegWriteSettings?)null);
            return;
        }

        if (Gli.Loader.SupportedExtensions.Contains(extension))
        {
            Gli.Writer.SaveToFile(texture, filePath);
            return;
        }

        // The extension is compared exactly as Path.GetExtension returns it, so it may be empty.
        throw new ArgumentException("No loader found that supports file " + extension);
    }
}
