using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ellatix.Numerics;

namespace Ellatix.GltfApi;

/// <summary>
/// Reads and writes glTF documents: .gltf (JSON) and .glb (binary container with a JSON chunk and
/// a binary chunk), their buffers and embedded images.
/// </summary>
public static class GltfUtility
{
    private const uint GlbMagic = 0x46546C67; // "glTF"
    private const uint ChunkJson = 0x4E4F534A; // "JSON"
    private const uint ChunkBin = 0x004E4942; // "BIN\0"

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new FloatsConverter<float3>(3), new FloatsConverter<floatQuat>(4), new FloatsConverter<float4x4>(16) },
    };

    public static Gltf LoadModel(string filePath)
    {
        var bytes = File.ReadAllBytes(filePath);
        return IsGlb(bytes) ? DeserializeModelJson(Encoding.UTF8.GetString(GlbChunk(bytes, ChunkJson))) : DeserializeModel(bytes);
    }

    public static Gltf DeserializeModelJson(string json) =>
        JsonSerializer.Deserialize<Gltf>(json, Options) ?? throw new InvalidDataException("The glTF document is empty.");

    public static string SerializeModelJson(Gltf model) => JsonSerializer.Serialize(model, Options);

    public static void SaveModel(Gltf model, string filePath)
    {
        using var stream = File.Create(filePath);
        SaveModel(model, stream);
    }

    public static void SaveModel(Gltf model, Stream stream) => JsonSerializer.Serialize(stream, model, Options);

    /// <summary>
    /// Loads buffer <paramref name="bufferIndex"/>: from a data URI, from a file beside
    /// <paramref name="gltfFilePath"/>, or, for a buffer without URI, from the .glb's binary chunk.
    /// </summary>
    public static byte[] LoadBinaryBuffer(Gltf model, int bufferIndex, string gltfFilePath)
    {
        var uri = model.Buffers![bufferIndex].Uri;
        if (uri is null)
            return GlbChunk(File.ReadAllBytes(gltfFilePath), ChunkBin).ToArray();

        return DataUriBytes(uri, out _) ?? File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(gltfFilePath) ?? string.Empty, Uri.UnescapeDataString(uri)));
    }

    /// <summary>
    /// Loads buffer <paramref name="bufferIndex"/>, asking <paramref name="externalReferenceSolver"/>
    /// for any buffer that is not a data URI (with a null URI for a .glb's binary chunk).
    /// </summary>
    public static byte[] LoadBinaryBuffer(Gltf model, int bufferIndex, Func<string, byte[]> externalReferenceSolver)
    {
        var uri = model.Buffers![bufferIndex].Uri;
        return (uri is null ? null : DataUriBytes(uri, out _)) ?? externalReferenceSolver(uri!);
    }

    public static bool IsEmbedded(Image image) => image.Uri?.StartsWith("data:", StringComparison.Ordinal) == true;

    /// <summary>
    /// The bytes of an image held in a data URI; <paramref name="extension"/> is the image type
    /// of its MIME type, e.g. "png".
    /// </summary>
    public static byte[] OpenEmbeddedImage(Image image, out string extension)
    {
        var bytes = DataUriBytes(image.Uri!, out var mimeType) ?? throw new InvalidDataException("The image is not embedded in a data URI.");
        extension = mimeType.StartsWith("image/", StringComparison.Ordinal) ? mimeType["image/".Length..] : string.Empty;
        return bytes;
    }

    /// <summary>
    /// Writes a .glb with <paramref name="buffer"/> as its binary chunk, which buffer 0 of the
    /// model refers to.
    /// </summary>
    public static void SaveBinaryModel(Gltf model, byte[] buffer, string filePath)
    {
        using var stream = File.Create(filePath);
        using var writer = new BinaryWriter(stream);
        WriteGlb(writer, model, buffer);
    }

    /// <summary>
    /// Writes a .glb that holds everything: all buffers joined into the binary chunk, and each
    /// image given by URI read from beside <paramref name="gltfFilePath"/> and added to it.
    /// </summary>
    public static void SaveBinaryModelPacked(Gltf model, BinaryWriter writer, byte[][] buffers, string gltfFilePath) =>
        SaveBinaryModelPacked(model, writer, buffers,
            uri => File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(gltfFilePath) ?? string.Empty, Uri.UnescapeDataString(uri))));

    /// <summary>
    /// As the other overload, with the bytes of each image given by URI from
    /// <paramref name="imageResolver"/>.
    /// </summary>
    public static void SaveBinaryModelPacked(Gltf model, BinaryWriter writer, byte[][] buffers, Func<string, byte[]> imageResolver)
    {
        using var binary = new MemoryStream();
        var bufferStarts = new int[buffers.Length];
        for (var i = 0; i < buffers.Length; i++)
        {
            Align(binary);
            bufferStarts[i] = (int)binary.Position;
            binary.Write(buffers[i]);
        }

        var views = new List<BufferView>(model.BufferViews ?? []);
        foreach (var view in views)
        {
            view.ByteOffset += bufferStarts[view.Buffer];
            view.Buffer = 0;
        }

        foreach (var image in model.Images ?? [])
        {
            if (image.Uri is null)
                continue;

            byte[] bytes;
            string extension;
            if (IsEmbedded(image))
            {
                bytes = OpenEmbeddedImage(image, out extension);
            }
            else
            {
                bytes = imageResolver(image.Uri);
                extension = Path.GetExtension(image.Uri).TrimStart('.');
            }

            Align(binary);
            views.Add(new BufferView { Buffer = 0, ByteOffset = (int)binary.Position, ByteLength = bytes.Length });
            binary.Write(bytes);
            image.BufferView = views.Count - 1;
            image.MimeType = extension is "jpg" or "jpeg" ? Image.MimeTypeEnum.ImageJpeg : Image.MimeTypeEnum.ImagePng;
            image.Uri = null;
        }

        Align(binary);
        model.BufferViews = views.Count == 0 ? null : [.. views];
        model.Buffers = binary.Length == 0 ? null : [new Buffer { ByteLength = (int)binary.Length }];
        WriteGlb(writer, model, binary.ToArray());
    }

    private static Gltf DeserializeModel(byte[] json) =>
        JsonSerializer.Deserialize<Gltf>(json, Options) ?? throw new InvalidDataException("The glTF document is empty.");

    private static bool IsGlb(ReadOnlySpan<byte> bytes) => bytes.Length >= 12 && BinaryPrimitives.ReadUInt32LittleEndian(bytes) == GlbMagic;

    /// <summary>
    /// The first chunk of the given type in a .glb (header: magic, version, length; then chunks of
    /// length, type, data).
    /// </summary>
    private static ReadOnlySpan<byte> GlbChunk(ReadOnlySpan<byte> glb, uint type)
    {
        if (!IsGlb(glb))
            throw new InvalidDataException("Not a binary glTF file.");

        var offset = 12;
        while (offset + 8 <= glb.Length)
        {
            var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(glb[offset..]);
            var chunkType = BinaryPrimitives.ReadUInt32LittleEndian(glb[(offset + 4)..]);
            if (chunkType == type)
                return glb.Slice(offset + 8, length);
            offset += 8 + length;
        }

        throw new InvalidDataException("The binary glTF file has no " + (type == ChunkJson ? "JSON" : "binary") + " chunk.");
    }

    private static void WriteGlb(BinaryWriter writer, Gltf model, byte[] binary)
    {
        var json = Encoding.UTF8.GetBytes(SerializeModelJson(model));
        var jsonPadded = (json.Length + 3) & ~3;
        var binaryPadded = (binary.Length + 3) & ~3;
        var total = 12 + 8 + jsonPadded + (binary.Length > 0 ? 8 + binaryPadded : 0);

        writer.Write(GlbMagic);
        writer.Write(2u);
        writer.Write((uint)total);
        writer.Write((uint)jsonPadded);
        writer.Write(ChunkJson);
        writer.Write(json);
        for (var i = json.Length; i < jsonPadded; i++)
            writer.Write((byte)' ');

        if (binary.Length > 0)
        {
            writer.Write((uint)binaryPadded);
            writer.Write(ChunkBin);
            writer.Write(binary);
            for (var i = binary.Length; i < binaryPadded; i++)
                writer.Write((byte)0);
        }

        writer.Flush();
    }

    private static void Align(MemoryStream stream)
    {
        while (stream.Length % 4 != 0)
            stream.WriteByte(0);
    }

    /// <summary>
    /// The bytes of a base64 data URI ("data:image/png;base64,..."), or null for any other URI.
    /// </summary>
    private static byte[]? DataUriBytes(string uri, out string mimeType)
    {
        mimeType = string.Empty;
        if (!uri.StartsWith("data:", StringComparison.Ordinal))
            return null;

        var comma = uri.IndexOf(',');
        var header = uri[5..comma];
        mimeType = header.Split(';')[0];
        return header.EndsWith(";base64", StringComparison.Ordinal)
            ? Convert.FromBase64String(uri[(comma + 1)..])
            : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(uri[(comma + 1)..]));
    }

    /// <summary>
    /// Writes a vector, quaternion or matrix as the JSON array of its floats, in memory order (for
    /// a matrix that is glTF's column-major order).
    /// </summary>
    private sealed class FloatsConverter<T>(int count) : JsonConverter<T> where T : unmanaged
    {
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            T value = default;
            var floats = MemoryMarshal.Cast<T, float>(new Span<T>(ref value));
            if (reader.TokenType != JsonTokenType.StartArray)
                throw new JsonException($"Expected an array of {count} numbers.");

            var i = 0;
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                if (i >= count)
                    throw new JsonException($"Expected an array of {count} numbers.");
                floats[i++] = reader.GetSingle();
            }

            if (i != count)
                throw new JsonException($"Expected an array of {count} numbers.");
            return value;
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            foreach (var f in MemoryMarshal.Cast<T, float>(new Span<T>(ref value)))
                writer.WriteNumberValue(f);
            writer.WriteEndArray();
        }
    }
}
