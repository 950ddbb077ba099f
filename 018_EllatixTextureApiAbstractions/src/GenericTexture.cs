using System.Runtime.CompilerServices;

using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.Pointers.Extensions;
using Ellatix.Texture.Resources;

namespace Ellatix.TextureApi.Abstractions;

/// <summary>
/// A regular old texture.
/// Use this class to upload a texture to the GPU for rendering.
/// </summary>
public class GenericTexture : ITexture
{
    #region Construction

    /// <param name="info">Information about texture creation.</param>
    /// <param name="memAllocSize">Size of the memory allocation needed to create image information for <see cref="CreateImageRange"/>.</param>
    /// <param name="imageRanges">Image memory layout information for levels * layers * faces.</param>
    public unsafe GenericTexture(CreateInfo info, ByteSize memAllocSize, ReadOnlySpan<CreateImageRange> imageRanges = default)
    {
        // Every image is stored under a key of level, layer and face, so a zero count in any of
        // them leaves the texture with no images at all.
        if (info.LevelCount == 0 || info.LayerCount == 0 || info.FaceCount == 0)
            throw new TextureException("LevelCount, LayerCount and FaceCount must all be greater than 0");

        // The buffer starts zeroed, so any bytes the image ranges do not cover read as zero.
        _data = (byte*)Mem.AllocZeroed(memAllocSize).Cast<byte>();
        _dataSize = memAllocSize;
        _info = info;
        // The image ranges must be built before the row pitch loop below, because GetLevelInfo
        // searches them.
        _imageMemory = BuildImageMemoryRanges(info, memAllocSize, imageRanges);
        _rowPitches = new ByteSize[info.LevelCount];

        FormatDescriptor descriptor = info.Format.Descriptor();
        ByteSize bytes = ByteSize.Zero;
        // Sums the tightly packed size of every level in whole blocks. Layers and faces are not
        // counted, so this is only a lower bound on the allocation.
        for (int l = 0; l < info.LevelCount; ++l)
        {
            // Works out this level's extent from the base extent and the format's block extent,
            // and rounds it to whole blocks.
            ImageExtent extent = new(info.Extent, l, descriptor.BlockExtent);
            BlockCount3 extentInBlocks = extent.Blocks;
            ByteSize levelSizeBytes = extentInBlocks.X * extentInBlocks.Y * extentInBlocks.Z * descriptor.BlockSizeInBytes;
            bytes += levelSizeBytes;

            // Each level's row pitch is read from layer 0, face 0 of that level, so every layer
            // and face of a level is assumed to share one pitch.
            _rowPitches[l] = GetLevelInfo(l, 0, 0).ByteRowPitch;
        }

        // This check runs after the allocation, so a size that is too small throws only once the
        // memory has been allocated.
        if (memAllocSize < bytes)
            throw new TextureException($"{nameof(memAllocSize)} {memAllocSize} is too small for the given extent {info.Extent} and format {info.Format}. Minimum size is {bytes}");
    }

    /// <summary>
    /// Lists image ranges in level, layer, face order, keyed to match Key.
    /// </summary>
    private List<ImageMemory> BuildImageMemoryRanges(CreateInfo info, ByteSize memAllocSize, ReadOnlySpan<CreateImageRange> levelRanges)
    {
        // A single image with no explicit ranges covers the whole allocation. Its pitch is the
        // size divided evenly over depth and rows. For example, 4096 bytes with extent (32, 32, 1)
        // gives 4096 / 1 / 32 = 128 bytes per row.
        if (info.LevelCount == 1 && info.LayerCount == 1 && info.FaceCount == 1 && levelRanges.IsEmpty)
        {
            return [new ImageMemory(Key(0, 0, 0), ByteSize.Zero, memAllocSize, (ByteSize)((float)memAllocSize / info.Extent.Z / info.Extent.Y))];
        }

        // Exactly one range is required for each level, layer and face. The error text reports
        // only the level count as the expected value.
        if (levelRanges.Length != info.LevelCount * info.LayerCount * info.FaceCount)
            throw new TextureException($"Wrong {nameof(levelRanges)} length. Expected {info.LevelCount}, received {levelRanges.Length}");

        var list = new List<ImageMemory>(levelRanges.Length);
        for (int l = 0; l < info.LevelCount; l++)
        {
            for (int la = 0; la < info.LayerCount; la++)
            {
                for (int f = 0; f < info.FaceCount; f++)
                {
                    // The flat index puts face fastest, then layer, then level, which is the same
                    // order Key uses.
                    ref readonly CreateImageRange range = ref levelRanges[l * info.LayerCount * info.FaceCount + la * info.FaceCount + f];
                    list.Add(new ImageMemory(Key(l, la, f), range.StartByteOffset, range.ByteLength, range.RowPitch));
                }
            }
        }
        return list;
    }

    /// <param name="texture">A texture to copy data from.</param>
    public unsafe GenericTexture(ITexture texture)
    {
        // Copies the source bytes into a new allocation, so this texture owns its memory apart
        // from the source.
        Span<byte> textureData = texture.Data.AllocAndCopy();

        _data = textureData.AsPointer();
        _dataSize = ByteSize.Of(textureData);
        // Offsets are measured against the source's own Data. They stay valid for the copy because
        // the copy keeps the same layout.
        _info = new CreateInfo()
        {
            Format = texture.Format,
            Extent = texture.Extent,
            LayerCount = texture.LayerCount,
            LevelCount = texture.LevelCount,
            FaceCount = texture.FaceCount,
            IsCubemap = texture.IsCubemap,
            IsArray = texture.IsArray,
            DimensionCount = texture.DimensionCount
        };
        _imageMemory = BuildImageMemoryRangesFromTextureMips(texture);

        _rowPitches = new ByteSize[texture.LevelCount];
        for (int l = 0; l < texture.LevelCount; l++)
            _rowPitches[l] = texture.RowPitch(l);
    }

    /// <summary>
    /// Rebuilds each image's offset by subtracting the source's data start from that image's
    /// address. This assumes every image lies inside the source's Data span.
    /// </summary>
    private unsafe List<ImageMemory> BuildImageMemoryRangesFromTextureMips(ITexture texture)
    {
        var result = new List<ImageMemory>();

        for (int l = 0; l < texture.LevelCount; l++)
        {
            for (int la = 0; la < texture.LayerCount; la++)
            {
                for (int f = 0; f < texture.FaceCount; f++)
                {
                    Span<byte> image = texture.ImageData(l, la, f);
                    ByteSize startByte = ByteSize.Of(image.AsPointer() - texture.Data.AsPointer());
                    long key = Key(l, la, f);
                    result.Add(new ImageMemory(key, startByte, ByteSize.Of(image), texture.RowPitch(l)));
                }
            }
        }

        return result;
    }
    #endregion
    #region Dynamic data

    /// <inheritdoc/>
    public unsafe Span<byte> Data => new(_data, (int)ElementCount.Of((ulong)_dataSize));

    /// <inheritdoc/>
    public unsafe Span<byte> ImageData(int level, int layer, int face)
    {
        ImageMemory levelInfo = GetLevelInfo(level, layer, face);
        return new Span<byte>(_data + levelInfo.StartByte, (int)ElementCount.Of((ulong)levelInfo.ByteLength));
    }
    #endregion
    #region Derived property queries

    /// <inheritdoc/>
    public TexelCount3 Extent => _info.Extent;
    /// <inheritdoc/>

    public int Width => Extent.X;
    /// <inheritdoc/>

    public int Height => Extent.Y;
    /// <inheritdoc/>

    public int Depth => Extent.Z;
    /// <inheritdoc/>

    public TextureFormat Format => _info.Format;
    /// <inheritdoc/>

    public int LayerCount => _info.LayerCount;
    /// <inheritdoc/>

    public int LevelCount => _info.LevelCount;
    /// <inheritdoc/>

    public int FaceCount => _info.FaceCount;
    /// <inheritdoc/>

    public bool IsCubemap => _info.IsCubemap;
    /// <inheritdoc/>

    public bool IsArray => _info.IsArray;
    /// <inheritdoc/>

    public int DimensionCount => _info.DimensionCount;
    #endregion
    #region Pitch queries

    /// <inheritdoc/>
    public ByteSize RowPitch(int level)
    {
        // The message says "[0-n)" but the bound it checks is inclusive of LevelCount - 1.
        if (level < 0 || level >= LevelCount)
            throw new ArgumentOutOfRangeException($"Level must be in the range [0-{LevelCount - 1}) but was {level}");

        return _rowPitches[level];
    }
    #endregion
    #region Destruction

    /// <inheritdoc/>
    public void Destroy() => FreeData();

    /// <summary>
    /// Only memory from the allocation made here is freed. Calling Destroy twice frees the same
    /// pointer twice.
    /// </summary>
    private unsafe void FreeData() => Mem.Free(_data);
    #endregion
    #region Utility

    /// <summary>
    /// Gives a flat index with face varying fastest. For example, with 3 layers and 6 faces, level
    /// 1, layer 2, face 4 gives 18 + 12 + 4 = 34.
    /// </summary>
    private long Key(int level, int layer, int face) => _info.LayerCount * _info.FaceCount * level + _info.FaceCount * layer + face;

    private ImageMemory GetLevelInfo(int level, int layer, int face)
    {
        long key = Key(level, layer, face);
        // Uses a linear search with First, which throws if no image has this key, for example when
        // the level is out of range.
        return _imageMemory.First(i => i.Key == key);
    }
    #endregion

    private readonly unsafe byte* _data;

    private readonly ByteSize _dataSize;
    private readonly CreateInfo _info;
    private readonly ByteSize[] _rowPitches;
    private readonly List<ImageMemory> _imageMemory;

    /// <summary>
    /// Factory methods for commonly used texture configurations.
    /// </summary>
    public static class Defaults
    {
        /// <summary>
        /// Creates an uncompressed 2d texture with tightly packed MIP levels.
        /// </summary>
        /// <param name="format">Texture format. Must not be block compressed.</param>
        /// <param name="extent">Extent of the base MIP level in texels.</param>
        /// <param name="levels">Number of MIP levels.</param>
        /// <param name="layers">Number of array layers.</param>
        /// <param name="faces">Number of cubemap faces.</param>
        public static GenericTexture Uncompressed(TextureFormat format, int2 extent, int levels = 1, int layers = 1, int faces = 1)
        {
            CreateInfo info = MakeInfo(format, extent);
            info.IsArray = layers > 1;
            // Only a face count of exactly 6 marks the texture as a cubemap. The level, layer and
            // face arguments are copied into info.
            info.IsCubemap = faces == 6;
            info.LevelCount = levels;
            info.LayerCount = layers;
            info.FaceCount = faces;

            FormatDescriptor descriptor = format.Descriptor();
            if (descriptor.IsBlockCompressed)
                throw new ArgumentException("Texture format is a block compressed format");

            ByteSize totalSize = ByteSize.Zero;
            ByteSize offset = ByteSize.Zero;
            var ranges = new CreateImageRange[levels * layers * faces];
            for (int l = 0; l < levels; l++)
            {
                // The width and height are each clamped to at least 1. For example,
                // a 256x64 RGBA8 texture at level 2 gives 64 * 16 * 4 = 4096 bytes.
                ByteSize levelSize = (ByteSize)Math.Max(1ul, (ulong)(Math.Max(1, info.Extent.X >> l) * Math.Max(1, info.Extent.Y >> l) * descriptor.BlockSizeInBytes));
                var rowPitch = (ByteSize)(ulong)(Math.Max(1, info.Extent.X >> l) * descriptor.BlockSizeInBytes);
                for (int i = 0; i < layers * faces; i++)
                {
                    totalSize += levelSize;

                    ranges[l * layers * faces + i] = new CreateImageRange()
                    {
                        StartByteOffset = offset,
                        ByteLength = levelSize,
                        RowPitch = rowPitch
                    };
                    offset += levelSize;
                }
            }

            return new GenericTexture(info, totalSize, ranges);
        }

        /// <summary>
        /// Creates a single level 2d texture with three 8 bit normalized channels.
        /// </summary>
        /// <param name="extent">Extent of the texture in texels.</param>
        public static GenericTexture RGB8UNorm(int2 extent)
        {
            CreateInfo info = MakeInfo(TextureFormat.R8G8B8_UNorm, extent);
            // The size is a tight width * height * block size, with no row padding.
            ByteSize size = info.Extent.X * info.Extent.Y * info.Format.Descriptor().BlockSizeInBytes;
            return new GenericTexture(info, size);
        }

        /// <summary>
        /// Creates a single level 2d texture with four 8 bit normalized channels.
        /// </summary>
        /// <param name="extent">Extent of the texture in texels.</param>
        public static GenericTexture RGBA8UNorm(int2 extent)
        {
            CreateInfo info = MakeInfo(TextureFormat.R8G8B8A8_UNorm, extent);
            ByteSize size = info.Extent.X * info.Extent.Y * info.Format.Descriptor().BlockSizeInBytes;
            return new GenericTexture(info, size);
        }

        private static CreateInfo MakeInfo(TextureFormat format, int2 extent)
        {
            return new CreateInfo()
            {
                Format = format,
                Extent = new TexelCount3(extent.X, extent.Y, 1),
                LayerCount = 1,
                LevelCount = 1,
                FaceCount = 1,
                IsCubemap = false,
                IsArray = false,
                DimensionCount = 2
            };
        }
    }

    /// <summary>
    /// The conventional packaging layout of image data.
    /// </summary>
    public struct CreateInfo
    {
        /// <summary>
        /// Texture format.
        /// </summary>
        public required TextureFormat Format;

        /// <summary>
        /// MIP level extents expressed as texel count.
        /// </summary>
        public required TexelCount3 Extent;

        /// <summary>
        /// Number of array layers.
        /// </summary>
        public required int LayerCount;

        /// <summary>
        /// Number of MIP levels.
        /// </summary>
        public required int LevelCount;

        /// <summary>
        /// Number of cubemap faces (either 1, or 6).
        /// </summary>
        public required int FaceCount;

        /// <summary>
        /// Whether or not the given texture is a cubemap.
        /// </summary>
        public required bool IsCubemap;

        /// <summary>
        /// Whether or not the given texture is a texture array.
        /// </summary>
        public required bool IsArray;

        /// <summary>
        /// 1 (for a 1d texture), 2 (for a 2d texture) or 3 (for a 3d texture).
        /// </summary>
        public required int DimensionCount;
    }

    /// <summary>
    /// Information about memory layout.
    /// </summary>
    public struct CreateImageRange
    {
        /// <summary>
        /// Start offset of the data pointer for this image range.
        /// </summary>
        public required ByteSize StartByteOffset;

        /// <summary>
        /// Byte length of the memory of this image range.
        /// </summary>
        public required ByteSize ByteLength;

        /// <summary>
        /// Row pitch of this image in bytes.
        /// </summary>
        public required ByteSize RowPitch;
    }

    /// <summary>
    /// Memory introspection for a single image (a unique surface at some mip level, face, and array layer).
    /// </summary>
    private struct ImageMemory(long key, ByteSize startByte, ByteSize byteLength, ByteSize byteRowPitch)
    {
        /// <summary>
        /// Row pitch of this texture image in bytes.
        /// </summary>
        public ByteSize ByteRowPitch { get; init; } = byteRowPitch;

        /// <summary>
        /// Look-up key.
        /// </summary>
        public long Key { get; init; } = key;

        /// <summary>
        /// Start byte offset from the root data pointer.
        /// </summary>
        public ByteSize StartByte { get; init; } = startByte;

        /// <summary>
        /// Byte length of this texture image.
        /// </summary>
        public ByteSize ByteLength { get; init; } = byteLength;
    }
}
