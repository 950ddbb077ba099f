using System.Runtime.InteropServices;
using Ellatix.Pointers;

namespace Ellatix.KtxApi;

/// <summary>
/// Texel block shape of a texture's format.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct KtxFormatSize
{
    public uint Flags;
    public uint MinBlocksX;
    public uint MinBlocksY;
    public uint BlockSizeInBits;
    public uint BlockWidth;
    public uint BlockHeight;
    public uint BlockDepth;
}

[StructLayout(LayoutKind.Sequential)]
public struct KtxTextureProtected
{
    public KtxFormatSize FormatSize;
}

/// <summary>
/// The public part of the native texture object, field for field.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct KtxTextureNative
{
    public ClassId ClassId;
    public KtxTextureProtected* Protected;
    public bool IsArray;
    public bool IsCubemap;
    public bool IsCompressed;
    public bool GenerateMipmaps;
    public uint BaseWidth;
    public uint BaseHeight;
    public uint BaseDepth;
    public uint NumDimensions;
    public uint NumLevels;
    public uint NumLayers;
    public uint NumFaces;
}

/// <summary>
/// What a texture to create looks like; GlInternalformat and PDfd may stay 0 and null, they are
/// worked out from VkFormat.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct KtxTextureCreateInfo
{
    public uint GlInternalformat;
    public uint VkFormat;
    public uint* PDfd;
    public uint BaseWidth;
    public uint BaseHeight;
    public uint BaseDepth;
    public uint NumDimensions;
    public uint NumLevels;
    public uint NumLayers;
    public uint NumFaces;
    public bool IsArray;
    public bool GenerateMipmaps;
}

/// <summary>
/// A native texture of either class. Copies share the native object; Dispose destroys it.
/// </summary>
public readonly unsafe struct KtxTextureHandle : INullable, IDisposable
{
    internal readonly KtxTextureNative* Texture;

    internal KtxTextureHandle(KtxTextureNative* texture) => Texture = texture;

    public bool IsNull() => Texture == null;

    public bool IsNotNull() => Texture != null;

    public ClassId ClassId => Texture->ClassId;
    public KtxTextureProtected* Protected => Texture->Protected;
    public bool IsArray => Texture->IsArray;
    public bool IsCubemap => Texture->IsCubemap;
    public uint BaseWidth => Texture->BaseWidth;
    public uint BaseHeight => Texture->BaseHeight;
    public uint BaseDepth => Texture->BaseDepth;
    public uint NumDimensions => Texture->NumDimensions;
    public uint NumLevels => Texture->NumLevels;
    public uint NumLayers => Texture->NumLayers;
    public uint NumFaces => Texture->NumFaces;

    public void Dispose()
    {
        if (Texture != null) KtxTexture.Destroy(this);
    }

    public static explicit operator KtxTextureHandle(KtxTexture2Handle texture) => new(texture.Texture);
}

/// <summary>
/// A native KTX 2 texture.
/// </summary>
public readonly unsafe struct KtxTexture2Handle : INullable
{
    internal readonly KtxTextureNative* Texture;

    internal KtxTexture2Handle(KtxTextureNative* texture) => Texture = texture;

    public bool IsNull() => Texture == null;
}
