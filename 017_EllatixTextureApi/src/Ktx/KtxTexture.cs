/*
 * Wraps a native KTX texture handle as an ITexture, reading the extent, format, counts and flags
 * straight from the handle. Image bytes may be loaded lazily: Data, ImageData and SaveToFile first
 * call EnsureLoaded, which asks the library to load the image data when the handle has none yet.
 * Row pitches are cached per level after the first request. The constructor rejects handles that
 * still need transcoding, so supercompressed data must be transcoded before wrapping. Destroy
 * frees the handle and resets the field to default.
 */
using Ellatix.KtxApi;
using Ellatix.KtxApi.Abstractions;

namespace Ellatix.TextureApi.Ktx;

public class KtxTexture : ITexture
{
    private KtxTextureHandle _commonTextureHandle;

    /// <summary>
    /// Per-level cache filled by RowPitch; a zero entry means that level has not been computed yet.
    /// </summary>
    private ByteSize[]? _rowPitch;

    public KtxTexture(KtxTextureHandle commonTextureHandle)
    {
        _commonTextureHandle = commonTextureHandle;

        if (KtxApi.KtxTexture.NeedsTranscoding(_commonTextureHandle))
        {
            throw new TextureException("Texture is supercompressed.");
        }
    }

    public unsafe Span<byte> Data
    {
        get
        {
            EnsureLoaded();

            return new Span<byte>((void*)KtxApi.KtxTexture.GetData(_commonTextureHandle), (int)KtxApi.KtxTexture.GetDataSize(_commonTextureHandle));
        }
    }

    public TexelCount3 Extent => new((int)_commonTextureHandle.BaseWidth, (int)_commonTextureHandle.BaseHeight, (int)_commonTextureHandle.BaseDepth);

    public TextureFormat Format => KtxApi.KtxTexture.GetVkFormat(_commonTextureHandle);

    public int LayerCount => (int)_commonTextureHandle.NumLayers;

    public int LevelCount => (int)_commonTextureHandle.NumLevels;

    public int FaceCount => (int)_commonTextureHandle.NumFaces;

    public bool IsCubemap => _commonTextureHandle.IsCubemap;

    public bool IsArray => _commonTextureHandle.IsArray;

    public int DimensionCount => (int)_commonTextureHandle.NumDimensions;

    public unsafe ByteSize RowPitch(int level)
    {
        if (level < 0 || level >= LevelCount)
        {
            throw new ArgumentOutOfRangeException($"Level must be in the range [0-{LevelCount - 1})");
        }

        _rowPitch ??= new ByteSize[LevelCount];
        if ((ulong)_rowPitch[level] != 0)
            return _rowPitch[level];

        // For KTX2 the pitch is built from the block dimensions. For example, base width 256,
        // 4-wide blocks of 128 bits, level 2: Max(1, 64 >> 2) = 16 blocks, times 16 bytes, gives
        // 256 bytes.
        if (_commonTextureHandle.ClassId == ClassId.ktxTexture2)
        {
            KtxFormatSize formatSize = _commonTextureHandle.Protected->FormatSize;

            // RowPitch = Max(1, (width/texelBlockDimension[0])>>level) × texelBlockSize
            uint blocksInRow = Math.Max(1, _commonTextureHandle.BaseWidth / formatSize.BlockWidth >> level);
            _rowPitch[level] = ByteSize.Of(blocksInRow * ((int)formatSize.BlockSizeInBits >> 3));
            return _rowPitch[level];
        }

        // Other texture classes use the library's own row pitch for the level.
        _rowPitch[level] = (ByteSize)KtxApi.KtxTexture.GetRowPitch(_commonTextureHandle, (uint)level);
        return _rowPitch[level];
    }

    public Span<byte> ImageData(int level, int layer, int face)
    {
        EnsureLoaded();

        // Any error the library reports for this level, layer and face is turned into a
        // TextureException that includes the error code.
        KtxErrorCode result = _commonTextureHandle.GetImageData((uint)level, (uint)layer, (uint)face, out Span<byte> imageData);
        if (result != KtxErrorCode.KTX_SUCCESS)
        {
            throw new TextureException($"Cannot get image data for KtxTexture. level:{level} layer:{layer} face:{face} error:{result}");
        }

        return imageData;
    }

    public KtxTextureHandle UnderlyingKtxTextureHandle => _commonTextureHandle;

    public void Destroy()
    {
        if (_commonTextureHandle.IsNotNull())
        {
            KtxApi.KtxTexture.Destroy(_commonTextureHandle);
            // The field is reset after freeing so the wrapper no longer holds the freed handle.
            _commonTextureHandle = default;
        }
    }

    public KtxErrorCode SaveToFile(string filePath)
    {
        EnsureLoaded();

        // The library receives the path as UTF-8 bytes.
        return KtxApi.KtxTexture.WriteToNamedFile(_commonTextureHandle, System.Text.Encoding.UTF8.GetBytes(filePath));
    }

    /// <see href="https://github.khronos.org/KTX-Software/ktxspec/v2.0.html#_row_padding"/>
    public bool IsRow4BytePadded(int level)
    {
        if (_commonTextureHandle.ClassId == ClassId.ktxTexture2)
            return false; // Just createdTextures will never have any row padding.

        if (KtxApi.KtxTexture.GetElementSize(_commonTextureHandle) % 4 == 0)
            return false; // Texels size (currently) power of 2, so never row padded.

        // Otherwise the level counts as padded when the library's pitch differs from the element
        // size times the level width. For example, 3-byte texels at width 10, level 0, give 30, so
        // a pitch rounded up to 32 returns true.
        return KtxApi.KtxTexture.GetRowPitch(_commonTextureHandle, (uint)level) != KtxApi.KtxTexture.GetElementSize(_commonTextureHandle) * (_commonTextureHandle.BaseWidth >> level);
    }

    private unsafe void EnsureLoaded()
    {
        // Non-null data means the image is already in memory, so loading is skipped.
        if (KtxApi.KtxTexture.GetData(_commonTextureHandle) != null)
            return;

        var status = KtxApi.KtxTexture.LoadImageData(_commonTextureHandle, null);
        if (status != KtxErrorCode.KTX_SUCCESS)
        {
            throw new TextureException($"Cannot load image data for KtxTexture. KtxErrorCode:{status}");
        }
    }
}
