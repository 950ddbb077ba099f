/*
 * Defines the texture contract shared by the library. ITexture exposes a loaded texture's bytes,
 * per-image views and layout. TextureDescriptor carries the same information for creating a
 * texture from raw bytes, and TextureFormat lists the pixel formats. Writer turns either an
 * ITexture or a descriptor into a saved file, and GliTexture is the implementation shown.
 */
namespace Ellatix.TextureApi;

/// <summary>
/// Writer reads Data, Extent, Format, LayerCount, FaceCount, LevelCount and IsCubemap to rebuild a
/// texture from any implementation, so those members must agree with the layout of Data.
/// </summary>
public interface ITexture
{
    /// <summary>
    /// All images of the texture in one span. In GliTexture it is a view over native memory whose
    /// length is the native total size.
    /// </summary>
    Span<byte> Data { get; }
    /// <summary>
    /// For a 3D texture faceOrSlice selects a depth slice, and otherwise it selects a face. The
    /// returned span covers one slice or face of the given level and layer.
    /// </summary>
    Span<byte> ImageData(int level, int layer, int faceOrSlice);
    /// <summary>
    /// Width, height and depth in texels at level 0. In GliTexture, ImageData shifts the depth by
    /// the level to find how many slices that level has.
    /// </summary>
    TexelCount3 Extent { get; }
    TextureFormat Format { get; }
    int LayerCount { get; }
    /// <summary>
    /// Writer passes this value on as TextureDescriptor.MipmapCount.
    /// </summary>
    int LevelCount { get; }
    int FaceCount { get; }
    bool IsCubemap { get; }
    bool IsArray { get; }
    int DimensionCount { get; }
    /// <summary>
    /// Bytes per row of one image at the given level. GliTexture throws ArgumentOutOfRangeException
    /// for a level below 0 or at least LevelCount.
    /// </summary>
    ByteSize RowPitch(int level);
}

/// <summary>
/// A ref struct because it holds a ReadOnlySpan, so it can live only on the stack and cannot be
/// stored in fields of classes. Every member is required, so an object initializer must set all
/// seven.
/// </summary>
public ref struct TextureDescriptor
{
    /// <summary>
    /// Copied from offset 0 into the new native texture, so the order must match that texture's own
    /// layout of layers, faces and levels.
    /// </summary>
    public required ReadOnlySpan<byte> Data;
    public required TextureFormat Format;
    /// <summary>
    /// Together with LayerCount and IsCubemap, this decides the native target in
    /// GliConversionUtils.GetTarget.
    /// </summary>
    public required TexelCount3 Extent;
    public required int LayerCount;
    /// <summary>
    /// Becomes the native level count when Writer creates the texture.
    /// </summary>
    public required int MipmapCount;
    public required int FaceCount;
    public required bool IsCubemap;
}

/// <summary>
/// Every member has an explicit value, so reordering members leaves the numbers unchanged. Changing
/// a value, however, changes which member an existing number maps to.
/// </summary>
public enum TextureFormat
{
    /// <summary>
    /// Zero is the default of the enum, so an unset TextureFormat field reads as Undefined.
    /// </summary>
    Undefined = 0,
    R4G4_UNorm_Pack8 = 1,
    R4G4B4A4_UNorm_Pack16 = 2,
    B4G4R4A4_UNorm_Pack16 = 3,
    R5G6B5_UNorm_Pack16 = 4,
    B5G6R5_UNorm_Pack16 = 5,
    R5G5B5A1_UNorm_Pack16 = 6,
    B5G5R5A1_UNorm_Pack16 = 7,
    A1R5G5B5_UNorm_Pack16 = 8,
    R8_UNorm = 9,
    R8_SNorm = 10,
    R8_UScaled = 11,
    R8_SScaled = 12,
    R8_UInt = 13,
    R8_SInt = 14,
    R8_SRGB = 15,
    R8G8_UNorm = 16,
    R8G8_SNorm = 17,
    R8G8_UScaled = 18,
    R8G8_SScaled = 19,
    R8G8_UInt = 20,
    R8G8_SInt = 21,
    R8G8_SRGB = 22,
    R8G8B8_UNorm = 23,
    R8G8B8_SNorm = 24,
    R8G8B8_UScaled = 25,
    R8G8B8_SScaled = 26,
    R8G8B8_UInt = 27,
    R8G8B8_SInt = 28,
    R8G8B8_SRGB = 29,
    B8G8R8_UNorm = 30,
    B8G8R8_SNorm = 31,
    B8G8R8_UScaled = 32,
    B8G8R8_SScaled = 33,
    B8G8R8_UInt = 34,
    B8G8R8_SInt = 35,
    B8G8R8_SRGB = 36,
    R8G8B8A8_UNorm = 37,
    R8G8B8A8_SNorm = 38,
    R8G8B8A8_UScaled = 39,
    R8G8B8A8_SScaled = 40,
    R8G8B8A8_UInt = 41,
    R8G8B8A8_SInt = 42,
    R8G8B8A8_SRGB = 43,
    B8G8R8A8_UNorm = 44,
    B8G8R8A8_SNorm = 45,
    B8G8R8A8_UScaled = 46,
    B8G8R8A8_SScaled = 47,
    B8G8R8A8_UInt = 48,
    B8G8R8A8_SInt = 49,
    B8G8R8A8_SRGB = 50,
    A8B8G8R8_UNorm_Pack32 = 51,
    A8B8G8R8_SNorm_Pack32 = 52,
    A8B8G8R8_UScaled_Pack32 = 53,
    A8B8G8R8_SScaled_Pack32 = 54,
    A8B8G8R8_UInt_Pack32 = 55,
    A8B8G8R8_SInt_Pack32 = 56,
    A8B8G8R8_SRGB_Pack32 = 57,
    A2R10G10B10_UNorm_Pack32 = 58,
    A2R10G10B10_SNorm_Pack32 = 59,
    A2R10G10B10_UScaled_Pack32 = 60,
    A2R10G10B10_SScaled_Pack32 = 61,
    A2R10G10B10_UInt_Pack32 = 62,
    A2R10G10B10_SInt_Pack32 = 63,
    A2B10G10R10_UNorm_Pack32 = 64,
    A2B10G10R10_SNorm_Pack32 = 65,
    A2B10G10R10_UScaled_Pack32 = 66,
    A2B10G10R10_SScaled_Pack32 = 67,
    A2B10G10R10_UInt_Pack32 = 68,
    A2B10G10R10_SInt_Pack32 = 69,
    R16_UNorm = 70,
    R16_SNorm = 71,
    R16_UScaled = 72,
    R16_SScaled = 73,
    R16_UInt = 74,
    R16_SInt = 75,
    R16_SFloat = 76,
    R16G16_UNorm = 77,
    R16G16_SNorm = 78,
    R16G16_UScaled = 79,
    R16G16_SScaled = 80,
    R16G16_UInt = 81,
    R16G16_SInt = 82,
    R16G16_SFloat = 83,
    R16G16B16_UNorm = 84,
    R16G16B16_SNorm = 85,
    R16G16B16_UScaled = 86,
    R16G16B16_SScaled = 87,
    R16G16B16_UInt = 88,
    R16G16B16_SInt = 89,
    R16G16B16_SFloat = 90,
    R16G16B16A16_UNorm = 91,
    R16G16B16A16_SNorm = 92,
    R16G16B16A16_UScaled = 93,
    R16G16B16A16_SScaled = 94,
    R16G16B16A16_UInt = 95,
    R16G16B16A16_SInt = 96,
    R16G16B16A16_SFloat = 97,
    R32_UInt = 98,
    R32_SInt = 99,
    R32_SFloat = 100,
    R32G32_UInt = 101,
    R32G32_SInt = 102,
    R32G32_SFloat = 103,
    R32G32B32_UInt = 104,
    R32G32B32_SInt = 105,
    R32G32B32_SFloat = 106,
    R32G32B32A32_UInt = 107,
    R32G32B32A32_SInt = 108,
    R32G32B32A32_SFloat = 109,
    R64_UInt = 110,
    R64_SInt = 111,
    R64_SFloat = 112,
    R64G64_UInt = 113,
    R64G64_SInt = 114,
    R64G64_SFloat = 115,
    R64G64B64_UInt = 116,
    R64G64B64_SInt = 117,
    R64G64B64_SFloat = 118,
    R64G64B64A64_UInt = 119,
    R64G64B64A64_SInt = 120,
    R64G64B64A64_SFloat = 121,
    B10G11R11_UFloat_Pack32 = 122,
    E5B9G9R9_UFloat_Pack32 = 123,
    D16_UNorm = 124,
    X8D24_UNorm_Pack32 = 125,
    D32_SFloat = 126,
    S8_UInt = 127,
    D16_UNormS8_UInt = 128,
    D24_UNormS8_UInt = 129,
    D32_SFloatS8_UInt = 130,
    BC1Rgb_UNorm_Block = 131,
    BC1Rgb_SRGB_Block = 132,
    BC1Rgba_UNorm_Block = 133,
    BC1Rgba_SRGB_Block = 134,
    BC2_UNorm_Block = 135,
    BC2_SRGB_Block = 136,
    BC3_UNorm_Block = 137,
    BC3_SRGB_Block = 138,
    BC4_UNorm_Block = 139,
    BC4_SNorm_Block = 140,
    BC5_UNorm_Block = 141,
    BC5_SNorm_Block = 142,
    BC6HUFloat_Block = 143,
    BC6H_SFloat_Block = 144,
    BC7_UNorm_Block = 145,
    BC7_SRGB_Block = 146,
    ETC2R8G8B8_UNorm_Block = 147,
    ETC2R8G8B8_SRGB_Block = 148,
    ETC2R8G8B8A1_UNorm_Block = 149,
    ETC2R8G8B8A1_SRGB_Block = 150,
    ETC2R8G8B8A8_UNorm_Block = 151,
    ETC2R8G8B8A8_SRGB_Block = 152,
    EACR11_UNorm_Block = 153,
    EACR11_SNorm_Block = 154,
    EACR11G11_UNorm_Block = 155,
    EACR11G11_SNorm_Block = 156,
    ASTC4X4_UNorm_Block = 157,
    ASTC4X4_SRGB_Block = 158,
    ASTC5X4_UNorm_Block = 159,
    ASTC5X4_SRGB_Block = 160,
    ASTC5X5_UNorm_Block = 161,
    ASTC5X5_SRGB_Block = 162,
    ASTC6X5_UNorm_Block = 163,
    ASTC6X5_SRGB_Block = 164,
    ASTC6X6_UNorm_Block = 165,
    ASTC6X6_SRGB_Block = 166,
    ASTC8X5_UNorm_Block = 167,
    ASTC8X5_SRGB_Block = 168,
    ASTC8X6_UNorm_Block = 169,
    ASTC8X6_SRGB_Block = 170,
    ASTC8X8_UNorm_Block = 171,
    ASTC8X8_SRGB_Block = 172,
    ASTC10X5_UNorm_Block = 173,
    ASTC10X5_SRGB_Block = 174,
    ASTC10X6_UNorm_Block = 175,
    ASTC10X6_SRGB_Block = 176,
    ASTC10X8_UNorm_Block = 177,
    ASTC10X8_SRGB_Block = 178,
    ASTC10X10_UNorm_Block = 179,
    ASTC10X10_SRGB_Block = 180,
    ASTC12X10_UNorm_Block = 181,
    ASTC12X10_SRGB_Block = 182,
    ASTC12X12_UNorm_Block = 183,
    ASTC12X12_SRGB_Block = 184,
    /// <summary>
    /// Values jump from the contiguous run 0 to 184 to large, separate blocks. Code must not treat
    /// the values as dense, for example by indexing an array with them.
    /// </summary>
    G8B8G8R8422_UNorm = 1000156000,
    B8G8R8G8422_UNorm = 1000156001,
    G8B8R83_Plane420_UNorm = 1000156002,
    G8B8R82_Plane420_UNorm = 1000156003,
    G8B8R83_Plane422_UNorm = 1000156004,
    G8B8R82_Plane422_UNorm = 1000156005,
    G8B8R83_Plane444_UNorm = 1000156006,
    R10X6_UNorm_Pack16 = 1000156007,
    R10X6G10X6_UNorm2_Pack16 = 1000156008,
    R10X6G10X6B10X6A10X6_UNorm4_Pack16 = 1000156009,
    G10X6B10X6G10X6R10X6422_UNorm4_Pack16 = 1000156010,
    B10X6G10X6R10X6G10X6422_UNorm4_Pack16 = 1000156011,
    G10X6B10X6R10X63_Plane420_UNorm3_Pack16 = 1000156012,
    G10X6B10X6R10X62_Plane420_UNorm3_Pack16 = 1000156013,
    G10X6B10X6R10X63_Plane422_UNorm3_Pack16 = 1000156014,
    G10X6B10X6R10X62_Plane422_UNorm3_Pack16 = 1000156015,
    G10X6B10X6R10X63_Plane444_UNorm3_Pack16 = 1000156016,
    R12X4_UNorm_Pack16 = 1000156017,
    R12X4G12X4_UNorm2_Pack16 = 1000156018,
    R12X4G12X4B12X4A12X4_UNorm4_Pack16 = 1000156019,
    G12X4B12X4G12X4R12X4422_UNorm4_Pack16 = 1000156020,
    B12X4G12X4R12X4G12X4422_UNorm4_Pack16 = 1000156021,
    G12X4B12X4R12X43_Plane420_UNorm3_Pack16 = 1000156022,
    G12X4B12X4R12X42_Plane420_UNorm3_Pack16 = 1000156023,
    G12X4B12X4R12X43_Plane422_UNorm3_Pack16 = 1000156024,
    G12X4B12X4R12X42_Plane422_UNorm3_Pack16 = 1000156025,
    G12X4B12X4R12X43_Plane444_UNorm3_Pack16 = 1000156026,
    G16B16G16R16422_UNorm = 1000156027,
    B16G16R16G16422_UNorm = 1000156028,
    G16B16R163_Plane420_UNorm = 1000156029,
    G16B16R162_Plane420_UNorm = 1000156030,
    G16B16R163_Plane422_UNorm = 1000156031,
    G16B16R162_Plane422_UNorm = 1000156032,
    G16B16R163_Plane444_UNorm = 1000156033,
    G8B8R82_Plane444_UNorm = 1000330000,
    G10X6B10X6R10X62_Plane444_UNorm3_Pack16 = 1000330001,
    G12X4B12X4R12X42_Plane444_UNorm3_Pack16 = 1000330002,
    G16B16R162_Plane444_UNorm = 1000330003,
    A4R4G4B4_UNorm_Pack16 = 1000340000,
    A4B4G4R4_UNorm_Pack16 = 1000340001,
    /// <summary>
    /// This block is lower than the blocks listed before it, so the members are not in ascending
    /// order of value, and a sorted lookup must sort them first.
    /// </summary>
    ASTC4X4_SFloat_Block = 1000066000,
    ASTC5X4_SFloat_Block = 1000066001,
    ASTC5X5_SFloat_Block = 1000066002,
    ASTC6X5_SFloat_Block = 1000066003,
    ASTC6X6_SFloat_Block = 1000066004,
    ASTC8X5_SFloat_Block = 1000066005,
    ASTC8X6_SFloat_Block = 1000066006,
    ASTC8X8_SFloat_Block = 1000066007,
    ASTC10X5_SFloat_Block = 1000066008,
    ASTC10X6_SFloat_Block = 1000066009,
    ASTC10X8_SFloat_Block = 1000066010,
    ASTC10X10_SFloat_Block = 1000066011,
    ASTC12X10_SFloat_Block = 1000066012,
    ASTC12X12_SFloat_Block = 1000066013,
    /// <summary>
    /// Another separate block, lower again than the one above it.
    /// </summary>
    Pvrtc12Bpp_UNorm_BlockIMG = 1000054000,
    Pvrtc14Bpp_UNorm_BlockIMG = 1000054001,
    Pvrtc22Bpp_UNorm_BlockIMG = 1000054002,
    Pvrtc24Bpp_UNorm_BlockIMG = 1000054003,
    Pvrtc12Bpp_SRGB_BlockIMG = 1000054004,
    Pvrtc14Bpp_SRGB_BlockIMG = 1000054005,
    Pvrtc22Bpp_SRGB_BlockIMG = 1000054006,
    Pvrtc24Bpp_SRGB_BlockIMG = 1000054007,
    /// <summary>
    /// Each of the last three members stands in its own block of values.
    /// </summary>
    R16G16S105NV = 1000464000,
    A1B5G5R5_UNorm_Pack16KHR = 1000470000,
    A8_UNormKHR = 1000470001,
}
