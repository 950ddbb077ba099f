/*
 * Owns one descriptor set that exposes a large array of sampled images at binding 0 and up to 16
 * samplers at binding 1, so shaders can pick textures and samplers by integer index. Both bindings
 * are partially bound and update-after-bind, so slots can be rewritten while the set is in use.
 * Texture slot indices come from a free-list pool: AddTexture takes a slot and writes the view,
 * SetTexture overwrites an existing slot, and FreeTexture points the slot back at a 1x1 fallback
 * texture before releasing the index. Sampler slots are handed out in order and never released.
 * The constructor builds the pool, layout and set, then registers the fallback texture and a
 * linear clamped sampler, so TextureCount includes that fallback.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Ellatix;
using Ellatix.Collections;
using Ellatix.Numerics;
using Ellatix.Pointers.Extensions;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.VulkanApi.Vma;
using Core;
using DORDEREN;
using static Ellatix.VulkanApi.Abstractions.CommandBufferExtensions;
using static Ellatix.VulkanApi.Abstractions.Presets.Sampler;
using static Ellatix.VulkanApi.VkDeviceExtensions;
using static Ellatix.VulkanApi.VkInstanceExtensions;
using static RenderCore.Systems.BindlessTextureLibrary;

namespace RenderCore.Systems;

public class BindlessTextureLibrary : IDisposable, IDescriptorSetWrapper, IDescriptorSetLayoutWrapper
{
    /// <summary>
    /// Binding numbers must match the layout bindings built in the constructor and the binding
    /// indices the shaders declare.
    /// </summary>
    private const int BindingTex = 0;
    private const int BindingSampler = 1;
    /// <summary>
    /// Also sizes the pool's sampler entry, so the layout and the pool always agree on the sampler
    /// count.
    /// </summary>
    private const int MaxSamplers = 16;

    public readonly int MaxTextures;

    private readonly IVulkanContext _deviceCtx;
    private readonly DescriptorPoolEx _descriptorPool;
    /// <summary>
    /// Hands out and recycles indices into the texture array, so the capacity matches maxTextures.
    /// </summary>
    private readonly FreeListIndexPool _freeList;
    private readonly SimpleVkTexture _emptyTexture;
    private readonly VkSampler _emptySampler;
    /// <summary>
    /// Serialises the texture add, set and free paths so that index allocation, the descriptor
    /// write and the count change happen together.
    /// </summary>
    private object _lockObj = new();
    
    public readonly DescriptorSetLayoutEx DescriptorSetLayout;
    public readonly VkDescriptorSet DescriptorSet;

    VkDescriptorSetLayout IDescriptorSetLayoutWrapper.DescriptorSetLayout => DescriptorSetLayout;
    VkDescriptorSet IDescriptorSetWrapper.DescriptorSet => DescriptorSet;
    ByteSize? IDescriptorSetWrapper.DescriptorDynamicOffset => null;

    public int TextureCount => _textureCount;
    
    public unsafe BindlessTextureLibrary(IVulkanContext ctx, int maxTextures, VkShaderStageFlags forceShaderStages)
    {
        _deviceCtx = ctx;
        MaxTextures = maxTextures;
        _freeList = new FreeListIndexPool(maxTextures);

        // The pool holds exactly one set, and its per-type counts equal the layout's descriptor
        // counts. The UpdateAfterBind flag is required because the layout below is created with
        // UpdateAfterBindPool.
        var poolInfo = new DescriptorPoolEx.CreateInfo
        {
            MaxSets = 1,
            PoolSizes =
            [
                new VkDescriptorPoolSize
                {
                    Type = VkDescriptorType.SampledImage,
                    DescriptorCount = maxTextures
                },
                new VkDescriptorPoolSize
                {
                    Type = VkDescriptorType.Sampler,
                    DescriptorCount = MaxSamplers
                }
            ],
            Flags = VkDescriptorPoolCreateFlags.UpdateAfterBind,
        };
        _descriptorPool = _deviceCtx.Device.CreateDescriptorPool(poolInfo);
        
        // Determine which stages we support for the bindless texture array
        var features = ctx.Device.PhysicalDevice.GetFeatures();
        // Vertex, fragment and compute are always enabled. Tessellation stages are added only when
        // the device reports the feature, and forceShaderStages is OR-ed on top. For example,
        // forcing Geometry on a device without tessellation gives
        // Vertex|Fragment|Compute|Geometry.
        var defaultStages = VkShaderStageFlags.Vertex
                          | VkShaderStageFlags.Fragment
                          | VkShaderStageFlags.Compute;
        if(features.TessellationShader)
           defaultStages |= VkShaderStageFlags.TessellationControl | VkShaderStageFlags.TessellationEvaluation;
        var supportedStages = forceShaderStages | defaultStages;
        
        // Bindless texture array layout
        var layoutBindings = new VkDescriptorSetLayoutBinding[2]
        {
            new()
            {
                Binding = BindingTex,
                DescriptorType = VkDescriptorType.SampledImage,
                DescriptorCount = maxTextures,
                StageFlags = supportedStages
            },
            new()
            {
                Binding = BindingSampler,
                DescriptorType = VkDescriptorType.Sampler,
                DescriptorCount = MaxSamplers,
                StageFlags = supportedStages
            }
        };

        // One flag entry per binding, in the same order as layoutBindings. PartiallyBound lets
        // unused array slots stay unwritten, and UpdateAfterBind allows writes while the set is
        // bound.
        Span<VkDescriptorBindingFlags> bindingFlags =
        [
            VkDescriptorBindingFlags.PartiallyBound | VkDescriptorBindingFlags.UpdateAfterBind,
            VkDescriptorBindingFlags.PartiallyBound | VkDescriptorBindingFlags.UpdateAfterBind,
        ];

        var bindingFlagsCreateInfo = new VkDescriptorSetLayoutBindingFlagsCreateInfo
        {
            BindingFlags = bindingFlags.AsPointer(),
            BindingCount = bindingFlags.Length,
        };

        // Next and the binding-flags pointer point at locals of this constructor, so the layout
        // has to be created here, while those locals are still live.
        var layoutInfo = new DescriptorSetLayoutEx.CreateInfo
        {
            Bindings = layoutBindings[..],
            Flags = VkDescriptorSetLayoutCreateFlags.UpdateAfterBindPool,
            Next = &bindingFlagsCreateInfo,
        };

        DescriptorSetLayout = _deviceCtx.Device.CreateDescriptorSetLayout(layoutInfo);
        DescriptorSet = _deviceCtx.Device.AllocateDescriptorSet(_descriptorPool, DescriptorSetLayout);
        
        // The staging pool is disposed when the constructor returns, so the fallback upload must
        // be recorded before then.
        using var initPool = ImGuiPlanet.CreateStagingPool(ctx, 1, VkCommandBufferLevel.Primary);
        
        // Create empty texture
        _emptyTexture = new SimpleVkTexture("Empty color texture", ctx.Allocator, 1, 1, 1,
            VkFormat.R8G8B8A8Unorm, 1, 1, false,
            VkImageUsageFlags.TransferSrc | VkImageUsageFlags.TransferDst | VkImageUsageFlags.Sampled);

        // Upload the empty texture
        var cmdBuffer = initPool.NextCommandBuffer();
        cmdBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
        // Records the upload of a single RGBA8 pixel with every channel at 255 between Begin and
        // End.
        _emptyTexture.UploadData(initPool, cmdBuffer, [255, 255, 255, 255], [4]);
        cmdBuffer.End();
        
        // The fallback goes through the normal AddTexture path, so it occupies a free-list slot
        // and counts toward TextureCount.
        AddTexture(_emptyTexture.ImageView);

        var samplerCreateInfo = SamplerLinearClamped;
        // A high MaxLod keeps the sampler from clamping away any mip level of the textures sampled
        // with it.
        samplerCreateInfo.MaxLod = 1000;
        _emptySampler = _deviceCtx.Device.CreateSampler(ref samplerCreateInfo);
        
        // Bind the empty sampler
        BindSampler(_emptySampler);
    }

    private int _samplerCount;
    private int _textureCount;

    /// <summary>
    /// Returns the element index in the sampler binding. Indices grow by one per call and are never
    /// reused. The counter is incremented before the range check, so once the limit is passed every
    /// later call also throws.
    /// </summary>
    public unsafe int BindSampler(VkSampler sampler)
    {
        var bindingId = _samplerCount++;
        if (bindingId >= MaxSamplers)
            throw new InvalidOperationException("Exceeded maximum number of samplers");
        
        var samplerInfo = new VkDescriptorImageInfo
        {
            Sampler = sampler
        };

        var write = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.Sampler,
            DstSet = DescriptorSet,
            DstBinding = BindingSampler,
            DstArrayElement = bindingId,
            DescriptorCount = 1,
            ImageInfo = &samplerInfo,
        };
        
        _deviceCtx.Device.UpdateDescriptorSets([write]);
        return bindingId;
    }
    
    /// <summary>
    /// Returns the texture array index that shaders use for this view. The layout argument is
    /// stored in the descriptor, so the image must be in that layout whenever it is sampled.
    /// </summary>
    public unsafe int AddTexture(VkImageView imageView, VkImageLayout layout = VkImageLayout.ShaderReadOnlyOptimal)
    {
        lock(_lockObj)
        {
            var bindingId = _freeList.Add();
            
            var imageInfo = new VkDescriptorImageInfo
            {
                ImageView = imageView,
                ImageLayout = layout
            };

            var write = new VkWriteDescriptorSet
            {
                DescriptorType = VkDescriptorType.SampledImage,
                DstSet = DescriptorSet,
                DstBinding = BindingTex,
                DstArrayElement = bindingId,
                DescriptorCount = 1,
                ImageInfo = &imageInfo,
            };
            
            _deviceCtx.Device.UpdateDescriptorSets([write]);
            _textureCount++;
            return bindingId;
        }
    }

    /// <summary>
    /// Rewrites an existing slot in place without touching the free list or the count. The handle
    /// is not range-checked here, and the layout is always ShaderReadOnlyOptimal.
    /// </summary>
    public unsafe void SetTexture(int handle, VkImageView imageView)
    {
        lock (_lockObj)
        {
            var imageInfo = new VkDescriptorImageInfo
            {
                ImageView = imageView,
                ImageLayout = VkImageLayout.ShaderReadOnlyOptimal
            };

            var write = new VkWriteDescriptorSet
            {
                DescriptorType = VkDescriptorType.SampledImage,
                DstSet = DescriptorSet,
                DstBinding = BindingTex,
                DstArrayElement = handle,
                DescriptorCount = 1,
                ImageInfo = &imageInfo,
            };

            _deviceCtx.Device.UpdateDescriptorSets([write]);
        }
    }

    /// <summary>
    /// Any shader that still indexes the freed handle reads the fallback pixel instead of a view
    /// that may be destroyed. Only after that is the index returned to the free list for reuse.
    /// </summary>
    public unsafe void FreeTexture(int handle)
    {
        lock(_lockObj)
        {
            // Set to empty
            var imageInfo = new VkDescriptorImageInfo
            {
                ImageView = _emptyTexture.ImageView,
                Sampler = _emptySampler,
                ImageLayout = VkImageLayout.ShaderReadOnlyOptimal
            };

            var write = new VkWriteDescriptorSet
            {
                DescriptorType = VkDescriptorType.SampledImage,
                DstSet = DescriptorSet,
                DstBinding = BindingTex,
                DstArrayElement = handle,
                DescriptorCount = 1,
                ImageInfo = &imageInfo,
            };
            _deviceCtx.Device.UpdateDescriptorSets([write]);
            
            // Free up list
            _freeList.Remove(handle);
            _textureCount--;
        }
    }

    /// <summary>
    /// Disposing the pool releases the set allocated from it. The layout, fallback texture and
    /// sampler are destroyed separately through the device.
    /// </summary>
    public void Dispose()
    {
        var vkDevice = _deviceCtx.Device;
        _descriptorPool.Dispose();
        DescriptorSetLayout.Dispose();
        _emptyTexture.Dispose();
        vkDevice.DestroySampler(_emptySampler);
        
    }
}
