using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.Numerics;
using Ellatix.Pointers.Extensions;
using Ellatix.ShaderCApi;
using Ellatix.VulkanApi.Abstractions;
using Core;
using RenderCore;

namespace DORDEREN.Rendering;

public class ComputePipelineWrapper
{
    private readonly DescriptorSetLayoutEx _descriptorSetLayout;
    private readonly VkDescriptorSet _descriptorSet;
    private readonly VkPipelineLayout _pipelineLayout;
    private readonly VkPipeline _pipeline;
    private readonly DescriptorPoolEx _descriptorPool;
    private readonly ShaderReference _computeShaderReference;
    private readonly VkShaderStageFlags _pushConstStageFlags;

    public VkPipelineLayout PipelineLayout => _pipelineLayout;
    
    public void BindPipeline(Ellatix.VulkanApi.CommandBuffer commandBuffer, int viewportIndex, Span<VkDescriptorSet> externalDescriptorSets, Span<Ellatix.ByteSize32> externalDynamicOffsets)
    {
        commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _pipeline);

        // Sets bind from index 0 in this order: shared set 0, this pipeline's set 1, then caller
        // sets from 2. With two external sets, four sets bind as 0..3.
        Span<VkDescriptorSet> descriptorSets = stackalloc VkDescriptorSet[externalDescriptorSets.Length + 2];
        descriptorSets[0] = GlobalShaderBindings.DescriptorSet;
        descriptorSets[1] = _descriptorSet;

        externalDescriptorSets.CopyTo(descriptorSets.Slice(2));
        
        // Vulkan consumes dynamic offsets in set order. Only the shared set and the caller sets
        // may hold dynamic descriptors, and the shared offset comes first.
        Span<Ellatix.ByteSize32> dynamicOffsets = stackalloc Ellatix.ByteSize32[externalDynamicOffsets.Length + 1];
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

    public void BindPipeline<T>(Ellatix.VulkanApi.CommandBuffer commandBuffer, int viewportIndex, Span<VkDescriptorSet> externalDescriptorSets, Span<Ellatix.ByteSize32> externalDynamicOffsets, T pushConstant)  where T: unmanaged
    {
        BindPipeline(commandBuffer, viewportIndex, externalDescriptorSets, externalDynamicOffsets);
        // Pushed after binding, at offset zero. T must fit the layout's push-constant range.
        commandBuffer.PushConstants(_pipelineLayout, _pushConstStageFlags, Ellatix.ByteSize.Zero, pushConstant);
    }

    /// <summary>
    /// The descriptor set is released along with its pool. The GPU must no longer be using these
    /// objects.
    /// </summary>
    public void Destroy(Ellatix.VulkanApi.Device device)
    {
        device.DestroyDescriptorSetLayout(_descriptorSetLayout);
        device.DestroyPipelineLayout(_pipelineLayout);
        device.DestroyPipeline(_pipeline);
        device.DestroyDescriptorPool(_descriptorPool);
    }

    public static unsafe VkPipeline BuildPipeline(VkPipelineLayout pipelineLayout, ShaderReference shaderReference, Core.Renderer renderer, VkSpecializationInfo? specializationInfo = null, CompileOptions? compileOptions = null)
    {
        if(shaderReference.Shader is null)
            throw new Exception("Compute Shader is null");
        
        // With compile options, the shader is rebuilt from its mod path. The stages are disposed
        // on return, after the pipeline is created.
        using var pipelineShaderStages = compileOptions is null ? null : renderer.Device.CreateShaderStages([shaderReference.ModPath], compileOptions);
        
        var pipelineShaderStageCreateInfo = pipelineShaderStages is not null ? pipelineShaderStages[0] : new VkPipelineShaderStageCreateInfo
        {
            Module = shaderReference.Shader.Value,
            Stage = VkShaderStageFlags.Compute,
            Name = (byte*)"main"u8.AsPointer(),
            SpecializationInfo = null,
        };

        if (specializationInfo is not null)
        {
            // Copied to a local so the stored pointer refers to storage that outlives the create
            // call below.
            var specializationInfoValue = specializationInfo.Value;
            pipelineShaderStageCreateInfo.SpecializationInfo = &specializationInfoValue;
        }
        
        var computePipelineCreateInfo = new VkComputePipelineCreateInfo()
        {
            Layout = pipelineLayout,
            Stage = pipelineShaderStageCreateInfo
        };
        
        var computePipelines = new VkPipeline[1];
        renderer.Device.CreateComputePipelines((default), [computePipelineCreateInfo], null, computePipelines);
        
        return computePipelines[0];
    }
}
