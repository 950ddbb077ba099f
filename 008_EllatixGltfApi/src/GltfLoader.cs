/*
 * Wraps one glTF model read from disk and loads its binary buffers and images only when first
 * asked for, caching each in arrays sized from the model's buffer and image counts. GetBufferView
 * turns a view into a slice of its cached buffer. LoadImage reads image bytes from a buffer view,
 * an embedded URI, an external resolver or a file beside the model, and GetOrLoadImage caches the
 * result. Dispose unloads the cached textures, and SaveAsGlb first forces every buffer to load.
 */
using System.Diagnostics.CodeAnalysis;
using Ellatix.TextureApi;

namespace Ellatix.GltfApi;

public class GltfLoader : IGltfCachedLoader
{
    /// <summary>
    /// When set, image URIs are passed to this delegate instead of being read from beside FilePath,
    /// and SaveAsGlb also uses it to fetch image bytes.
    /// </summary>
    public Func<string, ReadOnlySpan<byte>>? ExternalResolveImage;
    public Func<string, byte[]>? ExternalResolveBuffer;
    public readonly Gltf GltfJson;
    /// <summary>
    /// One slot per glTF buffer, null until GetOrLoadBuffer fills it. The spans handed out point
    /// into these arrays, so edits callers make through them stay in this cache.
    /// </summary>
    public readonly byte[][] LoadedBuffers;
    /// <summary>
    /// One slot per glTF image, null until it is loaded or after Dispose.
    /// </summary>
    public readonly ITexture[] LoadedImages;

    public string FilePath = string.Empty;

    public GltfLoader(string filePath)
    {
        GltfJson = GltfUtility.LoadModel(filePath);
        // A model with no buffers or images array gets a zero-length cache, so the index checks
        // then reject every index.
        LoadedBuffers = new byte[GltfJson.Buffers?.Length ?? 0][];
        LoadedImages = new ITexture[GltfJson.Images?.Length ?? 0];
        FilePath = filePath;
    }

    public void Dispose()
    {
        for (var index = 0; index < LoadedImages.Length; index++)
        {
            var texture = LoadedImages[index];
            if (texture is not null)
                TextureLoader.Unload(texture);

            // Clearing the slot makes a later GetOrLoadImage load the image again rather than
            // return an unloaded texture; buffers stay cached.
            LoadedImages[index] = null!;
        }
    }

    /// <summary> Gets a loaded buffer from the <see cref="LoadedBuffers" /> array or loads it from file. </summary>
    public ReadOnlySpan<byte> GetOrLoadBuffer(int bufferIndex)
    {
        if (bufferIndex < 0 || bufferIndex >= LoadedBuffers.Length)
            throw new IndexOutOfRangeException($"Buffer index {bufferIndex} is out of range.");


        var buffer = LoadedBuffers[bufferIndex];
        if (buffer is null)
        {
            buffer = ExternalResolveBuffer == null
                ? GltfUtility.LoadBinaryBuffer(GltfJson, bufferIndex, FilePath)
                : GltfUtility.LoadBinaryBuffer(GltfJson, bufferIndex, ExternalResolveBuffer);

            // A null load result becomes an exception, so a slot is never left null once this call
            // returns.
            LoadedBuffers[bufferIndex] = buffer
                                         ?? throw new InvalidOperationException(
                                             $"Failed to load buffer at index {bufferIndex}.");
        }

        return buffer;
    }

    /// <summary> Gets a span of a buffer view's data from the loaded buffers. </summary>
    public ReadOnlySpan<byte> GetBufferView(int bufferViewIndex)
    {
        if (bufferViewIndex < 0 || bufferViewIndex >= GltfJson.BufferViews!.Length)
            throw new IndexOutOfRangeException($"Buffer view index {bufferViewIndex} is out of range.");

        var view = GltfJson.BufferViews[bufferViewIndex];
        var buffer = GetOrLoadBuffer(view.Buffer);

        // Span.Slice throws ArgumentOutOfRangeException if the offset plus the length runs past
        // the end of the buffer.
        return buffer.Slice(view.ByteOffset, view.ByteLength);
    }

    protected ITexture LoadImage(int imageIndex, TextureLoadSettings loadInfo)
    {
        var image = GltfJson.Images![imageIndex];

        // --- 1. Try loading from a buffer view (embedded image data) ---
        if (image.BufferView is { } bufferViewId)
        {
            var rawData = GetBufferView(bufferViewId);

            if (image.MimeType is null)
                throw new InvalidOperationException(
                    $"Image at index {imageIndex} is embedded in a buffer view but has no mime type.");

            // Only JPEG is told apart by mime type; every other mime type is decoded as PNG.
            return TextureLoader.LoadFromMemory(
                rawData,
                image.MimeType == Image.MimeTypeEnum.ImageJpeg ? TextureLoader.FormatType.Jpg : TextureLoader.FormatType.Png,
                loadInfo
            );
        }


        // --- 2. Try loading via URI ---

        // In case it's embedded
        if (GltfUtility.IsEmbedded(image))
        {
            var data = GltfUtility.OpenEmbeddedImage(image, out var extension);
            if (string.IsNullOrEmpty(extension))
                throw new InvalidOperationException($"Image at index {imageIndex} is embedded but has no extension.");
            // GetFormatType is given a dotted extension, so a bare "png" becomes ".png".
            if (extension[0] != '.') extension = '.' + extension;
            return TextureLoader.LoadFromMemory(data, TextureLoader.GetFormatType(extension), loadInfo);
        }

        if (string.IsNullOrEmpty(image.Uri))
            throw new InvalidOperationException($"Image at index {imageIndex} has no URI or buffer view.");

        // If an external resolver is provided, use that instead
        if (ExternalResolveImage is not null)
        {
            var data = ExternalResolveImage(image.Uri);
            if (data.IsEmpty)
                throw new InvalidOperationException(
                    $"Failed to resolve image at index {imageIndex} using external resolver.");

            return TextureLoader.LoadFromMemory(data, TextureLoader.GetFormatType(image.Uri), loadInfo);
        }

        // if the URI is local file path
        return TextureLoader.LoadFromFile(Path.Combine(Path.GetDirectoryName(FilePath) ?? string.Empty, image.Uri),
                                          loadInfo);
    }

    public ITexture GetOrLoadImage(int imageIndex, TextureLoadSettings? loadInfo = null)
    {
        if (imageIndex < 0 || imageIndex >= LoadedImages.Length)
            throw new IndexOutOfRangeException($"Image index {imageIndex} is out of range.");

        var image = LoadedImages[imageIndex];
        // Load settings matter only on the first call for an index. After that the cached texture
        // is returned, whatever settings are passed.
        image ??= LoadImage(imageIndex, loadInfo!);

        LoadedImages[imageIndex] = image;
        return image;
    }

    /// <summary> Saves the loaded glTF model as a GLB file. Including external images!!!! </summary>
    public void SaveAsGlb(string outputFilePath)
    {
        using var output = File.Create(outputFilePath);
        SaveAsGlb(output);
    }

    public void SaveAsGlb(Stream outputStream)
    {
        // The serialize/deserialize round trip yields a separate model object, so whatever the
        // packer does to the model happens on that copy and not on GltfJson.
        var json = GltfUtility.DeserializeModelJson(GltfUtility.SerializeModelJson(GltfJson));

        for (var i = 0; i < LoadedBuffers.Length; i++)
            GetOrLoadBuffer(i); // Ensure all buffers are loaded into LoadedBuffers

        // A new array holding the same buffer references, all of them non-null after the loop
        // above.
        var materialized = Array.ConvertAll(LoadedBuffers, b => b);


        using BinaryWriter bw = new(outputStream);
        {
            // Image bytes come from the resolver when one is set; otherwise the packer is given
            // FilePath to find them.
            if (ExternalResolveImage is not null)
                GltfUtility.SaveBinaryModelPacked(json, bw, materialized!, uri => ExternalResolveImage(uri).ToArray());
            else
                GltfUtility.SaveBinaryModelPacked(json, bw, materialized!, FilePath);
        }
    }


    Gltf IGltfLoader.GltfJson => GltfJson;
}
