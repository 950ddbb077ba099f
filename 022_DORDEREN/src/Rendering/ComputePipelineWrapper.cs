/*
 * Builds and owns one compute pipeline together with its own descriptor set. The constructor
 * assigns binding numbers in a fixed order, fills a layout, a one-set pool and the set's writes,
 * then creates a pipeline layout of the global set, this set and any caller layouts. BindPipeline
 * binds the pipeline and those sets in that same order, prepending the global dynamic offset; the
 * generic overload also pushes a constant. Destroy releases the Vulkan objects the constructor
 * created.
 */
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.Numerics;
using Ellatix.Pointers.Extensions;
using Ellatix.ShaderCApi;
using Ellatix.VulkanApi.Abstractions;
using Core;
using RenderCore;

namespace DORDEREN.Rendering;

/// <summary>
/// Each instance holds exactly one descriptor set, allocated once in the constructor and never
/// rewritten, so the resources it points at are fixed for the wrapper's lifetime.
/// </summary>
public class ComputePipelineWrapper
{
    private readonly DescriptorSetLayoutEx _descriptorSetLayout;
    private readonly VkDescriptorSet _descriptorSet;
    private readonly VkPipelineLayout _pipelineLayout;
    private readonly VkPipeline _pipeline;
    private readonly DescriptorPoolEx _descriptorPool;
    private readonly ShaderReference _computeShaderReference;
    /// <summary>
    /// The push-constant stages are taken from the stages argument as given; unlike the bindings,
    /// Compute is not added to them.
    /// </summary>
    private readonly VkShaderStageFlags _pushConstStageFlags;

    public VkPipelineLayout PipelineLayout => _pipelineLayout;

    /// <summary>
    /// Builds the pass's own descriptor set (set 1; set 0 is <see cref="GlobalShaderBindings"/>,
    /// the setLayouts follow from set 2). Its bindings are numbered from 0 in the order of the
    /// parameters and of each list: storage images, depth images (clampSampler), intermediate
    /// images (repeatSampler), point-sampled images (clampSampler), additional views
    /// (repeatSampler), storage buffers, multisampled storage images, multisampled sampled images
    /// (clampSampler), acceleration structures, handle textures (fragmentHandleSampler), then the
    /// dynamic uniform buffers, whose offsets the caller gives first among its own at bind time.
    /// Depth images are read in DepthStencilReadOnlyOptimal, additional views in
    /// ShaderReadOnlyOptimal, every other image in General.
    /// </summary>
    public unsafe ComputePipelineWrapper(
        ReadOnlySpan<IRenderImage> storageImages = default,
        ReadOnlySpan<IRenderImage> depthImages = default,
        ReadOnlySpan<IRenderImage> intermediateImages = default,
        ReadOnlySpan<IRenderImage> pointSampledImages = default,
        ShaderReference compShader = null!,
        ReadOnlySpan<VkDescriptorSetLayout> setLayouts = default,
        ReadOnlySpan<VkPushConstantRange> pushConstantRanges = default,
        int framesInFlight = 1,
        Core.Renderer renderer = null!,
        string debugName = "",
        VkSampler clampSampler = default,
        VkSampler repeatSampler = default,
        VkShaderStageFlags stages = VkShaderStageFlags.Compute,
        ReadOnlySpan<VkImageView> additionalViews = default,
        ReadOnlySpan<VkBuffer> buffers = default,
        VkSpecializationInfo? specializationInfo = null,
        ReadOnlySpan<IRenderImage> msaaStorageImages = default,
        ReadOnlySpan<IRenderImage> msaaSampledImages = default,
        ReadOnlySpan<VkAccelerationStructureKHR> accelerationStructures = default,
        ReadOnlySpan<IRenderImage> fragmentShaderHandleTextures = default,
        VkSampler fragmentHandleSampler = default,
        ReadOnlySpan<VkBuffer> uniformDynamicBuffers = default,
        ReadOnlySpan<ByteSize> uniformDynamicBufferRanges = default,
        CompileOptions? compileOptions = null)
    {
        _computeShaderReference = compShader;
        _pushConstStageFlags = stages;
        var device = renderer.Device;
        // Compute is always OR-ed in, so every binding is visible to the compute stage even when
        // stages names other stages only.
        var bindingStages = VkShaderStageFlags.Compute | stages;

        // Every resource gets exactly one binding, so count is both the binding total and the
        // length of every per-binding array below. Each array is indexed by binding number and
        // only the slot matching that binding's kind is filled.
        int count = storageImages.Length + depthImages.Length + intermediateImages.Length + pointSampledImages.Length +
                    additionalViews.Length + buffers.Length + msaaStorageImages.Length + msaaSampledImages.Length +
                    accelerationStructures.Length + fragmentShaderHandleTextures.Length + uniformDynamicBuffers.Length;
        var bindings = new VkDescriptorSetLayoutBinding[count];
        var writes = new VkWriteDescriptorSet[count];
        var imageInfos = new VkDescriptorImageInfo[count];
        var bufferInfos = new VkDescriptorBufferInfo[count];
        // Copied to an array so it can be pinned further down; its elements are consumed in order,
        // not by binding number.
        var accelerationStructureArray = accelerationStructures.ToArray();
        var accelerationStructureWrites = new VkWriteDescriptorSetAccelerationStructureKHR[count];
        // This counter is shared by the local functions below and only AddBinding advances it, so
        // the order of the Add calls alone fixes each resource's binding number.
        int binding = 0;

        void AddImage(VkDescriptorType type, VkImageView view, VkImageLayout layout, VkSampler sampler)
        {
            // The info is stored at the current binding before AddBinding increments the counter,
            // so info index and binding number stay equal.
            imageInfos[binding] = new VkDescriptorImageInfo { ImageView = view, ImageLayout = layout, Sampler = sampler };
            AddBinding(type);
        }

        void AddBinding(VkDescriptorType type)
        {
            bindings[binding] = new VkDescriptorSetLayoutBinding { Binding = binding, DescriptorType = type, DescriptorCount = 1, StageFlags = bindingStages };
            binding++;
        }

        void AddImages(ReadOnlySpan<IRenderImage> images, VkDescriptorType type, VkSampler sampler)
        {
            // The layout is picked from each image's IsDepth flag rather than from the list it
            // came in. Every element must also implement IImageView, or the cast throws.
            foreach (var image in images)
                AddImage(type, ((IImageView)image).ImageView, image.IsDepth ? VkImageLayout.DepthStencilReadOnlyOptimal : VkImageLayout.General, sampler);
        }

        void AddBuffers(ReadOnlySpan<VkBuffer> inBuffers, VkDescriptorType type, ReadOnlySpan<ByteSize> ranges)
        {
            for (int i = 0; i < inBuffers.Length; i++)
            {
                // With no ranges each buffer is bound whole. Otherwise ranges[i] is read for each
                // buffer, so a shorter ranges span throws. The offset is zero because dynamic
                // offsets are added at bind time.
                bufferInfos[binding] = new VkDescriptorBufferInfo { Buffer = inBuffers[i], Offset = ByteSize.Zero, Range = ranges.IsEmpty ? VK.WHOLE_SIZE : ranges[i] };
                AddBinding(type);
            }
        }

        AddImages(storageImages, VkDescriptorType.StorageImage, default);
        AddImages(depthImages, VkDescriptorType.CombinedImageSampler, clampSampler);
        AddImages(intermediateImages, VkDescriptorType.CombinedImageSampler, repeatSampler);
        AddImages(pointSampledImages, VkDescriptorType.CombinedImageSampler, clampSampler);
        foreach (var view in additionalViews)
            AddImage(VkDescriptorType.CombinedImageSampler, view, VkImageLayout.ShaderReadOnlyOptimal, repeatSampler);
        AddBuffers(buffers, VkDescriptorType.StorageBuffer, default);
        AddImages(msaaStorageImages, VkDescriptorType.StorageImage, default);
        AddImages(msaaSampledImages, VkDescriptorType.CombinedImageSampler, clampSampler);
        // Only bindings are added here; the handles are attached during the write loop, in the
        // same order.
        foreach (var _ in accelerationStructureArray)
            AddBinding(VkDescriptorType.AccelerationStructureKHR);
        AddImages(fragmentShaderHandleTextures, VkDescriptorType.CombinedImageSampler, fragmentHandleSampler);
        AddBuffers(uniformDynamicBuffers, VkDescriptorType.UniformBufferDynamic, uniformDynamicBufferRanges);

        _descriptorSetLayout = device.CreateDescriptorSetLayout(new() { Bindings = bindings });
        // One pool size per entry in the layout's Descriptors, and MaxSets is 1 because only this
        // single set is ever allocated from the pool.
        var poolSizes = new VkDescriptorPoolSize[_descriptorSetLayout.Descriptors.Count];
        int poolSizeIndex = 0;
        foreach (var (type, descriptorCount) in _descriptorSetLayout.Descriptors)
            poolSizes[poolSizeIndex++] = new VkDescriptorPoolSize { Type = type, DescriptorCount = descriptorCount };
        _descriptorPool = device.CreateDescriptorPool(new() { MaxSets = 1, PoolSizes = poolSizes });
        _descriptorSet = device.AllocateDescriptorSet(_descriptorPool, _descriptorSetLayout);

        // Pinning keeps the arrays in place while the writes hold raw pointers into them; those
        // pointers are used only by UpdateDescriptorSets inside this block.
        fixed (VkDescriptorImageInfo* imageInfoPtr = imageInfos)
        fixed (VkDescriptorBufferInfo* bufferInfoPtr = bufferInfos)
        fixed (VkAccelerationStructureKHR* accelerationStructurePtr = accelerationStructureArray)
        fixed (VkWriteDescriptorSetAccelerationStructureKHR* accelerationStructureWritePtr = accelerationStructureWrites)
        {
            // Acceleration structures need their own running index because their array starts at 0
            // while their bindings do not. For example, with one storage image, one buffer and one
            // structure, binding 2 uses element 0.
            int accelerationStructureIndex = 0;
            for (int i = 0; i < count; i++)
            {
                var type = bindings[i].DescriptorType;
                // Binding number and array index coincide, so i serves as DstBinding and as the
                // offset into the info arrays.
                writes[i] = new VkWriteDescriptorSet { DstSet = _descriptorSet, DstBinding = i, DescriptorCount = 1, DescriptorType = type };
                if (type == VkDescriptorType.StorageBuffer || type == VkDescriptorType.UniformBufferDynamic)
                    writes[i].BufferInfo = bufferInfoPtr + i;
                else if (type == VkDescriptorType.AccelerationStructureKHR)
                {
                    // Acceleration structures are not passed through the image or buffer info
                    // fields but through a chained extension struct linked by Next.
                    accelerationStructureWritePtr[i] = new VkWriteDescriptorSetAccelerationStructureKHR { AccelerationStructureCount = 1, AccelerationStructures = accelerationStructurePtr + accelerationStructureIndex++ };
                    writes[i].Next = accelerationStructureWritePtr + i;
                }
                else
                    writes[i].ImageInfo = imageInfoPtr + i;
            }

            device.UpdateDescriptorSets(writes);
        }

        // The order must match the shader's set numbers: global set 0, this wrapper's set 1,
        // caller layouts from 2 on. BindPipeline builds its set list in the same order.
        Span<VkDescriptorSetLayout> allSetLayouts = stackalloc VkDescriptorSetLayout[setLayouts.Length + 2];
        allSetLayouts[0] = GlobalShaderBindings.DescriptorSetLayout;
        allSetLayouts[1] = _descriptorSetLayout;
        setLayouts.CopyTo(allSetLayouts.Slice(2));
        _pipelineLayout = device.CreatePipelineLayout(allSetLayouts, pushConstantRanges);
        _pipeline = BuildPipeline(_pipelineLayout, compShader, renderer, specializationInfo, compileOptions);
        // The debug name is applied only to the pipeline, not to the layouts, pool or set.
        device.SetDebugName(_pipeline, debugName);
    }
    
    public void BindPipeline(Ellatix.VulkanApi.CommandBuffer commandBuffer, int viewportIndex = 0, Span<VkDescriptorSet> externalDescriptorSets = default, Span<Ellatix.ByteSize32> externalDynamicOffsets = default)
    {
        commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _pipeline);

        // Sets are bound from firstSet 0 in the same order as the pipeline layout was built, so
        // the caller's sets land at 2 and onward.
        Span<VkDescriptorSet> descriptorSets = stackalloc VkDescriptorSet[externalDescriptorSets.Length + 2];
        descriptorSets[0] = GlobalShaderBindings.DescriptorSet;
        descriptorSets[1] = _descriptorSet;

        externalDescriptorSets.CopyTo(descriptorSets.Slice(2));
        
        // Vulkan consumes dynamic offsets in set order: the shared offset comes first, then this
        // pipeline's own dynamic buffers' offsets (the first ones the caller gives), then the
        // caller sets'.
        Span<Ellatix.ByteSize32> dynamicOffsets = stackalloc Ellatix.ByteSize32[externalDynamicOffsets.Length + 1];
        // viewportIndex chooses which slice of the global dynamic buffer the shader sees.
        dynamicOffsets[0] = GlobalShaderBindings.DynamicOffset(viewportIndex);

        externalDynamicOffsets.CopyTo(dynamicOffsets.Slice(1));
        
        commandBuffer.BindDescriptorSets(
            VkPipelineBindPoint.Compute,
            _pipelineLayout,
            0,
            descriptorSets,
            dynamicOffsets
        );
    }

    /// <summary>
    /// Unlike the other overload, viewportIndex has no default here. The value is pushed at offset
    /// zero with the size of T, so a push-constant range covering that size and the same stages
    /// must have been given to the constructor.
    /// </summary>
    public void BindPipeline<T>(Ellatix.VulkanApi.CommandBuffer commandBuffer, int viewportIndex, Span<VkDescriptorSet> externalDescriptorSets = default, Span<Ellatix.ByteSize32> externalDynamicOffsets = default, T pushConstant = default)  where T: unmanaged
    {
        // Binding comes first; the push then uses this wrapper's layout.
        BindPipeline(commandBuffer, viewportIndex, externalDescriptorSets, externalDynamicOffsets);
        commandBuffer.PushConstants(_pipelineLayout, _pushConstStageFlags, Ellatix.ByteSize.Zero, pushConstant);
    }

    public void Destroy(Ellatix.VulkanApi.Device device)
    {
        // The descriptor set is not freed on its own; it is released when its pool is destroyed.
        device.DestroyDescriptorSetLayout(_descriptorSetLayout);
        device.DestroyPipelineLayout(_pipelineLayout);
        device.DestroyPipeline(_pipeline);
        device.DestroyDescriptorPool(_descriptorPool);
    }

    public static unsafe VkPipeline BuildPipeline(VkPipelineLayout pipelineLayout, ShaderReference shaderReference, Core.Renderer renderer, VkSpecializationInfo? specializationInfo = null, CompileOptions? compileOptions = null)
    {
        // The check runs on both paths, even when compile options make the stage come from ModPath
        // instead of Shader.
        if(shaderReference.Shader is null)
            throw new Exception("Compute Shader is null");
        
        // With options, the shader is compiled from its path into stage infos. The using keeps
        // them alive until the method ends, which is after CreateComputePipelines has read the
        // copied stage info.
        using var pipelineShaderStages = compileOptions is null ? null : renderer.Device.CreateShaderStages([shaderReference.ModPath], compileOptions);
        
        // Without options, the precompiled module is used with entry point main and no
        // specialization yet.
        var pipelineShaderStageCreateInfo = pipelineShaderStages is not null ? pipelineShaderStages[0] : new VkPipelineShaderStageCreateInfo
        {
            Module = shaderReference.Shader.Value,
            Stage = VkShaderStageFlags.Compute,
            Name = "main"u8.AsPointer(),
            SpecializationInfo = null,
        };

        if (specializationInfo is not null)
        {
            var specializationInfoValue = specializationInfo.Value;
            // The pointer targets a local copy, which stays valid until the method returns and so
            // covers the create call.
            pipelineShaderStageCreateInfo.SpecializationInfo = &specializationInfoValue;
        }
        
        var computePipelineCreateInfo = new VkComputePipelineCreateInfo()
        {
            Layout = pipelineLayout,
            Stage = pipelineShaderStageCreateInfo
        };
        
        var computePipelines = new VkPipeline[1];
        // No pipeline cache and no custom allocator are passed; exactly one pipeline is created
        // into the one-element array.
        renderer.Device.CreateComputePipelines((default), [computePipelineCreateInfo], null, computePipelines);
        
        return computePipelines[0];
    }
}
