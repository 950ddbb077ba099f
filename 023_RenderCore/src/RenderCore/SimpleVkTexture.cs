/*
 * Wraps a Vulkan image and its view, created either empty from explicit parameters or a
 * CreateInfo, or from a loaded texture asset whose pixels are uploaded right away. Every
 * constructor derives the image type, view type, layer count and cube flag through
 * GetImageAndViewTypes, asks the allocator for a device-local, optimal-tiling image, then builds a
 * view over the given range or FullRange. The asset constructors may first shrink the texture
 * according to CreateOptions. They then record into a one-time command buffer from the staging
 * pool, where UploadTexture stages data under a lock on the allocator, records buffer-to-image
 * copies and generates any missing mips.
 */
using System.Runtime.CompilerServices;
using Ellatix.Logging;
using Ellatix.Pointers.Extensions;
using Ellatix.TextureApi;
using Ellatix.TextureApi.Abstractions;
using Ellatix.Texture.Resources;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace RenderCore;

public partial class SimpleVkTexture : IDisposable, IImageView, IImageSubresourceRange
{
    public string FilePath { get; }
    /// <summary>
    /// Also used as the lock object that serialises staging-buffer allocation and copy recording in
    /// UploadTexture and UploadData.
    /// </summary>
    private readonly IImageAllocator _allocator;
    public readonly ImageEx ImageEx;
    public readonly ImageViewEx ImageViewEx;

    /// <summary>
    /// Set from the asset's cubemap flag or the reduced descriptor; the two constructors that take
    /// no asset leave it false.
    /// </summary>
    public readonly bool IsCubeMap;

    public VkImage Image => ImageEx.AllocationInfo.Image;
    public VkImageView ImageView => ImageViewEx.VkImageView;
    public VkImageSubresourceRange SubresourceRange => ImageViewEx.SubresourceRange;

    public int Width => Extent.Width;
    public int Height => Extent.Height;
    public int Depth => Extent.Depth;

    /// <summary>
    /// Maps the two plain depth formats to Depth and the three combined depth-stencil formats to
    /// Depth plus Stencil; every other format falls to Color. For example D24UnormS8Uint gives
    /// Depth|Stencil, while a colour format gives Color.
    /// </summary>
    private static VkImageAspectFlags AspectFromFormat(VkFormat inFormat)
    {
        return inFormat switch
        {
            VkFormat.D16Unorm => VkImageAspectFlags.Depth,
            VkFormat.D32Sfloat => VkImageAspectFlags.Depth,
            VkFormat.D24UnormS8Uint => VkImageAspectFlags.Depth | VkImageAspectFlags.Stencil,
            VkFormat.D16UnormS8Uint => VkImageAspectFlags.Depth | VkImageAspectFlags.Stencil,
            VkFormat.D32SfloatS8Uint => VkImageAspectFlags.Depth | VkImageAspectFlags.Stencil,
            _ => VkImageAspectFlags.Color,
        };
    }

    /// <summary>
    /// Static, so a single instance is shared by every texture.
    /// </summary>
    public static System.Threading.Lock Lock = new();

    /// <summary>
    /// Covers the whole image from mip 0 and layer 0, with the aspect picked from the format; used
    /// for the view whenever no explicit range is given.
    /// </summary>
    private VkImageSubresourceRange FullRange => new()
    {
        BaseMipLevel = 0,
        BaseArrayLayer = 0,
        AspectMask = AspectFromFormat(Format), LayerCount = ArrayLayerCount, LevelCount = MipMapCount
    };

    public struct CreateOptions
    {
        /// <summary>
        /// Chooses how CalculateReductionValues shrinks an oversized asset: None keeps it,
        /// Downsample scales the base image by a factor during staging, and ClosestMipLevel drops
        /// leading mips.
        /// </summary>
        public enum ReductionMethod
        {
            None,
            Downsample,
            ClosestMipLevel
        }

        public CreateOptions(int maxDimension, ReductionMethod reductionMethod, bool fillMipChain = false)
        {
            MaxDimension = maxDimension;
            LevelReductionMethod = reductionMethod;
            FillMipChain = fillMipChain;
        }

        /// <summary>
        /// Sets no dimension limit, so only FillMipChain has any effect.
        /// </summary>
        public CreateOptions(bool fillMipChain)
        {
            MaxDimension = 0;
            LevelReductionMethod = ReductionMethod.None;
            FillMipChain = fillMipChain;
        }

        /// <summary>
        /// A MaxDimension of zero, as in default(CreateOptions) or the one-argument constructor,
        /// turns reduction off; a negative value does too.
        /// </summary>
        public bool IsLimitingDimensions => MaxDimension > 0;
        public int MaxDimension { get; }
        public ReductionMethod LevelReductionMethod { get; }
        /// <summary>
        /// Only applies when the descriptor still has a single mip level after reduction.
        /// </summary>
        public bool FillMipChain { get; set; }
    }

    public struct CreateInfo
    {
        public required string Name;
        public TextureDescriptor Descriptor;
        public VkImageUsageFlags Flags;
        /// <summary>
        /// Null means the view covers FullRange.
        /// </summary>
        public VkImageSubresourceRange? Range;
        public VkSampleCountFlags Samples;
    }

    /// <summary>
    /// Creates and fills an image from an asset at full size: no reduction, upload starts at source
    /// level 0 and the scale factor is 1.
    /// </summary>
    public SimpleVkTexture(IImageAllocator allocator, StagingPool stagingPool, TextureAsset textureAsset)
    {
        _allocator = allocator;

        var texture = textureAsset.Texture;
        if (string.IsNullOrEmpty(textureAsset.FilePath))
            throw new ArgumentException("Texture asset path must not be null or empty - ", nameof(textureAsset));

        FilePath = textureAsset.FilePath;
        IsCubeMap = texture.IsCubemap;

        var extent = new VkExtent3D(texture.Extent.X, texture.Extent.Y, texture.Extent.Z);
        GetImageAndViewTypes(TextureDescriptor.FromTexture(texture), out var layerNum, out var createFlags, out var type,
            out var viewType);

        // For example, a single-level 1024x512 asset gets 11 levels, and because only level 0 is
        // copied, UploadTexture generates levels 1 to 10.
        var maxMipLevels = texture.LevelCount > 1 ? texture.LevelCount : CalculateMaxMipLevels(extent);
        // Allocates the asset's own levels, or the full mip chain for the extent when the asset holds one level.
        ImageEx = allocator.CreateImage(new ImageEx.CreateInfo()
        {
            Name = textureAsset.FilePath,
            ImageFlags = createFlags,
            ImageExtent = extent,
            ImageType = type,
            ImageFormat = VkUtils.ToVkFormat(texture.Format),
            ImageSamples = VkSampleCountFlags.Count1,
            ImageArrayLayers = layerNum,
            ImageMipLevels = maxMipLevels,
            ImageUsage = VkImageUsageFlags.TransferSrc |
                         VkImageUsageFlags.TransferDst | VkImageUsageFlags.Sampled, // optimal layout has to be set if VkImageUsageFlags.Sampled wasn't set
            ImageTiling = VkImageTiling.Optimal,
            ImageInitialLayout = VkImageLayout.Undefined,
            ImageSharingMode = VkSharingMode.Exclusive,
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });
        ImageViewEx = ImageEx.CreateImageView(viewType, FullRange);

        using (var _ = Lock.EnterScope())
        {
        }

        // The command buffer is begun for one-time submit and ended but not submitted in this
        // constructor, so the image holds no data until that buffer is submitted.
        var commandBuffer = stagingPool.NextCommandBuffer();
        commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
        {
            UploadTexture(stagingPool, commandBuffer, texture, 0, 1.0f);
        }
        commandBuffer.End();
    }

    /// <summary>
    /// Creates an empty image with caller-chosen usage, samples and mip count; nothing is uploaded.
    /// Extra createFlags are OR-ed onto the derived ones, so CubeCompatible stays set for cube
    /// maps.
    /// </summary>
    public SimpleVkTexture(string name, IImageAllocator allocator, int width, int height, int depth, VkFormat format,
        int mipLevels, int arrayLayers = 1, bool cubeMap = false,
        VkImageUsageFlags flags = VkImageUsageFlags.TransferSrc | VkImageUsageFlags.TransferDst | VkImageUsageFlags.Sampled,
        VkImageSubresourceRange? range = null, VkSampleCountFlags samples = VkSampleCountFlags.Count1, VkImageCreateFlags createFlags = default)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("Name must not be null or empty");

        // This descriptor only feeds GetImageAndViewTypes; mipLevels is used as given and is not
        // capped by CalculateMaxMipLevels.
        TextureDescriptor descriptor = new()
        {
            Extent = new VkExtent3D(width, height, depth),
            MipLevels = mipLevels,
            ArrayLayers = arrayLayers,
            IsCubeMap = cubeMap,
            Format = format,
            FirstMipLevel = 0
        };

        GetImageAndViewTypes(in descriptor, out var layerNum, out var vkCreateFlags, out var imageType,
            out var imageViewType);

        _allocator = allocator;

        ImageEx = allocator.CreateImage(new ImageEx.CreateInfo
        {
            Name = name,
            ImageFlags = vkCreateFlags | createFlags,
            ImageExtent = descriptor.Extent,
            ImageType = imageType,
            ImageFormat = descriptor.Format,
            ImageSamples = samples,
            ImageArrayLayers = layerNum,
            ImageMipLevels = descriptor.MipLevels,
            ImageUsage = flags,
            ImageTiling = VkImageTiling.Optimal,
            ImageInitialLayout = VkImageLayout.Undefined,
            ImageSharingMode = VkSharingMode.Exclusive,
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });
        ImageViewEx = ImageEx.CreateImageView(imageViewType, range ?? FullRange);

        using var _ = Lock.EnterScope();
    }

    /// <summary>
    /// Works like the parameter constructor but is driven by a CreateInfo and adds no extra create
    /// flags. A null or empty name still throws before any image is allocated.
    /// </summary>
    public SimpleVkTexture(IImageAllocator allocator, CreateInfo createInfo)
    {
        GetImageAndViewTypes(createInfo.Descriptor, out var layerNum, out var vkCreateFlags, out var imageType, out var imageViewType);

        if (string.IsNullOrEmpty(createInfo.Name))
            throw new ArgumentException("Name must not be null or empty");

        _allocator = allocator;

        ImageEx = allocator.CreateImage(new ImageEx.CreateInfo
        {
            Name = createInfo.Name,
            ImageFlags = vkCreateFlags,
			ImageExtent = createInfo.Descriptor.Extent,
			ImageType = imageType,
			ImageFormat = createInfo.Descriptor.Format,
            ImageSamples = createInfo.Samples,
            ImageArrayLayers = layerNum,
			ImageMipLevels = createInfo.Descriptor.MipLevels,
            ImageUsage = createInfo.Flags,
            ImageTiling = VkImageTiling.Optimal,
            ImageInitialLayout = VkImageLayout.Undefined,
            ImageSharingMode = VkSharingMode.Exclusive,
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });
        ImageViewEx = ImageEx.CreateImageView(imageViewType, createInfo.Range ?? FullRange);

        using var _ = Lock.EnterScope();
    }

    /// <summary>
    /// Loads an asset with optional size limiting and mip filling. Reduction runs first and
    /// rewrites the descriptor's extent, mip count and first level, so the FillMipChain check below
    /// sees the reduced values.
    /// </summary>
    public SimpleVkTexture(IImageAllocator allocator, StagingPool stagingPool, TextureAsset textureAsset,
        CreateOptions options = default)
    {
        if (string.IsNullOrEmpty(textureAsset.FilePath))
            throw new ArgumentException("Texture asset path must not be null or empty - ", nameof(textureAsset));

        var texture = textureAsset.Texture;
        // If the texture is too big it will be resized for it to fit -
        // by either sizing down the whole image (downsample) 
        // or by using a smaller mip level (closest mip level)
        TextureDescriptor descriptor = TextureDescriptor.FromTexture(texture);
        // Stays 1 unless Downsample actually shrinks the image; UploadTexture treats any other
        // value as a request to scale.
        float scaleFactor = 1.0f;
        if (options.IsLimitingDimensions)
        {
            scaleFactor = CalculateReductionValues(textureAsset, options, texture, scaleFactor, ref descriptor);
        }

        // For example, a single-level 2000x1000 result gets floor(log2 2000) + 1 = 11 levels; this
        // overload ignores depth.
        if (descriptor.MipLevels == 1 && options.FillMipChain)
        {
            descriptor.MipLevels = CalculateMaxMipLevels(descriptor.Extent.Width, descriptor.Extent.Height);
        }

        FilePath = textureAsset.FilePath;
        IsCubeMap = descriptor.IsCubeMap;

        GetImageAndViewTypes(in descriptor, out var layerNum, out var createFlags, out var type, out var viewType);

        _allocator = allocator;
        ImageEx = allocator.CreateImage(new ImageEx.CreateInfo()
        {
            Name = textureAsset.FilePath,
            ImageFlags = createFlags,
            ImageExtent = descriptor.Extent,
            ImageType = type,
            ImageFormat = descriptor.Format,
            ImageSamples = VkSampleCountFlags.Count1,
            ImageArrayLayers = layerNum,
            ImageMipLevels = descriptor.MipLevels,
            ImageUsage = VkImageUsageFlags.TransferSrc |
                         VkImageUsageFlags.TransferDst | VkImageUsageFlags.Sampled, // optimal layout has to be set if VkImageUsageFlags.Sampled wasn't set
            ImageTiling = VkImageTiling.Optimal,
            ImageInitialLayout = VkImageLayout.Undefined,
            ImageSharingMode = VkSharingMode.Exclusive,
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });
        ImageViewEx = ImageEx.CreateImageView(viewType, FullRange);

        using (var _ = Lock.EnterScope())
        {
        }

        var commandBuffer = stagingPool.NextCommandBuffer();
        commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
        {
            // FirstMipLevel tells UploadTexture which source level becomes image level 0, skipping
            // the levels that ClosestMipLevel dropped.
            UploadTexture(stagingPool, commandBuffer, texture, descriptor.FirstMipLevel, scaleFactor);
        }
        commandBuffer.End();
    }

    /// <summary>
    /// Edits the descriptor in place and returns the staging scale factor. The incoming scaleFactor
    /// comes back unchanged for None, for ClosestMipLevel, and when Downsample finds the image
    /// already within the limit.
    /// </summary>
    private static float CalculateReductionValues(
        TextureAsset textureAsset,
        CreateOptions options,
        Ellatix.TextureApi.ITexture texture,
        float scaleFactor,
        ref TextureDescriptor descriptor)
    {
        FormatDescriptor formatDescriptor = texture.Format.Descriptor();
        CreateOptions.ReductionMethod reductionMethod = options.LevelReductionMethod;

        // Block-compressed formats are never downsampled; they take the ClosestMipLevel path
        // instead, after a debug log.
        if (reductionMethod == CreateOptions.ReductionMethod.Downsample && formatDescriptor.IsBlockCompressed)
        {
            Log.Debug($"Downsampling block compressed textures is not supported. Falling back to ClosestMipLevel mode. Texture: {textureAsset.FilePath}");
            reductionMethod = CreateOptions.ReductionMethod.ClosestMipLevel;
        }

        switch (reductionMethod)
        {
            case CreateOptions.ReductionMethod.Downsample:
            {
                // Only width and height are compared with the limit; depth is kept as it is.
                var maxDimension = Math.Max(texture.Width, texture.Height);
                if (maxDimension > options.MaxDimension)
                {
                    // For example, 4096x2048 with MaxDimension 1024 gives 0.25, so 1024x512 texels
                    // before block rounding.
                    scaleFactor = (float)options.MaxDimension / maxDimension;

                    // The scaled size is converted to whole blocks of the format and back to
                    // texels, so the extent is a multiple of the block size.
                    BlockCount3 sizeInBlocks = ImageExtent.InBlocks(
                        new TexelCount3(
                            (int)(texture.Extent.X * scaleFactor),
                            (int)(texture.Extent.Y * scaleFactor),
                            texture.Extent.Z),
                        formatDescriptor.BlockExtent);

                    descriptor.Extent = new VkExtent3D(
                        (int)(sizeInBlocks.X * formatDescriptor.BlockWidth),
                        (int)(sizeInBlocks.Y * formatDescriptor.BlockHeight),
                        texture.Depth);
                    // Keeps the asset's level count unless the smaller extent allows fewer; a
                    // 1024x512 extent allows 11.
                    descriptor.MipLevels = Math.Min(descriptor.MipLevels, CalculateMaxMipLevels(descriptor.Extent));
                }
                break;
            }
            case CreateOptions.ReductionMethod.ClosestMipLevel:
            {
                descriptor.FirstMipLevel = ClosestMipToDimension(texture, options.MaxDimension);
                // For example, 12 source levels starting at level 2 leave 10 image levels, and the
                // extent becomes that of source level 2.
                descriptor.MipLevels -= descriptor.FirstMipLevel;

                Ellatix.TextureApi.TexelCount3 mipExtent = texture.Extent(descriptor.FirstMipLevel);
                descriptor.Extent = new VkExtent3D(mipExtent.X, mipExtent.Y, mipExtent.Z);
                break;
            }
            case CreateOptions.ReductionMethod.None:
                break;
            default:
                // Reached only by a value outside the three named enum members.
                throw new ArgumentOutOfRangeException($"Unsupported LevelReductionMethod {options.LevelReductionMethod}");
        }
        return scaleFactor;
    }

    /// <summary>
    /// Picks the deepest level whose halved largest side is still at least maxDimension, and stops
    /// at the first level below it. For example, with 2048 and a limit of 500, level 1 is 1024 and
    /// level 2 is 512, while level 3 is 256, so it returns 2. It returns 0 when level 1 is already
    /// too small or the texture has one level.
    /// </summary>
    private static int ClosestMipToDimension(Ellatix.TextureApi.ITexture texture, int maxDimension)
    {
        int closestLevel = 0;

        int largest = Math.Max(texture.Width, texture.Height);
        for (int i = 1; i < texture.LevelCount; ++i)
        {
            if ((largest >> i) >= maxDimension)
                closestLevel = i;
            else
                break;
        }

        return closestLevel;
    }

    private unsafe void UploadTexture(StagingPool stagingPool, CommandBuffer commandBuffer, Ellatix.TextureApi.ITexture texture, int firstMipLevel, float scaleFactor)
    {
        // Any factor that differs from 1 by at least float.Epsilon counts as scaling.
        var willScale = Math.Abs(scaleFactor - 1.0f) >= float.Epsilon;
        // When scaling, only one level is staged, with one region per image, and the rest are
        // generated below; otherwise every source level from firstMipLevel onward is batched.
        var levelCount = willScale ? 1 : texture.LevelCount - firstMipLevel;
        UploadRegions.Mode uploadRegionsMode = willScale ?
            UploadRegions.Mode.UploadRegionPerImage :
            UploadRegions.Mode.BatchUploadRegions;
        StageUploadRegions stageUploadRegions = UploadRegions.Build(
            texture,
            firstMipLevel,
            levelCount,
            uploadRegionsMode);

        // The staging buffer allocation, the scaled copy into it and the recorded copies stay
        // together under one lock per allocator.
        lock (_allocator)
        {
            BufferEx stagingBuffer = stagingPool.AddStagingBuffer(stageUploadRegions.RequiredBufferSizeBytes);
            // Stage, and advance to next buffer region, scaling during the memcopy
            VkUtils.StageTextureRegionsToBuffer(
                texture.Data.AsPointer(),
                stagingBuffer,
                stageUploadRegions.StageBufferRegions,
                scaleFactor);
            // Build copies
            VkUtils.UploadBufferRegionsToImage(
                commandBuffer,
                stagingBuffer,
                ImageEx.AllocationInfo,
                stageUploadRegions.CopyToImageRegions);
        }

        // If only base mips are uploaded, we generate the rest ourselves
        if (stageUploadRegions.CopyToImageRegions.Max(region => region.BaseLevel) == 0 && MipMapCount > 1)
        {
            // Records mip generation into the same command buffer after the copies, filling every
            // level above 0 from the base level.
            VkUtils.GenerateMipmaps(commandBuffer, ImageEx.AllocationInfo);
        }
    }

    /// <summary>
    /// Uploads bytes supplied by the caller into this image through the caller's command buffer;
    /// mipSizes holds one entry per supplied level, and explicitLayer is passed on unchanged,
    /// defaulting to -1.
    /// </summary>
    public void UploadData(StagingPool stagingPool, CommandBuffer commandBuffer, Span<byte> rawData,
        int[] mipSizes, int explicitLayer = -1)
    {
        lock (_allocator)
        {
            var stagingBuffer = stagingPool.AddStagingBuffer(rawData);
            VkUtils.UploadBufferToImage(commandBuffer, stagingBuffer.VkBuffer, ImageEx.AllocationInfo, mipSizes, explicitLayer);
        }

        // A single size means only the base level was supplied, so the remaining levels are
        // generated when the image has more.
        if (mipSizes.Length == 1 && MipMapCount > 1)
        {
            VkUtils.GenerateMipmaps(commandBuffer, ImageEx.AllocationInfo);
        }
    }

    /// <summary>
    /// Defaults to a 2D image, with an array view when there is more than one layer, and refines
    /// that by depth and then by the cube flag.
    /// </summary>
    public static void GetImageAndViewTypes(in TextureDescriptor descriptor, out int layerNum,
        out VkImageCreateFlags createFlags, out VkImageType imageType, out VkImageViewType imageViewType)
    {
        layerNum = descriptor.ArrayLayers;

        var type = VkImageType.Image2D;
        var viewType = descriptor.ArrayLayers > 1
            ? VkImageViewType.Image2DArray
            : VkImageViewType.Image2D;

        // A depth above 1 switches both the image and the view to 3D, whatever ArrayLayers says.
        if (descriptor.Depth > 1)
        {
            viewType = VkImageViewType.Image3D;
            type = VkImageType.Image3D;
        }

        createFlags = VkImageCreateFlags.None;
        // Cube maps need six faces per layer, so 2 cube layers become 12 image layers with a
        // cube-array view. This check runs last, so it replaces the view type chosen above.
        if (descriptor.IsCubeMap)
        {
            createFlags |= VkImageCreateFlags.CubeCompatible;
            layerNum *= 6;
            viewType = descriptor.ArrayLayers > 1
                ? VkImageViewType.ImageCubeArray
                : VkImageViewType.ImageCube;
        }

        imageType = type;
        imageViewType = viewType;
    }

    /// <summary>
    /// For example, 1024x512 gives floor(log2 1024) + 1 = 11, and 1000x1 gives floor(9.97) + 1 =
    /// 10.
    /// </summary>
    public static int CalculateMaxMipLevels(int width, int height)
    {
        var largest = Math.Max(width, height);
        return (int)Math.Floor(Math.Log2(largest)) + 1;
    }

    /// <summary>
    /// Depth is ignored, so a 3D extent gets a mip count from its width and height only.
    /// </summary>
    public static int CalculateMaxMipLevels(VkExtent3D extent)
    {
        return CalculateMaxMipLevels(extent.Width, extent.Height);
    }
}
