/*
 * Wraps a loaded texture and supplies static helpers for Vulkan formats, channel counts and
 * CPU-side decoding of block-compressed images. The path constructor loads through TextureLoader,
 * usually with the settings built by LoadOptions, and takes ownership so that Dispose unloads the
 * texture; the other constructor only wraps a texture it is given. DecompressToRgba visits every
 * pixel and, per format, calls a single-pixel decoder. That decoder finds the pixel's 8- or
 * 16-byte block, picks its palette entry and returns floats, which are then scaled to bytes.
 */
using System.Runtime.CompilerServices;
using Ellatix;
using Ellatix.KtxApi;
using Ellatix.Numerics;
using Ellatix.TextureApi;
using Ellatix.VulkanApi;

namespace RenderCore;

public class TextureAsset : IDisposable
{
    /// <summary>
    /// Set to true only by the path constructor, so Dispose never unloads a texture that the caller
    /// passed in.
    /// </summary>
    readonly bool            _isTextureOwner;
    public   Ellatix.TextureApi.ITexture Texture   { get; }
    public   string          FilePath  { get; } = string.Empty;

    /// <summary>
    /// The caller stays responsible for unloading this texture, because ownership is left false.
    /// </summary>
    public TextureAsset(Ellatix.TextureApi.ITexture texture, string filePath = "")
    {
        FilePath            = filePath;
        Texture             = texture;
        _isTextureOwner     = false;
    }

    /// <summary>
    /// The settings are handed unchanged to TextureLoader.LoadFromFile, which picks the ones that
    /// apply to the file type.
    /// </summary>
    public TextureAsset(string filePath, params TextureLoadSettings[] loadInfos)
    {
        FilePath        = filePath;
        Texture         = TextureLoader.LoadFromFile(filePath, loadInfos);
        _isTextureOwner = true;
    }

    /// <summary>
    /// Always returns both an STB and a KTX settings object, so one array can serve either file
    /// type.
    /// </summary>
    public static TextureLoadSettings[] LoadOptions(VkFormat stbFormat,KtxTranscodeFmt ktxTranscodeFormat)
    {
        Ellatix.TextureApi.Stb.Loader.LoadSettings loader = new();

        // With Undefined the channel count is left at its default; any format that
        // ChannelsForFormat does not list forces 0 channels.
        if (stbFormat != VkFormat.Undefined)
        loader.ForceChannels = ChannelsForFormat(stbFormat);

        Ellatix.TextureApi.Ktx.Loader.LoadSettings ktx = new()
        {
            SuperCompressionTranscodeFormat = ktxTranscodeFormat
        };

        return [loader, ktx];
    }

    /// <summary>
    /// Sizes follow the channel count, so R16Unorm gives 1 channel × 2 = 2 bytes, and BC4 counts as
    /// one byte; any other format throws.
    /// </summary>
    public static ByteSize BytesPerTexel(VkFormat fmt)
        => fmt switch
        {
            // 8-bit
            VkFormat.R8Unorm or
            VkFormat.R8G8Unorm or
            VkFormat.R8G8B8Unorm or
            VkFormat.R8G8B8A8Unorm or
            VkFormat.Bc1RgbaUnormBlock              => ByteSize.Of(ChannelsForFormat(fmt)),
            VkFormat.R16Unorm  =>ByteSize.Of(ChannelsForFormat(fmt)*2), // 16-bit
            VkFormat.Bc4UnormBlock or VkFormat.Bc4SnormBlock => ByteSize.One,
            VkFormat.R32G32B32A32Sfloat => ByteSize.Of<float>(4),
            _ => throw new NotSupportedException($"Dont know size for {fmt}")
        };

    /// <summary>
    /// Unlisted formats, for example R32G32B32A32Sfloat, map to 0 rather than throwing.
    /// </summary>
    public static int ChannelsForFormat(VkFormat fmt)
        => fmt switch
        {
            VkFormat.R8Unorm              => 1,
            VkFormat.R16Unorm             => 1,
            VkFormat.R8G8Unorm            => 2,
            VkFormat.R8G8B8Unorm          => 3,
            VkFormat.B8G8R8Unorm          => 3,
            VkFormat.R8G8B8A8Unorm        => 4,
            VkFormat.B8G8R8A8Unorm        => 4,
            VkFormat.Bc4UnormBlock or VkFormat.Bc4SnormBlock => 1,
            VkFormat.Bc1RgbaUnormBlock    => 4,
            VkFormat.Bc1RgbaSrgbBlock     => 4,
            _                             => 0
        };

    /// <summary> Expand 8-bit → 16-bit by repeating (exact divide by 255)</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static ushort ExpandTo16(byte x) => (ushort)((x << 8) | x);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static short ExpandTo16Signed(sbyte x)
    {
        int ax = Math.Abs(x);
        int t  = (ax * 16513) >> 6;
        return (short)(x < 0 ? -t : t);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte ScaleAndRound(int k, int diff)
        => (byte)((k * diff + (diff >> 3) + 128) >> 8);

    public static float DecodeBc4UnormSingle(
        ReadOnlySpan<byte> block,
        int width, int height,
        int x, int y)
    {
        // The block grid rounds up, so width 10 gives blocksX 3, and pixel (5,6) falls in block
        // (1,1), index 4, byte offset 32.
        int bx       = x / 4;
        int by       = y / 4;
        int blocksX  = (width + 3) / 4;
        int blockIdx = by * blocksX + bx;
        int offset   = blockIdx * 8;

        return DecodeBC4UNormBlock(block.Slice(offset, 8), width, height, x, y);
    }

    public static float DecodeBC4UNormBlock(ReadOnlySpan<byte> block, int width, int height, int x, int y)
    {
        // pixel within block
        int  px  = x % 4;
        int  py  = y % 4;
        // Gives the pixel's position 0–15 within the 4×4 block in row-major order, so local (1,2)
        // gives 9.
        int  i   = py * 4 + px;
        // endpoints
        byte e0  = block[0];
        byte e1  = block[1];
        // Bytes 2–7 are read little-endian into one 48-bit value that holds sixteen 3-bit
        // selectors; pixel 9 uses bits 27–29.
        ulong idx = 0ul;
        for (int k = 0; k < 6; k++)
            idx |= (ulong)block[2 + k] << (8 * k);
        // palette index for this pixel
        int  sel = (int)((idx >> (3 * i)) & 0x7ul);
        // The endpoint order picks the palette: e0 > e1 uses the first table, while equal or
        // rising endpoints use the second, whose selectors 6 and 7 give exactly 0 and 1.
        bool six = e0 > e1;

        // Expand endpoints to 16-bit
        ushort v0 = ExpandTo16(e0);
        ushort v1 = ExpandTo16(e1);
        // The difference is in 8-bit units and may be negative; each palette entry adds a multiple
        // of it to a 16-bit endpoint, and the cast to ushort wraps the result.
        int diff  = e1 - e0;

        ushort v;
        if (six)
        {
            v = sel switch
                {
                    0 => v0,
                    1 => v1,
                    2 => (ushort)(v0 + 36 * (diff      )),
                    3 => (ushort)(v0 + 36 * (diff <<1  )),
                    4 => (ushort)(v1 - 36 * (diff <<2  )),
                    5 => (ushort)(v0 + 36 * (diff <<2  )),
                    6 => (ushort)(v1 - 36 * (diff <<1  )),
                    7 => (ushort)(v1 - 36 * (diff      )),
                    _ => 0
                };
        }
        else
        {
            v = sel switch
                {
                    0 => v0,
                    1 => v1,
                    2 => (ushort)(v0 + 48 * (diff      )),
                    3 => (ushort)(v0 + 48 * (diff <<1  )),
                    4 => (ushort)(v1 - 48 * (diff <<1  )),
                    5 => (ushort)(v1 - 48 * (diff      )),
                    6 => 0,
                    7 => 65535,
                    _ => 0
                };
        }

        // Maps the 16-bit value to 0–1, so ExpandTo16(128) = 32896 gives about 0.502, which equals
        // 128/255.
        return v / 65535.0f;
    }

    public static float4 DecodeBc1RgbaSrgbSingle(Span<byte> data, int width, int height, int x, int y)
    {
        int bx = x / 4, by = y / 4;
        int blocksX = (width + 3) / 4;
        int blockIdx = by * blocksX + bx;
        int offset = blockIdx * 8;

        ushort c0 = BitConverter.ToUInt16(data.Slice(offset, 2));
        ushort c1 = BitConverter.ToUInt16(data.Slice(offset + 2, 2));

        float3[] colors = new float3[4];
        colors[0] = DecodeRgb565(c0);
        colors[1] = DecodeRgb565(c1);

        // When c0 ≤ c1 the block uses three colours plus a transparent black entry, and equal
        // endpoints also fall into this case.
        bool hasAlpha = c0 <= c1;
        if (!hasAlpha)
        {
            colors[2] = (2.0f * colors[0] + colors[1]) / 3.0f;
            colors[3] = (colors[0] + 2.0f * colors[1]) / 3.0f;
        }
        else
        {
            colors[2] = (colors[0] + colors[1]) * 0.5f;
            colors[3] = float3.Zero;
        }

        uint indices = BitConverter.ToUInt32(data.Slice(offset + 4, 4));

        int pixelIndex = x & 3;                    // x % 4
        int rowIndex   = y & 3;                    // y % 4
        // Each pixel has a 2-bit index, stored row by row, so local pixel (1,2) reads bits 18–19.
        int shift      = (rowIndex * 4 + pixelIndex) * 2;
        int index      = (int)(indices >> shift) & 3;

        float3 rgb = colors[index];
        float alpha = (hasAlpha && index == 3) ? 0.0f : 1.0f;

        // 🔑 Convert each channel from sRGB to Linear:

        return new float4(
            SrgbToLinear(rgb.X),
            SrgbToLinear(rgb.Y),
            SrgbToLinear(rgb.Z),
            alpha
        );
    }

    public static float2 DecodeBc5UnormSingle(Span<byte> data, int width, int height, int x, int y)
    {
        int bx = x / 4,  by = y / 4;
        int blocksX = (width + 3) / 4;
        int blockIdx = by * blocksX + bx;
        // The same block arithmetic applies as for BC4, but with 16-byte blocks, and each 8-byte
        // half is decoded as its own BC4 block using the pixel's position within the block.
        int offset = blockIdx * 16;          // BC5 block = 16 bytes

        float red =  DecodeBC4UNormBlock(data.Slice(offset,   8), width, height, x, y);
        float grn =  DecodeBC4UNormBlock(data.Slice(offset+8, 8), width, height, x, y);

        return new(red, grn);
    }

    private static float3 DecodeRgb565(ushort packed)
    {
        int   r5 = (packed >> 11) & 0x1F;
        int   g6 = (packed >> 5)  & 0x3F;
        int   b5 = packed         & 0x1F;

        // Bit replication fills the low bits, so r5 = 31 gives 248 | 7 = 255 and exactly 1.0.
        float r  = ((r5 << 3) | (r5 >> 2)) / 255.0f;
        float g  = ((g6 << 2) | (g6 >> 4)) / 255.0f;
        float b  = ((b5 << 3) | (b5 >> 2)) / 255.0f;
        return new(r, g, b);
    }

    /// <summary>
    /// These four formats are the same ones that DecompressToRgba can decode.
    /// </summary>
    public static bool IsCompressedFormat(VkFormat fmt)
        => fmt is VkFormat.Bc1RgbaUnormBlock
            or VkFormat.Bc1RgbaSrgbBlock
            or VkFormat.Bc4UnormBlock
            or VkFormat.Bc5UnormBlock;

    /// <summary>
    /// Uses the piecewise sRGB curve, so 0.5 becomes ((0.555/1.055)^2.4) ≈ 0.214.
    /// </summary>
    public static float SrgbToLinear(float c)
    {
        if (c <= 0.04045f)
            return c / 12.92f;
        else
            return MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
    }

    /// <summary>
    /// Resizes by nearest neighbour with no filtering, so shrinking from 4 to 2 wide samples source
    /// columns 0 and 2.
    /// </summary>
    public static byte4[] ResizeRgba(byte4[] src, int oldW, int oldH, int newW, int newH)
    {
        byte4[] dst = new byte4[newW * newH];

        float sx = (float)oldW / newW;
        float sy = (float)oldH / newH;

        for (int y = 0; y < newH; ++y)
        {
            // The clamp keeps float rounding from reading past the last source row when upscaling.
            int oy = Math.Min(oldH - 1, (int)(y * sy));

            for (int x = 0; x < newW; ++x)
            {
                int ox = Math.Min(oldW - 1, (int)(x * sx));
                dst[x + y * newW] = src[ox + oy * oldW];
            }
        }
        return dst;
    }

    public static byte[] CompressFromRgba(byte4[] rgba, int width, int height, VkFormat fmt)
    {
        throw new NotSupportedException($"Format {fmt} not supported");
    }

    /// <summary>
    ///     Decode one pixel (x,y) from a BC1 (DXT1) blockset.
    ///     - data: the raw compressed bytes (must cover all blocks, size == ((width+3)/4)*((height+3)/4)*8)
    ///     - width, height: the full image dimensions in pixels
    ///     - x, y: coordinates of the pixel you want to decode
    ///     - Returns: a single float, which is the normalized Red channel in [0..1].
    ///     If the image represents pure red, returns ~1.0; if pure green or blue, returns ~0.0.
    /// </summary>
    /// <param name="data">The raw Bc1 data.</param>
    /// <param name="width">The width of the image.</param>
    /// <param name="height">The height of the image.</param>
    /// <param name="x">The x position of the pixel.</param>
    /// <param name="y">The y position of the image.</param>
    public static float DecodeBc1Single(Span<byte> data, int width, int height, int x, int y)
    {
        // 1) Determine which 4×4 block (bx,by) contains (x,y).
        int    bx  = x / 4,  by = y / 4;
        // 2) Compute the linear block index = by * (#blocks per row) + bx.
        int blocksX  = (width + 3) / 4;
        // BC1 blocks are laid out the same way as BC4 blocks, 8 bytes each in row-major order.
        int blockIdx = by * blocksX + bx;
        // 3) Each block is 8 bytes, so offset points to that block’s first byte.
        int offset   = blockIdx * 8;
        // 4) Extract endpoints c0, c1 from first 4 bytes (each is 16 bits = 2 bytes).
        ushort c0 = BitConverter.ToUInt16(data.Slice(offset,     2));
        ushort c1 = BitConverter.ToUInt16(data.Slice(offset + 2, 2));
        // 5) Decode color0 & color1 into normalized [0..1] floats.
        float3[] colors     = new float3[4];
        // RGB565 divides each field by its maximum rather than replicating bits, and both
        // approaches give 0 and 1 at the extremes.
        colors[0] = RGB565(c0);
        colors[1] = RGB565(c1);

        if (c0 > c1)
        {
            colors[2] = (2.0f * colors[0] + colors[1]) / 3.0f;
            colors[3] = (colors[0] + 2.0f * colors[1]) / 3.0f;
        }
        else
        {
            colors[2] = (colors[0] + colors[1]) / 2.0f;
            colors[3] = float3.Zero;
        } // despite alpha being supported in BC1, we only support BC3 and above for that.

        uint indices = BitConverter.ToUInt32(data.Slice(offset + 4, 4));
        int pixelIndex = x & 3;               // same as x % 4
        int rowIndex   = y & 3;               // same as y % 4
        int shift      = (rowIndex * 4 + pixelIndex) * 2;
        int index      = (int)((indices >> shift) & 0x3);

        // Only the red component of the chosen palette entry is returned, and the block's
        // transparency mode is ignored.
        return colors[index].X; 
    }

    // High quality RBG 565 unpacking
    public static float3 RGB565(ushort v) =>
        new( ((v & 0x00F800) >> 11) / 31.0F,
        ((v & 0x0007E0) >>  5) / 63.0F,
        (v & 0x00001F) /31.0F);
    
    public static byte4[] DecompressToRgba(Span<byte> compressedData, int width, int height, VkFormat fmt)
    {
        // Prepare output buffer
        byte4[] rgba = new byte4[width * height];

        for (int y = 0; y < height; ++y)
        {
            for (int x = 0; x < width; ++x)
            {
                byte4 pixel;

                switch (fmt)
                {
                    case VkFormat.Bc1RgbaUnormBlock:
                    {
                        float val   = DecodeBc1Single(compressedData, width, height, x, y);
                        // The single red value is written to all three colour channels with opaque
                        // alpha, so the output is greyscale, and the float is truncated rather
                        // than rounded.
                        pixel = new((byte)(val * 255f), (byte)(val * 255f*1.0f), (byte)(val * 255f*1.0f), (byte)(255f));
                        break;
                    }

                    case VkFormat.Bc1RgbaSrgbBlock:
                    {

                        // The result is already linear, so the stored bytes hold linear values,
                        // and alpha is 0 only for index 3 in three-colour blocks.
                        float4 rgba1 = DecodeBc1RgbaSrgbSingle(compressedData, width, height, x, y);
                        pixel = new(
                            (byte)Math.Round(rgba1.X * 255f),
                            (byte)Math.Round(rgba1.Y * 255f),
                            (byte)Math.Round(rgba1.Z * 255f),
                            (byte)Math.Round(rgba1.W * 255f));
                        break;
                    }
                    case VkFormat.Bc4UnormBlock:
                    {
                        float one = DecodeBc4UnormSingle(compressedData,
                            width,height, x, y);
                        // BC4 holds one channel, so it goes to red, with green and blue left at 0
                        // and alpha opaque.
                        pixel = new ((byte)(one * 255f), 0,0,255);
                        break;
                    }

                    case VkFormat.Bc5UnormBlock:
                    {
                        float2 two = DecodeBc5UnormSingle(compressedData,
                            width, height, x, y);
                        // BC5's two channels fill red and green, and blue is left at 0.
                        pixel = new ((byte)(two.X * 255f), (byte)(two.Y * 255f), 0, 255);
                        break;
                    }

                    default:
                        throw new NotSupportedException($"Format {fmt} not supported");
                }

                // The output is row-major with a stride of width, which matches the indexing that
                // ResizeRgba expects.
                rgba[x + y * width] = pixel;
            }
        }

        return rgba;
    }

    public void Dispose()
    {
        // Unloads only a texture this asset loaded itself; a wrapped texture is left to its owner.
        if (_isTextureOwner)
            TextureLoader.Unload(Texture);
    }
}
