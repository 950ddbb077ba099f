/*
 * Plans how a texture's image bytes are packed into a staging buffer and which buffer ranges go to
 * which MIP level and layer. Each Build call makes a fresh instance whose BuildInternal walks
 * levels, then layers, then faces, sharing a running buffer offset with NewUploadRegion,
 * UpdateStageRegion and ExtendStageRegion. Source bytes that are contiguous and also land
 * contiguously in the buffer merge into one staging region. Every new upload region first rounds
 * the offset up to the least common multiple of 4 and the block size.
 */
using Ellatix.Memory;
using Ellatix.Pointers.Extensions;
using Ellatix.Texture.Resources;

namespace Ellatix.TextureApi.Abstractions;

/// <summary>
/// Texture upload region builder.
/// </summary>
public class UploadRegions
{
    /// <summary>
    /// Builds upload region for a whole texture.
    /// </summary>
    /// <param name="texture">The texture to upload.</param>
    public static StageUploadRegions Build(ITexture texture)
    {
        UploadRegions regions = new();
        return regions.BuildInternal(texture, 0, texture.LevelCount, Mode.BatchUploadRegions);
    }

    /// <summary>
    /// Builds upload regions given a starting level and maximum count to upload.
    /// </summary>
    /// <param name="texture">The texture to upload.</param>
    /// <param name="firstLevel">First MIP level to upload.</param>
    /// <param name="maximumLevelCount">Maximum number of MIP levels to upload.</param>
    /// <param name="mode">How upload regions are grouped.</param>
    public static StageUploadRegions Build(ITexture texture, int firstLevel, int maximumLevelCount, Mode mode = Mode.BatchUploadRegions)
    {
        // firstLevel must name an existing level; the level count is clamped later, so a maximum
        // larger than the levels left is accepted.
        if (firstLevel >= texture.LevelCount)
            throw new ArgumentException($"Level out of range. Expected 0-{texture.LevelCount - 1}, received {firstLevel}");

        if (maximumLevelCount <= 0)
            throw new ArgumentException("Maximum level count must be greater than 0");

        UploadRegions regions = new();
        return regions.BuildInternal(texture, firstLevel, maximumLevelCount, mode);
    }

    /// <summary>
    /// Grouping of images into upload regions.
    /// </summary>
    public enum Mode
    {
        BatchUploadRegions,
        UploadRegionPerImage
    }

    /// <summary>
    /// The builder keeps per-build state in fields, so each Build uses a new instance.
    /// </summary>
    private UploadRegions()
    {
        _currentStageRegion = null;
        _currentUploadRegion = null;
    }

    private unsafe StageUploadRegions BuildInternal(ITexture texture, int firstLevel, int levelCount, Mode mode)
    {
        FormatDescriptor descriptor = texture.Format.Descriptor();
        // Clamps to the levels that remain: with 5 levels, firstLevel 3 and a maximum of 10,
        // levels 3 and 4 are built.
        levelCount = Math.Min(levelCount, texture.LevelCount - firstLevel);

        _uploadRegions = new List<UploadRegion>(texture.LevelCount);
        _copyRegions = new List<StagingRegion>(texture.LevelCount * texture.LayerCount * texture.FaceCount);
        // For a 3-byte block the result is 12; for a 16-byte block it is 16.
        _lcm = CalculateLcm4AndTexelBlockSize(descriptor.BlockSizeInBytes);
        _stageBufferDestinationOffset = ByteSize.Zero;

        var memoryLayout = new TextureMemoryLayout(texture);
        Span<byte> textureDataPtr = texture.Data;

        ByteSize blockSizeBytes = descriptor.BlockSizeInBytes;

        for (int l = firstLevel; l < firstLevel + levelCount; ++l)
        {
            TextureImageMemoryLayout levelMemoryLayout = memoryLayout.ImageLayout(l);
            int rowWidthInBlocks = levelMemoryLayout.Extent.Blocks.X;
            ByteSize rowPitch = levelMemoryLayout.RowPitch;
            int depthElements = texture.Is3d ? levelMemoryLayout.Extent.Texels.Z : 1;

            for (int la = 0; la < texture.LayerCount; la++)
            {
                for (int f = 0; f < texture.FaceCount; f++)
                {
                    Span<byte> imagePtr = texture.ImageData(l, la, f);
                    // Offsets are relative to the start of the whole texture data, so staging
                    // regions can be compared for contiguity.
                    ByteSize sourceImageOffset = ByteSize.Of(imagePtr.AsPointer() - textureDataPtr.AsPointer());

                    // The first image always opens an upload region, and per-image mode opens one
                    // for every image. The base layer flattens layer and face: layer 2, face 3
                    // with 6 faces gives 15.
                    if (_currentUploadRegion == null || mode == Mode.UploadRegionPerImage || (mode == Mode.BatchUploadRegions && l != _currentUploadRegion.BaseLevel))
                        NewUploadRegion(l - firstLevel, la * texture.FaceCount + f);

                    // For 3d textures each pass appends the image's full byte length and moves the
                    // source offset on by that length.
                    for (int n = 0; n < depthElements; ++n)
                    {
                        AddImageData(sourceImageOffset, ByteSize.Of(imagePtr), rowWidthInBlocks, blockSizeBytes, rowPitch);
                        sourceImageOffset += ByteSize.Of(imagePtr);
                    }

                    // Counts the layer-face images covered by the current upload region.
                    _currentUploadRegion.LayerCount++;
                }
            }
        }

        var lastCopy = _copyRegions[^1];
        // The buffer must reach the end of the last staging region, because regions are appended
        // at increasing offsets.
        ByteSize requiredCapacity = lastCopy.DestinationOffset + _copyRegions[^1].SizeInBytes;
        return new StageUploadRegions()
        {
            StageBufferRegions = _copyRegions,
            CopyToImageRegions = _uploadRegions,
            RequiredBufferSizeBytes = requiredCapacity
        };
    }

    private void AddImageData(ByteSize sourceImageOffset, ByteSize length, int rowWidthInBlocks, ByteSize blockSizeBytes, ByteSize rowPitch)
    {
        UpdateStageRegion(sourceImageOffset, rowWidthInBlocks, blockSizeBytes, rowPitch);
        ExtendStageRegion(length);
    }

    /// <summary>
    /// True when the new source bytes start exactly where the current region's source ends.
    /// </summary>
    private bool ContinuesCurrentStageRegionSource(ByteSize sourceImageOffset)
    {
        return sourceImageOffset == (_currentStageRegion.SourceStartOffset + _currentStageRegion.SizeInBytes);
    }

    /// <summary>
    /// Alignment padding from NewUploadRegion breaks this: a region at 0 of 30 bytes with an
    /// alignment of 12 leaves the next offset at 36, not 30, so a new staging region starts.
    /// </summary>
    private bool ContinuesCurrentStageRegionDestination(ByteSize destinationOffset)
    {
        return destinationOffset == _currentStageRegion.DestinationOffset + _currentStageRegion.SizeInBytes;
    }

    /// <summary>
    /// Region size and buffer offset grow together, so the next contiguous image can still merge.
    /// </summary>
    private void ExtendStageRegion(ByteSize sizeInBytes)
    {
        _currentStageRegion.SizeInBytes += sizeInBytes;
        _stageBufferDestinationOffset += sizeInBytes;
    }

    /// <summary>
    /// Finds the greatest common divisor by repeated subtraction, then divides 4 times the block
    /// size by it.
    /// </summary>
    private uint CalculateLcm4AndTexelBlockSize(ByteSize texelBlocksize)
    {
        ByteSize a = ByteSize.Of(4u), b = texelBlocksize;

        while (a != b)
        {
            if (a > b)
                a -= b;
            else
                b -= a;
        }

        return (uint)((4 * texelBlocksize) / a);
    }

    private void NewUploadRegion(int baseLevel, int baseLayer)
    {
        // Aligning here keeps each upload region's buffer offset a multiple of both 4 and the
        // block size.
        _stageBufferDestinationOffset = AlignOffsetToNextLcm(_stageBufferDestinationOffset);
        _currentUploadRegion = new UploadRegion()
        {
            BaseLevel = baseLevel,
            BaseLayer = baseLayer,
            LayerCount = 0,
            BufferOffset = _stageBufferDestinationOffset
        };

        _uploadRegions.Add(_currentUploadRegion);
    }

    private void UpdateStageRegion(ByteSize startOffset, int rowWidthInBlocks, ByteSize blockSizeBytes, ByteSize rowPitch)
    {
        if (_currentStageRegion != null && ContinuesCurrentStageRegionSource(startOffset)
            && ContinuesCurrentStageRegionDestination(_stageBufferDestinationOffset))
        {
            return;
        }

        _currentStageRegion = new StagingRegion()
        {
            DestinationOffset = _stageBufferDestinationOffset,
            SourceStartOffset = startOffset,
            SizeInBytes = ByteSize.Zero,
            RowWidthInBlocks = rowWidthInBlocks,
            BlockSizeBytes = blockSizeBytes,
            RowPitch = rowPitch
        };

        _copyRegions.Add(_currentStageRegion);
    }

    /// <summary>
    /// Rounds up to a multiple: 30 with 12 gives 36, while 36 stays 36.
    /// </summary>
    private ByteSize AlignOffsetToNextLcm(ByteSize offset) => ByteSize.Of((ulong)((offset.Bytes + _lcm - 1) / _lcm * _lcm));

    private ByteSize _stageBufferDestinationOffset;
    private uint _lcm;

    private StagingRegion _currentStageRegion;
    private UploadRegion _currentUploadRegion;

    /// <summary>
    /// These initial lists are replaced at the start of BuildInternal.
    /// </summary>
    private List<StagingRegion> _copyRegions = new();
    private List<UploadRegion> _uploadRegions = new();
}
