/*
 * Wraps stb's image loading and writing functions for files and for memory buffers. Before any
 * binding is used, a static constructor maps the logical library name to the system's libstb.so.0.
 * Each loader receives width, height and channel count through locals whose addresses go to stb.
 * It then packs them with the decoded pixel pointer into an image value of the matching element
 * type. The probes and writers turn stb's int results into bool, and GetFailureReason reads the
 * message left by the last failed call.
 */
using System.Runtime.InteropServices;

namespace Ellatix.StbApi;

/// <summary>
/// Binding of the stb image loader and writer, found in Debian's libstb0 (libstb.so.0).
/// </summary>
public static unsafe partial class Stb
{
    /// <summary>
    /// Logical name only; the resolver in the static constructor maps it to a real file.
    /// </summary>
    private const string Library = "stb";

    /// <summary>
    /// The pixel type of a loaded image: 8-bit or 16-bit normalised integers, or 32-bit floats.
    /// </summary>
    public enum DataType
    {
        Unorm8,
        Unorm16,
        Float32,
    }

    /// <summary>
    /// Runs before the first use of any Stb member, so the public methods always see the resolver.
    /// Code that calls the nested PInvoke class before touching Stb would load without it.
    /// SetDllImportResolver allows one resolver per assembly and throws if one is already
    /// registered.
    /// </summary>
    static Stb()
    {
        // Returning 0 for any other name lets the runtime fall back to its default probing.
        NativeLibrary.SetDllImportResolver(typeof(Stb).Assembly, static (name, assembly, searchPath) =>
            name == Library ? NativeLibrary.Load("libstb.so.0", assembly, searchPath) : 0);
    }

    public static StbImage8 Load(string filePath, int forceChannels)
    {
        int width, height, channels;
        byte* data = PInvoke.stbi_load(filePath, &width, &height, &channels, forceChannels);
        // When forceChannels is nonzero, stb converts the pixels to that count, so it replaces the
        // file's own count. An RGB file loaded with 4 gives a 4-channel image, and with 0 a
        // 3-channel one. On failure data is null.
        return new StbImage8(data, width, height, forceChannels != 0 ? forceChannels : channels);
    }

    public static StbImage16 Load16(string filePath, int forceChannels)
    {
        int width, height, channels;
        ushort* data = PInvoke.stbi_load_16(filePath, &width, &height, &channels, forceChannels);
        return new StbImage16(data, width, height, forceChannels != 0 ? forceChannels : channels);
    }

    /// <summary>
    /// Float counterpart of Load; the channel rule is the same.
    /// </summary>
    public static StbImageF LoadF(string filePath, int forceChannels)
    {
        int width, height, channels;
        float* data = PInvoke.stbi_loadf(filePath, &width, &height, &channels, forceChannels);
        return new StbImageF(data, width, height, forceChannels != 0 ? forceChannels : channels);
    }

    /// <summary>
    /// The buffer is pinned only for the call, and stb decodes into its own allocation, so the span
    /// need not outlive it. Its length crosses as int.
    /// </summary>
    public static StbImage8 LoadFromMemory(ReadOnlySpan<byte> buffer, int forceChannels)
    {
        int width, height, channels;
        fixed (byte* p = buffer)
        {
            byte* data = PInvoke.stbi_load_from_memory(p, buffer.Length, &width, &height, &channels, forceChannels);
            return new StbImage8(data, width, height, forceChannels != 0 ? forceChannels : channels);
        }
    }

    public static StbImage16 Load16FromMemory(ReadOnlySpan<byte> buffer, int forceChannels)
    {
        int width, height, channels;
        fixed (byte* p = buffer)
        {
            ushort* data = PInvoke.stbi_load_16_from_memory(p, buffer.Length, &width, &height, &channels, forceChannels);
            return new StbImage16(data, width, height, forceChannels != 0 ? forceChannels : channels);
        }
    }

    public static StbImageF LoadFFromMemory(ReadOnlySpan<byte> buffer, int forceChannels)
    {
        int width, height, channels;
        fixed (byte* p = buffer)
        {
            float* data = PInvoke.stbi_loadf_from_memory(p, buffer.Length, &width, &height, &channels, forceChannels);
            return new StbImageF(data, width, height, forceChannels != 0 ? forceChannels : channels);
        }
    }

    /// <summary>
    /// Each probe opens the file again by path; a nonzero result from stb maps to true.
    /// </summary>
    public static bool Is16Bit(string filePath) => PInvoke.stbi_is_16_bit(filePath) != 0;

    public static bool IsHdr(string filePath) => PInvoke.stbi_is_hdr(filePath) != 0;

    public static bool Is16BitFromMemory(ReadOnlySpan<byte> buffer)
    {
        fixed (byte* p = buffer) return PInvoke.stbi_is_16_bit_from_memory(p, buffer.Length) != 0;
    }

    public static bool IsHdrFromMemory(ReadOnlySpan<byte> buffer)
    {
        fixed (byte* p = buffer) return PInvoke.stbi_is_hdr_from_memory(p, buffer.Length) != 0;
    }

    /// <summary>
    /// The reason of the last failed load, or null when stb gave none.
    /// </summary>
    public static string? GetFailureReason() => Marshal.PtrToStringUTF8((nint)PInvoke.stbi_failure_reason());

    /// <summary>
    /// strideInBytes is the distance between rows. stb treats 0 as width times channels, so a
    /// 100-pixel RGBA row is then 400 bytes.
    /// </summary>
    public static bool WritePng(string filePath, int width, int height, int channels, ReadOnlySpan<byte> data, int strideInBytes)
    {
        fixed (byte* p = data) return PInvoke.stbi_write_png(filePath, width, height, channels, p, strideInBytes) != 0;
    }

    public static bool WriteBmp(string filePath, int width, int height, int channels, ReadOnlySpan<byte> data)
    {
        fixed (byte* p = data) return PInvoke.stbi_write_bmp(filePath, width, height, channels, p) != 0;
    }

    public static bool WriteTga(string filePath, int width, int height, int channels, ReadOnlySpan<byte> data)
    {
        fixed (byte* p = data) return PInvoke.stbi_write_tga(filePath, width, height, channels, p) != 0;
    }

    /// <summary>
    /// quality is passed unchanged to stb's JPEG encoder.
    /// </summary>
    public static bool WriteJpg(string filePath, int width, int height, int channels, ReadOnlySpan<byte> data, int quality)
    {
        fixed (byte* p = data) return PInvoke.stbi_write_jpg(filePath, width, height, channels, p, quality) != 0;
    }

    /// <summary>
    /// Takes float channels, since the HDR format stores floating-point colour.
    /// </summary>
    public static bool WriteHdr(string filePath, int width, int height, int channels, ReadOnlySpan<float> data)
    {
        fixed (float* p = data) return PInvoke.stbi_write_hdr(filePath, width, height, channels, p) != 0;
    }

    internal static partial class PInvoke
    {
        /// <summary>
        /// File names are marshalled as UTF-8 into temporary zero-terminated buffers for each call.
        /// </summary>
        [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
        public static partial byte* stbi_load(string filename, int* x, int* y, int* channelsInFile, int desiredChannels);

        [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
        public static partial ushort* stbi_load_16(string filename, int* x, int* y, int* channelsInFile, int desiredChannels);

        [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
        public static partial float* stbi_loadf(string filename, int* x, int* y, int* channelsInFile, int desiredChannels);

        /// <summary>
        /// The memory variants take a raw pointer and an int length, so callers pin the buffer
        /// first.
        /// </summary>
        [LibraryImport(Library)]
        public static partial byte* stbi_load_from_memory(byte* buffer, int length, int* x, int* y, int* channelsInFile, int desiredChannels);

        [LibraryImport(Library)]
        public static partial ushort* stbi_load_16_from_memory(byte* buffer, int length, int* x, int* y, int* channelsInFile, int desiredChannels);

        [LibraryImport(Library)]
        public static partial float* stbi_loadf_from_memory(byte* buffer, int length, int* x, int* y, int* channelsInFile, int desiredChannels);

        [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
        public static partial int stbi_is_16_bit(string filename);

        [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
        public static partial int stbi_is_hdr(string filename);

        [LibraryImport(Library)]
        public static partial int stbi_is_16_bit_from_memory(byte* buffer, int length);

        [LibraryImport(Library)]
        public static partial int stbi_is_hdr_from_memory(byte* buffer, int length);

        /// <summary>
        /// Points at stb's own text, which is only read here and never freed.
        /// </summary>
        [LibraryImport(Library)]
        public static partial byte* stbi_failure_reason();

        /// <summary>
        /// Releases a pixel buffer returned by one of the loaders.
        /// </summary>
        [LibraryImport(Library)]
        public static partial void stbi_image_free(void* data);

        [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
        public static partial int stbi_write_png(string filename, int w, int h, int comp, void* data, int strideInBytes);

        [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
        public static partial int stbi_write_bmp(string filename, int w, int h, int comp, void* data);

        [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
        public static partial int stbi_write_tga(string filename, int w, int h, int comp, void* data);

        [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
        public static partial int stbi_write_jpg(string filename, int w, int h, int comp, void* data, int quality);

        [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
        public static partial int stbi_write_hdr(string filename, int w, int h, int comp, float* data);
    }
}
