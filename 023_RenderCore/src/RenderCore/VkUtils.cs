/*
 * Static helpers that record Vulkan work for moving data onto the GPU and releasing it afterwards.
 * CPU bytes are written into a mapped staging buffer, either directly or through
 * StageTextureRegionsToBuffer, which can resample texture blocks by a scale factor. The upload
 * methods then record buffer-to-buffer or buffer-to-image copies on a command buffer. Image
 * uploads are bracketed by two private barriers that move every mip level and layer into
 * TransferDstOptimal and then into ShaderReadOnlyOptimal, and GenerateMipmaps expects the image to
 * already be in that final layout. None of these methods submits or waits; the shown code only
 * records commands.
 */
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.Pointers.Extensions;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.TextureApi;
using Math = System.Math;
using Ellatix.TextureApi.Abstractions;
using CommunityToolkit.HighPerformance;
using MathF = System.MathF;

namespace RenderCore;

public static class VkUtils
{
    public const VulkanHelpers.Api ApiVersion = VulkanHelpers.Api.V1_4;
    
    /// <summary>
    /// A plain numeric cast, so it is correct only while each TextureFormat value equals the
    /// matching VkFormat value.
    /// </summary>
    public static VkFormat ToVkFormat(this TextureFormat textureFormat) => (VkFormat)textureFormat;

    /// <summary>
    /// Releases a buffer either to the partitioner it was carved from or to the allocator that
    /// created it. A partitioned buffer is returned only when its partitioner is an
    /// IRecycleBufferPartitioner; any other partitioner leads to nothing being freed. The allocator
    /// branch is reached only when there is no partitioner.
    /// </summary>
    public static void FreePartitionOrBuffer(this BufferPartitionInfo buffer)
    {
        if (buffer.Partitioner != null)
        {
            if (buffer.Partitioner is IRecycleBufferPartitioner allocator)
                allocator.FreePartition(ref buffer);
        }
        else if (buffer.BufferInfo.AllocationInfo.Allocator is IBufferAllocator allocator)
                allocator.FreeAllocation(ref buffer.BufferInfo);
    }

    /// <summary>
    /// Follows the same split as FreePartitionOrBuffer for images. In the non-partitioned branch
    /// the image memory is freed and the view is disposed. A partitioned view is handed back to its
    /// partitioner as a whole, and its view is left for that partitioner to handle.
    /// </summary>
    public static void FreePartitionOrImage(this ImageViewPartitionInfo image)
    {
        if (image.Partitioner != null)
        {
            if (image.Partitioner is IRecycleImageViewPartitioner allocator)
                allocator.FreePartition(ref image);
        }
        else
        {
            if (image.Image.AllocationInfo.Allocator is { } allocator)
            {
                allocator.FreeAllocation(in image.Image.AllocationInfo);
                image.ImageView.Dispose();
            }
        }
    }

    /// <summary>
    /// Builds the Vulkan buffer description from the Buffer* fields of the combined create info.
    /// GetBufferAllocInfo takes the Alloc* fields, so one BufferEx.CreateInfo supplies both the
    /// buffer and its memory request.
    /// </summary>
    public static unsafe VkBufferCreateInfo GetBufferCreateInfo(this BufferEx.CreateInfo createInfo)
    {
        VkBufferCreateInfo allocationCreateInfo = new ()
        {
            Flags = createInfo.BufferFlags,
            Size = createInfo.BufferSize,
            Usage = createInfo.BufferUsage,
            SharingMode = createInfo.BufferSharingMode,
            QueueFamilyIndexCount = createInfo.BufferQueueFamilyIndexCount,
            QueueFamilyIndices = createInfo.BufferQueueFamilyIndices
        };
        return allocationCreateInfo;
    }

    /// <summary>
    /// Note that Next is read from the nested AllocationInfo rather than from a top-level Alloc*
    /// field.
    /// </summary>
    public static AllocationInfo.CreateInfo GetBufferAllocInfo(this BufferEx.CreateInfo createInfo)
    {
        AllocationInfo.CreateInfo allocationInfo = new()
        {
            Preference = createInfo.AllocPreference,
            PreferredProperties = createInfo.AllocPreferredProperties,
            Priority = createInfo.AllocPriority,
            RequiredProperties = createInfo.AllocRequiredProperties,
            Next = createInfo.AllocationInfo.Next
        };
        return allocationInfo;
    }

    /// <summary>
    /// Only records the copy and does not submit it. The staging buffer comes from stagingPool, so
    /// its lifetime is tied to that pool. The command buffer must stay unsubmitted or pending until
    /// the pool's buffers can be reused.
    /// </summary>
    public static void StageAndUploadToBuffer(
        StagingPool stagingPool, 
        VkBuffer targetBuffer, 
        ByteSize targetOffset, 
        Span<byte> src, 
        CommandBuffer commandBuffer = default)
    {
        // A default (null) command buffer means the pool supplies one. The recorded copy then
        // lives in the pool's command buffer, not the caller's.
        if (commandBuffer.IsNull()) commandBuffer = stagingPool.NextCommandBuffer();
        // The staging buffer is sized to the source span; for example, 300 bytes of src request a
        // 300-byte staging buffer.
        BufferEx stagingBuffer = stagingPool.AddStagingBuffer(ByteSize.Of<byte>(src));
        // The mapping is disposed before the copy is recorded, so the CPU write is finished when
        // the GPU copy is set up.
        using (var mappedStagingBuffer = stagingBuffer.Map())
        {
            src.CopyTo(mappedStagingBuffer.AsSpan());
        }

        commandBuffer.CopyBuffer(
            stagingBuffer.VkBuffer, 
            targetBuffer,
            new VkBufferCopy
            {
                Size = stagingBuffer.BufferSize,
                DstOffset = targetOffset,
                SrcOffset = ByteSize.Zero
            });
    }
    
    /// <summary>
    /// Reinterprets the typed span as bytes without a per-element loop. For example, 10 floats
    /// become 40 bytes, and those 40 bytes are uploaded at targetOffset.
    /// </summary>
    public static void StageAndUploadToBuffer<T>(
        StagingPool stagingPool, 
        VkBuffer targetBuffer, 
        ByteSize targetOffset, 
        Span<T> srcData, 
        CommandBuffer commandBuffer = default)
        where T : unmanaged
    {
        StageAndUploadToBuffer(stagingPool, targetBuffer, targetOffset, 
            srcData.AsBytes(), 
            commandBuffer);
    }

    /// <summary>
    /// Fills an already allocated staging buffer from raw texture memory. The caller must ensure
    /// that every region's source range lies inside sourceData. They must also ensure every
    /// destination range, after any scaling, fits inside targetBuffer.
    /// </summary>
    public static unsafe void StageTextureRegionsToBuffer(
        byte* sourceData, 
        BufferEx targetBuffer,
        IEnumerable<StagingRegion> regionsToStage,
        float scaleFactor)
    {
        using (var mappedStagingBuffer = targetBuffer.Map())
        {
            byte* destPointer = mappedStagingBuffer.AsSpan().AsPointer();
            // The comparison against float.Epsilon only passes when scaleFactor is essentially
            // exactly 1. In that case regions are copied byte for byte; any other factor takes the
            // block-resampling path.
            if (Math.Abs(scaleFactor - 1f) < float.Epsilon)
            {
                StageRegions(sourceData, regionsToStage, destPointer);
            }
            else
            {
                StageRegionsWithScaling(sourceData, destPointer, regionsToStage, scaleFactor); 
            }
        }
    }

    /// <summary>
    /// Nearest-neighbour resampling in units of whole blocks, so compressed formats keep their
    /// blocks intact. Destination rows are packed tightly at the scaled width, with no padding
    /// between them.
    /// </summary>
    private static unsafe void StageRegionsWithScaling(byte* source, byte* destination, 
        IEnumerable<StagingRegion> regionsToStage,
        float scaleFactor)
    {
        // Scaling conceptually down the image:
        // source[1, 1] = destination[0.5, 0.5]
        // source[2, 2] = destination[1, 1]
        // scaledDownValue = sourceValue * scaleFactor;
        // Conceptually, scaleFactor goes from 0.5 to 1
        
        // Scaling conceptually up the image (normal image mipmapping):
        // destination[1, 1] = source[0.5, 0.5] 
        // destination[2, 2] = source[1, 1]
        // scaledDownValue = sourceValue * (1 / scaleFactor)
        // Conceptually, scaleFactor goes from 1 to 2
        float inverseScale = 1f / scaleFactor;
        
        foreach (StagingRegion region in regionsToStage)
        {
            byte* sourcePtr = source + region.SourceStartOffset;
            byte* destPtr = destination + region.DestinationOffset;

            // How many rows do we scale-copy
            ByteSize numberOfRows = region.SizeInBytes / region.RowPitch;
            // Worked example with scaleFactor 0.5, 4 rows and 8 blocks per row: this gives 2
            // destination rows of 4 blocks each. Ceiling keeps at least one row or block for any
            // positive count.
            int scaledNumberOfRows = (int)MathF.Ceiling((ulong)numberOfRows * scaleFactor);
            // How many block do we scale-copy on a row
            int scaledRowWidthInBlocks = (int)MathF.Ceiling(region.RowWidthInBlocks * scaleFactor);

            ByteSize sourceRowPitch = region.RowPitch;
            ByteSize scaledRowPitch = scaledRowWidthInBlocks * region.BlockSizeBytes;
            
            for (int cpyRowIdx = 0; cpyRowIdx < scaledNumberOfRows; cpyRowIdx++)
            {
                // Each destination row maps back to row cpyRowIdx / scaleFactor, truncated and
                // clamped to the last source row. With scaleFactor 0.5, destination row 1 reads
                // source row 2. With scaleFactor 2 over 4 source rows, destination row 7 maps to
                // 3.5, which truncates to row 3.
                int sourceRowIdx = (int)Math.Min((float)(ulong)(numberOfRows - 1), cpyRowIdx * inverseScale);
                
                byte* sourceRow = sourcePtr + sourceRowIdx * sourceRowPitch;
                byte* destRow = destPtr + cpyRowIdx * scaledRowPitch;

                for (int cpyBlockIdx = 0; cpyBlockIdx < scaledRowWidthInBlocks; cpyBlockIdx++)
                {
                    // Blocks are chosen in the same way as rows. With scaleFactor 0.5, destination
                    // block 3 reads source block 6, and the clamp keeps upscaled indices at or
                    // below RowWidthInBlocks - 1.
                    int sourceBlockIdx = Math.Min(region.RowWidthInBlocks - 1, (int)(cpyBlockIdx * inverseScale));

                    byte* sourceBlock = sourceRow + sourceBlockIdx * region.BlockSizeBytes;
                    byte* destBlock = destRow + cpyBlockIdx * region.BlockSizeBytes;
                    System.Runtime.InteropServices.NativeMemory.Copy(sourceBlock, destBlock, (nuint)region.BlockSizeBytes);
                }
            }
        }
    }

    /// <summary>
    /// Copies each region verbatim, keeping its source row pitch. Regions are independent of each
    /// other, so their order does not matter unless destination ranges overlap.
    /// </summary>
    private static unsafe void StageRegions(byte* sourceData, IEnumerable<StagingRegion> regionsToStage, byte* bufferStart)
    {
        foreach (StagingRegion stagingRegion in regionsToStage)
        {
            Ptr source = sourceData + stagingRegion.SourceStartOffset;
            Ptr destination = bufferStart + stagingRegion.DestinationOffset;
            Mem.Copy(source, destination, stagingRegion.SizeInBytes);
        }
    }

    /// <summary>
    /// Records one copy per upload region between the two layout barriers. Because the first
    /// barrier starts from Undefined, any level or layer that no region covers is left with
    /// undefined contents.
    /// </summary>
    public static void UploadBufferRegionsToImage(
        CommandBuffer commandBuffer,
        BufferEx stagingBuffer,
        in ImageAllocationInfo targetImage,
        List<UploadRegion> uploadRegions)
    {
        VkImageSubresourceRange subresourceRange = new VkImageSubresourceRange
        {
            BaseMipLevel = 0,
            BaseArrayLayer = 0,
            AspectMask = VkImageAspectFlags.Color,
            LayerCount = targetImage.ArrayLayers,
            LevelCount = targetImage.MipLevels
        };
        VkImage image = targetImage.Image;
        TransitionPipelineForUpload(commandBuffer, targetImage, image);

        // We do include offsets since the offsets from staging regions already include them for the whole image.
        Span<VkBufferImageCopy> regions = stackalloc VkBufferImageCopy[uploadRegions.Count];
        int arrayStart = subresourceRange.BaseArrayLayer;
        int i = 0;
        var extent = targetImage.Extent;
        // imageOffset stays at its default, so every shifted offset below is zero. Each region is
        // therefore written from the origin of its mip level.
        var imageOffset = new VkOffset3D();
        foreach (UploadRegion uploadRegion in uploadRegions)
        {
            regions[i++] = new VkBufferImageCopy
            {
                BufferOffset = uploadRegion.BufferOffset,
                ImageSubresource = new VkImageSubresourceLayers()
                {
                    AspectMask = subresourceRange.AspectMask,
                    MipLevel = uploadRegion.BaseLevel,
                    BaseArrayLayer = uploadRegion.BaseLayer + arrayStart,
                    LayerCount = uploadRegion.LayerCount
                },
                ImageOffset = new (Math.Max(0, imageOffset.X >> uploadRegion.BaseLevel), Math.Max(0, imageOffset.Y >> uploadRegion.BaseLevel), Math.Max(0, imageOffset.Z >> uploadRegion.BaseLevel)),
                ImageExtent = new (Math.Max(1, extent.Width >> uploadRegion.BaseLevel), Math.Max(1, extent.Height >> uploadRegion.BaseLevel), Math.Max(1, extent.Depth >> uploadRegion.BaseLevel))
            };
        }

        commandBuffer.CopyBufferToImage(stagingBuffer.VkBuffer, image, 
            VkImageLayout.TransferDstOptimal, regions);
        
        TransitionPipelineFromUpload(commandBuffer, targetImage, image);
    }

    /// <param name="mipBufferSizes">Sizes of each mip level, not including possible padding</param>
    /// <param name="explicitLayer">Specify a layer to always upload this TO a specific layer in the image</param>
    public static void UploadBufferToImage(CommandBuffer commandBuffer,
        in VkBuffer sourceBuffer,
        in ImageAllocationInfo targetImage,
        in Span<int> mipBufferSizes,
        int explicitLayer = -1)
    {
        int mipCounts = mipBufferSizes.Length;
        VkImage image = targetImage.Image;
        TransitionPipelineForUpload(commandBuffer, targetImage, image);
        if (mipBufferSizes.Length == 0)
        {
            VkBufferImageCopy region = new VkBufferImageCopy
            {
                ImageSubresource = new VkImageSubresourceLayers
                {
                    AspectMask = VkImageAspectFlags.Color,
                    MipLevel = 0,
                    BaseArrayLayer = explicitLayer == -1 ? 0 : explicitLayer,
                    LayerCount = explicitLayer == -1 ? targetImage.ArrayLayers : 1,
                },
                ImageExtent = targetImage.Extent
            };
            commandBuffer.CopyBufferToImage(sourceBuffer, image, VkImageLayout.TransferDstOptimal, region);
        }
        else
        {
            // There is one region per layer per level, indexed layer-major so that each layer's
            // mips are adjacent in the array.
            Span<VkBufferImageCopy> bufferCopyRegions = stackalloc VkBufferImageCopy[targetImage.ArrayLayers * mipCounts];
            int i = 0;
            ByteSize offset = ByteSize.Zero;
            for (int layer = 0; layer < targetImage.ArrayLayers; layer++)
            {
                var extent = targetImage.Extent;
                VkOffset3D currentOffset = new VkOffset3D();
                // Offsets accumulate across layers as well as levels. For example, with 2 layers
                // and sizes [64, 16, 4], layer 1 level 0 starts at 84 and layer 1 level 2 starts
                // at 164.
                for (int level = 0; level < mipCounts; level++)
                {
                    bufferCopyRegions[layer * mipCounts + level] = new VkBufferImageCopy
                    {
                        BufferOffset = offset,
                        ImageSubresource = new VkImageSubresourceLayers
                        {
                            AspectMask = VkImageAspectFlags.Color,
                            MipLevel = level,
                            BaseArrayLayer = layer + i,
                            LayerCount = 1,
                        },
                        ImageOffset = currentOffset,
                        ImageExtent = extent
                    };
                    // Integer halving with a floor of 1 follows the Vulkan mip-size rule. For
                    // example, 5x3x1 goes to 2x1x1 and then to 1x1x1.
                    extent.Width = Math.Max(1, extent.Width / 2);
                    extent.Height = Math.Max(1, extent.Height / 2);
                    extent.Depth = Math.Max(1, extent.Depth / 2);
                    currentOffset.X = Math.Max(0, currentOffset.X / 2);
                    currentOffset.Y = Math.Max(0, currentOffset.Y / 2);
                    currentOffset.Z = Math.Max(0, currentOffset.Z / 2);
                    offset += mipBufferSizes[level];
                }
            }
            
            commandBuffer.CopyBufferToImage(sourceBuffer, image,
                VkImageLayout.TransferDstOptimal,
                regions: bufferCopyRegions);
        }
        TransitionPipelineFromUpload(commandBuffer, targetImage, image);
    }

    /// <summary>
    /// Makes transfer writes visible to fragment-shader reads and leaves every level and layer in
    /// ShaderReadOnlyOptimal. This is the layout GenerateMipmaps requires at its start.
    /// </summary>
    private static void TransitionPipelineFromUpload(
        CommandBuffer commandBuffer, 
        in ImageAllocationInfo targetImage, 
        VkImage image)
    {
        commandBuffer.PipelineBarrier(VkPipelineStageFlags.Transfer,
            VkPipelineStageFlags.FragmentShader,
            VkDependencyFlags.None,
            imageMemoryBarriers: new VkImageMemoryBarrier[]
            {
                new VkImageMemoryBarrier
                {
                    SrcAccessMask = VkAccessFlags.TransferWrite,
                    DstAccessMask = VkAccessFlags.ShaderRead,
                    OldLayout = VkImageLayout.TransferDstOptimal,
                    NewLayout = VkImageLayout.ShaderReadOnlyOptimal,
                    SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    Image = image,
                    SubresourceRange = {
                        AspectMask = VkImageAspectFlags.Color,
                        BaseMipLevel = 0,
                        LevelCount = targetImage.MipLevels,
                        BaseArrayLayer = 0,
                        LayerCount = targetImage.ArrayLayers
                    }
                }
            });
    }
    
    /// <summary>
    /// Moves every level and layer from Undefined to TransferDstOptimal before copies are recorded.
    /// Using Undefined lets the driver discard existing contents, which is acceptable because the
    /// upload overwrites them.
    /// </summary>
    private static void TransitionPipelineForUpload(
        CommandBuffer commandBuffer, 
        in ImageAllocationInfo targetImage,
        VkImage image)
    {
        commandBuffer.PipelineBarrier(VkPipelineStageFlags.FragmentShader,
            VkPipelineStageFlags.Transfer,
            VkDependencyFlags.None,
            imageMemoryBarriers: new VkImageMemoryBarrier[]
            {
                new VkImageMemoryBarrier
                {
                    SrcAccessMask = VkAccessFlags.None,
                    DstAccessMask = VkAccessFlags.TransferWrite,
                    OldLayout = VkImageLayout.Undefined,
                    NewLayout = VkImageLayout.TransferDstOptimal,
                    SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    Image = image,
                    SubresourceRange = {
                        AspectMask = VkImageAspectFlags.Color,
                        BaseMipLevel = 0,
                        LevelCount = targetImage.MipLevels,
                        BaseArrayLayer = 0,
                        LayerCount = targetImage.ArrayLayers
                    }
                }
            });
    }

    /// <summary>
    /// Precondition: every level and layer must be in ShaderReadOnlyOptimal, as UploadBufferToImage
    /// and UploadBufferRegionsToImage leave it, and level 0 must hold valid data. Linear blits also
    /// require the image format to support filtered blitting. With MipLevels equal to 1 the loop is
    /// skipped, and level 0 simply moves out of ShaderReadOnlyOptimal and back.
    /// </summary>
    public static void GenerateMipmaps(
        CommandBuffer commandBuffer, 
        in ImageAllocationInfo targetImage)
    {
        int mipCounts = targetImage.MipLevels;
        VkImage image = targetImage.Image;
        
        // All levels become TransferSrcOptimal here. Level 0 is the first blit source, and the
        // later levels are re-transitioned from Undefined just before they are written.
        commandBuffer.PipelineBarrier(VkPipelineStageFlags.BottomOfPipe, VkPipelineStageFlags.Transfer, VkDependencyFlags.None,
            imageMemoryBarriers:
            [
                new VkImageMemoryBarrier
                {
                    SrcAccessMask = VkAccessFlags.None,
                    DstAccessMask = VkAccessFlags.TransferRead,
                    OldLayout = VkImageLayout.ShaderReadOnlyOptimal,
                    NewLayout = VkImageLayout.TransferSrcOptimal,
                    SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    Image = image,
                    SubresourceRange =
                    {
                        AspectMask = VkImageAspectFlags.Color,
                        BaseMipLevel = 0,
                        LevelCount = mipCounts,
                        BaseArrayLayer = 0,
                        LayerCount = targetImage.ArrayLayers,
                    }
                }
            ]);

        var extent = targetImage.Extent;
        // Each level is built from the one before it, so the loop must run in order. After each
        // blit, the new level is moved to TransferSrcOptimal so it can serve as the source on the
        // next pass. Every array layer is blitted and moved together.
        for (int i = 1; i < mipCounts; i++) {
            VkImageBlit blit = new VkImageBlit {
                SrcSubresource = {
                    AspectMask = VkImageAspectFlags.Color,
                    LayerCount = targetImage.ArrayLayers,
                    MipLevel = i - 1
                },
                DstSubresource = {
                    AspectMask = VkImageAspectFlags.Color,
                    LayerCount = targetImage.ArrayLayers,
                    MipLevel = i
                }
            };
            // The second offset marks the far corner of the region, so each blit spans a full
            // level. For example, an extent of 256x128x1 at i = 8 blits 2x1x1 down to 1x1x1,
            // because 128 >> 8 is 0 and is clamped to 1.
            blit.SrcOffsets[1] = new VkOffset3D {
                X = Math.Max(extent.Width >> (i - 1), 1),
                Y = Math.Max(extent.Height >> (i - 1), 1),
                Z = Math.Max(extent.Depth >> (i - 1), 1)
            };
            blit.DstOffsets[1] = new VkOffset3D {
                X = Math.Max(extent.Width >> i, 1),
                Y = Math.Max(extent.Height >> i, 1),
                Z = Math.Max(extent.Depth >> i, 1)
            };

            VkImageSubresourceRange mipSubRange = new VkImageSubresourceRange
            {
                AspectMask = VkImageAspectFlags.Color,
                BaseMipLevel = i,
                LayerCount = targetImage.ArrayLayers,
                LevelCount = 1
            };
            // Discards the old contents of level i so that it can be a blit target. The previous
            // blit's write barrier already made level i-1 readable.
            commandBuffer.PipelineBarrier(VkPipelineStageFlags.Transfer, VkPipelineStageFlags.Transfer, VkDependencyFlags.None,
                imageMemoryBarriers: new VkImageMemoryBarrier[]
                {
                    new VkImageMemoryBarrier
                    {
                        SrcAccessMask = VkAccessFlags.None,
                        DstAccessMask = VkAccessFlags.TransferWrite,
                        OldLayout = VkImageLayout.Undefined,
                        NewLayout = VkImageLayout.TransferDstOptimal,
                        SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                        DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                        Image = image,
                        SubresourceRange =  mipSubRange
                    }
                });

            commandBuffer.BlitImage(
                image, VkImageLayout.TransferSrcOptimal,
                image, VkImageLayout.TransferDstOptimal,
                regions: [blit],
                filter: VkFilter.Linear
            );

            // Level i becomes readable as the source for iteration i + 1. This is why the loop's
            // order must not change.
            commandBuffer.PipelineBarrier(VkPipelineStageFlags.Transfer, VkPipelineStageFlags.Transfer, VkDependencyFlags.None,
                imageMemoryBarriers: new VkImageMemoryBarrier[]
                {
                    new VkImageMemoryBarrier
                    {
                        SrcAccessMask = VkAccessFlags.TransferWrite,
                        DstAccessMask = VkAccessFlags.TransferRead,
                        OldLayout = VkImageLayout.TransferDstOptimal,
                        NewLayout = VkImageLayout.TransferSrcOptimal,
                        SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                        DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                        Image = image,
                        SubresourceRange =  mipSubRange
                    }
                });
        }

        // Transition the whole resource to a single layout
        commandBuffer.PipelineBarrier(VkPipelineStageFlags.Transfer, VkPipelineStageFlags.FragmentShader, VkDependencyFlags.None,
            imageMemoryBarriers:
            [
                new VkImageMemoryBarrier
                {
                    // After the loop every level, including the last one, is in
                    // TransferSrcOptimal, so a single barrier from that layout covers the whole
                    // image.
                    SrcAccessMask = VkAccessFlags.TransferRead,
                    DstAccessMask = VkAccessFlags.ShaderRead,
                    OldLayout = VkImageLayout.TransferSrcOptimal,
                    NewLayout = VkImageLayout.ShaderReadOnlyOptimal,
                    SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    Image = image,
                    SubresourceRange =
                    {
                        AspectMask = VkImageAspectFlags.Color,
                        BaseMipLevel = 0,
                        LevelCount = mipCounts,
                        BaseArrayLayer = 0,
                        LayerCount = targetImage.ArrayLayers,
                    }
                }
            ]);
    }
}
