/*
 * Holds the GPU resources for rendering a thumbnail: a square depth image, three growable device
 * vectors and a descriptor pool with one per-instance set and one per-draw set. The vectors hold
 * indexed indirect draw commands, per-draw texture indices and per-instance model matrices. Each
 * AddDraw call appends one entry to all three vectors in lockstep, so entry n in each vector
 * belongs to the same draw. UpdateDescriptorSets points the sets at the vectors' current buffers
 * and at the sampler, and Dispose releases the vectors, pool, view and image.
 */
using System;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance;
using DORDEREN.Rendering.Thumbnails;

namespace DORDEREN.Rendering.Thumbnails;

public sealed class ThumbnailRenderResources : IDisposable
{
    // This has to be recreated using size if size is ever made variable
    public ImageEx DepthImage;
    public ImageViewEx DepthImageView;

    public DeviceVector DrawCommandVector;
    public DeviceVector PerDrawDataVector;
    public DeviceVector PerInstanceDataVector;

    private readonly Device _device;
    private readonly VkSampler _sampler;
    public ThumbnailRenderResources(Core.Renderer inRenderer, DescriptorSetLayoutEx inPerInstanceLayout, DescriptorSetLayoutEx inPerDrawLayout, VkSampler inSampler, int inSize)
    {
        _device = inRenderer.Device;
        _sampler = inSampler;


        // This is a single-sample, single-mip, device-local depth target of inSize by inSize, used
        // only as a depth attachment, and its contents start undefined.
        DepthImage = ((IImageAllocator)inRenderer.Allocator).CreateImage(new()
        {
            Name = "Thumbnail Depth",
            AllocationInfo = new()
            {
                RequiredProperties = VkMemoryPropertyFlags.DeviceLocal
            },
            ImageType = VkImageType.Image2D,
            ImageFormat = ThumbnailRenderer.DepthFormat,
            ImageExtent = new VkExtent3D(inSize, inSize, 1),
            ImageMipLevels = 1,
            ImageArrayLayers = 1,
            ImageSamples = VkSampleCountFlags.Count1,
            ImageTiling = VkImageTiling.Optimal,
            ImageUsage = VkImageUsageFlags.DepthStencilAttachment,
            ImageSharingMode = VkSharingMode.Exclusive,
            ImageInitialLayout = VkImageLayout.Undefined
        });

        // The view covers only the depth aspect of the single mip and layer.
        DepthImageView = DepthImage.CreateImageView(VkImageViewType.Image2D, new VkImageSubresourceRange
        {
            AspectMask = VkImageAspectFlags.Depth,
            BaseMipLevel = 0,
            LevelCount = 1,
            BaseArrayLayer = 0,
            LayerCount = 1,
        });

        // Each vector's element size is the byte size of the struct it stores, so its element
        // count matches the number of draws added.
        DrawCommandVector = new DeviceVector(ByteSize.Of<VkDrawIndexedIndirectCommand>(), 4);
        PerDrawDataVector = new DeviceVector(ByteSize.Of<ThumbnailPerDrawData>(), 4);
        PerInstanceDataVector = new DeviceVector(ByteSize.Of<PartModel.PerInstanceData>(), 4);

        // The pool is sized exactly for the two sets below: two storage-buffer descriptors, one
        // for binding 0 of each set, and one sampler for binding 1 of the per-draw set.
        DescriptorPool = _device.CreateDescriptorPool(new()
        {
            MaxSets = 2,
            PoolSizes = [
                new VkDescriptorPoolSize
                {
                    Type = VkDescriptorType.StorageBuffer,
                    DescriptorCount = 2
                },
                new VkDescriptorPoolSize
                {
                    Type = VkDescriptorType.Sampler,
                    DescriptorCount = 1
                }
            ]
        });

        PerInstanceDescriptorSet = _device.AllocateDescriptorSet(DescriptorPool, inPerInstanceLayout);
        PerDrawDescriptorSet = _device.AllocateDescriptorSet(DescriptorPool, inPerDrawLayout);
    }

    public unsafe void UpdateDescriptorSets()
    {
        // The write structs take pointers, so the buffer infos are held in locals that stay alive
        // until the update calls return. The infos are read at call time, so the sets reflect
        // whichever buffers the vectors hold at that moment.
        VkDescriptorBufferInfo bufferInfo = PerInstanceDataVector.VkDescriptorBufferInfo;

        _device.UpdateDescriptorSets([new VkWriteDescriptorSet
            {
                DescriptorType = VkDescriptorType.StorageBuffer,
                DstBinding = 0,
                DescriptorCount = 1,
                DstSet = PerInstanceDescriptorSet,
                BufferInfo = &bufferInfo,
            }
        ]);

        var bufferInfo2 = PerDrawDataVector.VkDescriptorBufferInfo;

        // Only the sampler is set, because the descriptor type is a plain sampler and needs no
        // image view.
        VkDescriptorImageInfo imageInfo = new() { Sampler = _sampler };

        _device.UpdateDescriptorSets([
            new()
            {
                DescriptorType = VkDescriptorType.StorageBuffer,
                DstBinding = 0,
                DescriptorCount = 1,
                DstSet = PerDrawDescriptorSet,
                BufferInfo = &bufferInfo2,
            },
            new()
            {
                DescriptorType = VkDescriptorType.Sampler,
                DstBinding = 1,
                DescriptorCount = 1,
                DstSet = PerDrawDescriptorSet,
                ImageInfo = &imageInfo,
            }
        ]);
    }

    /// <summary>
    /// Appends one draw made of a single instance, built from the template's interleaved device
    /// mesh and its material.
    /// </summary>
    public void AddDraw(float4x4 inModelMatrix, PartModelModule.Template inTemplate)
    {
        DeviceMeshInterleaved deviceMesh = inTemplate.Mesh!.DeviceMeshInterleaved;

        // The instance count before adding is this draw's instance index, and it becomes
        // FirstInstance so the draw's single instance points at the entry added next.
        ElementCount setIdx = PerInstanceDataVector.ElementCount;

        PartModel.PerInstanceData instanceData = new()
        {
            ModelMatrix = inModelMatrix,
            StateBitFlag = 0
        };
        PerInstanceDataVector.Add(new Span<PartModel.PerInstanceData>(ref instanceData).AsBytes());

        // The diffuse, normal and PBR maps are required here, while a missing emissive map yields
        // index -1.
        ThumbnailPerDrawData drawData = new()
        {
            DiffuseTextureIndex = inTemplate.Material!.DiffuseReference!.BindlessHandle!,
            NormalTextureIndex = inTemplate.Material!.NormalReference!.BindlessHandle!,
            PbrTextureIndex = inTemplate.Material!.PBRMap!.BindlessHandle!,
            EmissiveTextureIndex = inTemplate.Material?.EmissiveMap?.BindlessHandle ?? -1
        };
        PerDrawDataVector.Add(new Span<ThumbnailPerDrawData>(ref drawData).AsBytes());

        // Byte offsets are converted to element counts: an index offset of 1200 bytes with stride
        // 4 gives FirstIndex 300, and a vertex offset of 3200 bytes with stride 32 gives
        // VertexOffset 100.
        VkDrawIndexedIndirectCommand drawCommand = new()
        {
            FirstIndex = (int)(deviceMesh.IndicesOffset / deviceMesh.IndicesStride),
            IndexCount = deviceMesh.IndexCount,
            FirstInstance = (int)setIdx,
            InstanceCount = 1,
            VertexOffset = (int)(deviceMesh.VerticesOffset / deviceMesh.VertexStride),
        };
        DrawCommandVector.Add(new Span<VkDrawIndexedIndirectCommand>(ref drawCommand).AsBytes());
    }

    /// <summary>
    /// Works the same as the other overload, but for a dynamic-module template.
    /// </summary>
    public void AddDraw(float4x4 inModelMatrix, PartModelDynamicModule.Template inTemplate)
    {
        DeviceMeshInterleaved deviceMesh = inTemplate.Mesh!.DeviceMeshInterleaved;

        ElementCount setIdx = PerInstanceDataVector.ElementCount;

        PartModel.PerInstanceData instanceData = new()
        {
            ModelMatrix = inModelMatrix,
            StateBitFlag = 0
        };
        PerInstanceDataVector.Add(new Span<PartModel.PerInstanceData>(ref instanceData).AsBytes());

        ThumbnailPerDrawData drawData = new()
        {
            DiffuseTextureIndex = inTemplate.Material!.DiffuseReference!.BindlessHandle!,
            NormalTextureIndex = inTemplate.Material!.NormalReference!.BindlessHandle!,
            PbrTextureIndex = inTemplate.Material!.PBRMap!.BindlessHandle!,
            EmissiveTextureIndex = inTemplate.Material?.EmissiveMap?.BindlessHandle ?? -1
        };
        PerDrawDataVector.Add(new Span<ThumbnailPerDrawData>(ref drawData).AsBytes());

        VkDrawIndexedIndirectCommand drawCommand = new()
        {
            FirstIndex = (int)(deviceMesh.IndicesOffset / deviceMesh.IndicesStride),
            IndexCount = deviceMesh.IndexCount,
            FirstInstance = (int)setIdx,
            InstanceCount = 1,
            VertexOffset = (int)(deviceMesh.VerticesOffset / deviceMesh.VertexStride),
        };
        DrawCommandVector.Add(new Span<VkDrawIndexedIndirectCommand>(ref drawCommand).AsBytes());
    }

    public void Dispose()
    {
        // The pool is destroyed instead of its sets being freed one by one, and the view is
        // disposed before the image it refers to.
        DrawCommandVector.Dispose();
        PerDrawDataVector.Dispose();
        PerInstanceDataVector.Dispose();
        _device.DestroyDescriptorPool(DescriptorPool);
        DepthImageView.Dispose();
        DepthImage.Dispose();
    }

    /// <summary>
    /// Both descriptor sets are allocated from this pool in the constructor and are released when
    /// it is destroyed.
    /// </summary>
    public DescriptorPoolEx DescriptorPool;
    public VkDescriptorSet PerInstanceDescriptorSet;
    public VkDescriptorSet PerDrawDescriptorSet;
}
