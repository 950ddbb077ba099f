/*
 * Exposes the ktx library's texture functions as thin static wrappers over source-generated native
 * entry points. Each public method turns managed arguments into what the native call expects. File
 * names become zero-terminated byte arrays. Out and ref results are pinned, so native code writes
 * the handle straight into the caller's variable. Native byte booleans become bool. KtxTexture2
 * binds the KTX 2 entry points through the same library name and reuses KtxTexture's data
 * accessors by converting its handle.
 */
using System.Runtime.InteropServices;
using Ellatix.TextureApi;

namespace Ellatix.KtxApi;

/// <summary>
/// Binding of the ktx library's texture functions (libktx.so; here the replacement built from
/// stubs/ktx).
/// </summary>
public static unsafe partial class KtxTexture
{
    /// <summary>
    /// Logical library name that LibraryImport resolves at the first native call; KtxTexture2 binds
    /// through this same constant, so both classes load one library.
    /// </summary>
    internal const string Library = "ktx";

    /// <summary>
    /// The name is copied into a zero-terminated array and pinned. The out handle is pinned too, so
    /// the native call writes it straight into the caller's variable.
    /// </summary>
    public static KtxErrorCode CreateFromNamedFile(ReadOnlySpan<byte> fileName, KtxTextureCreateFlagBits createFlags, out KtxTextureHandle texture)
    {
        fixed (byte* path = NullTerminated(fileName))
        fixed (KtxTextureHandle* result = &texture)
            return ktxTexture_CreateFromNamedFile(path, createFlags, result);
    }

    public static void Destroy(KtxTextureHandle texture) => ktxTexture_Destroy(texture);

    /// <summary>
    /// Null until the image data is loaded.
    /// </summary>
    public static byte* GetData(KtxTextureHandle texture) => ktxTexture_GetData(texture);

    public static nuint GetDataSize(KtxTextureHandle texture) => ktxTexture_GetDataSize(texture);

    public static uint GetElementSize(KtxTextureHandle texture) => ktxTexture_GetElementSize(texture);

    public static uint GetRowPitch(KtxTextureHandle texture, uint level) => ktxTexture_GetRowPitch(texture, level);

    public static nuint GetImageSize(KtxTextureHandle texture, uint level) => ktxTexture_GetImageSize(texture, level);

    /// <summary>
    /// The native call writes the byte offset of the chosen level, layer and face or slice into the
    /// pinned out variable, and its error code is returned unchanged.
    /// </summary>
    public static KtxErrorCode GetImageOffset(KtxTextureHandle texture, uint level, uint layer, uint faceSlice, out nuint offset)
    {
        fixed (nuint* result = &offset)
            return ktxTexture_GetImageOffset(texture, level, layer, faceSlice, result);
    }

    /// <summary>
    /// The cast keeps the native number unchanged, so the result names the right format only where
    /// TextureFormat's members carry Vulkan's VkFormat numbers.
    /// </summary>
    public static TextureFormat GetVkFormat(KtxTextureHandle texture) => (TextureFormat)ktxTexture_GetVkFormat(texture);

    /// <summary>
    /// Loads the image data into the texture, or into buffer when one is given.
    /// </summary>
    public static KtxErrorCode LoadImageData(KtxTextureHandle texture, byte* buffer, nuint bufferSize = 0) =>
        ktxTexture_LoadImageData(texture, buffer, bufferSize);

    /// <summary>
    /// The native call returns a byte; any nonzero value reads as true.
    /// </summary>
    public static bool NeedsTranscoding(KtxTextureHandle texture) => ktxTexture_NeedsTranscoding(texture) != 0;

    public static KtxErrorCode WriteToNamedFile(KtxTextureHandle texture, ReadOnlySpan<byte> fileName)
    {
        fixed (byte* path = NullTerminated(fileName))
            return ktxTexture_WriteToNamedFile(texture, path);
    }

    /// <summary>
    /// Copies text into a new array one byte longer; a new array is zero-filled, so its last byte
    /// is the terminator. For the 5 bytes of "a.ktx" it returns 6 bytes ending in 0. A zero byte
    /// inside text ends the native string early.
    /// </summary>
    internal static byte[] NullTerminated(ReadOnlySpan<byte> text)
    {
        var bytes = new byte[text.Length + 1];
        text.CopyTo(bytes);
        return bytes;
    }

    /// <summary>
    /// The pointer parameters of these bindings get no marshalling, so the public wrappers pin
    /// their data before calling.
    /// </summary>
    [LibraryImport(Library)]
    private static partial KtxErrorCode ktxTexture_CreateFromNamedFile(byte* fileName, KtxTextureCreateFlagBits createFlags, KtxTextureHandle* texture);

    [LibraryImport(Library)]
    private static partial void ktxTexture_Destroy(KtxTextureHandle texture);

    [LibraryImport(Library)]
    private static partial byte* ktxTexture_GetData(KtxTextureHandle texture);

    [LibraryImport(Library)]
    private static partial nuint ktxTexture_GetDataSize(KtxTextureHandle texture);

    [LibraryImport(Library)]
    private static partial uint ktxTexture_GetElementSize(KtxTextureHandle texture);

    [LibraryImport(Library)]
    private static partial uint ktxTexture_GetRowPitch(KtxTextureHandle texture, uint level);

    [LibraryImport(Library)]
    private static partial nuint ktxTexture_GetImageSize(KtxTextureHandle texture, uint level);

    [LibraryImport(Library)]
    private static partial KtxErrorCode ktxTexture_GetImageOffset(KtxTextureHandle texture, uint level, uint layer, uint faceSlice, nuint* offset);

    [LibraryImport(Library)]
    private static partial uint ktxTexture_GetVkFormat(KtxTextureHandle texture);

    [LibraryImport(Library)]
    private static partial KtxErrorCode ktxTexture_LoadImageData(KtxTextureHandle texture, byte* buffer, nuint bufferSize);

    /// <summary>
    /// Declared as a byte rather than bool so no bool marshalling is involved; NeedsTranscoding
    /// does the conversion.
    /// </summary>
    [LibraryImport(Library)]
    private static partial byte ktxTexture_NeedsTranscoding(KtxTextureHandle texture);

    [LibraryImport(Library)]
    private static partial KtxErrorCode ktxTexture_WriteToNamedFile(KtxTextureHandle texture, byte* fileName);
}

/// <summary>
/// Binding of the ktx library's KTX 2 texture functions.
/// </summary>
public static unsafe partial class KtxTexture2
{
    /// <summary>
    /// Pins the create info and the caller's handle variable for the call. texture is ref rather
    /// than out, so C# requires it to be assigned before the call even though the native call
    /// writes it.
    /// </summary>
    public static KtxErrorCode Create(ref KtxTextureCreateInfo createInfo, KtxTextureCreateStorageEnum storageAllocation, ref KtxTexture2Handle texture)
    {
        fixed (KtxTextureCreateInfo* info = &createInfo)
        fixed (KtxTexture2Handle* result = &texture)
            return ktxTexture2_Create(info, storageAllocation, result);
    }

    /// <summary>
    /// The bytes stay pinned only while the native call runs, and their length crosses as nuint.
    /// </summary>
    public static KtxErrorCode CreateFromMemory(ReadOnlySpan<byte> bytes, KtxTextureCreateFlagBits createFlags, out KtxTexture2Handle texture)
    {
        fixed (byte* data = bytes)
        fixed (KtxTexture2Handle* result = &texture)
            return ktxTexture2_CreateFromMemory(data, (nuint)bytes.Length, createFlags, result);
    }

    /// <summary>
    /// Converts to KtxTextureHandle so the generic ktxTexture accessors also serve KTX 2 textures.
    /// </summary>
    public static byte* GetData(KtxTexture2Handle texture) => KtxTexture.GetData((KtxTextureHandle)texture);

    public static nuint GetDataSize(KtxTexture2Handle texture) => KtxTexture.GetDataSize((KtxTextureHandle)texture);

    public static KtxErrorCode TranscodeBasis(KtxTexture2Handle texture, KtxTranscodeFmt outputFormat, KtxTranscodeFlagBits transcodeFlags) =>
        ktxTexture2_TranscodeBasis(texture, outputFormat, transcodeFlags);

    [LibraryImport(KtxTexture.Library)]
    private static partial KtxErrorCode ktxTexture2_Create(KtxTextureCreateInfo* createInfo, KtxTextureCreateStorageEnum storageAllocation, KtxTexture2Handle* texture);

    [LibraryImport(KtxTexture.Library)]
    private static partial KtxErrorCode ktxTexture2_CreateFromMemory(byte* bytes, nuint size, KtxTextureCreateFlagBits createFlags, KtxTexture2Handle* texture);

    [LibraryImport(KtxTexture.Library)]
    private static partial KtxErrorCode ktxTexture2_TranscodeBasis(KtxTexture2Handle texture, KtxTranscodeFmt outputFormat, KtxTranscodeFlagBits transcodeFlags);
}
