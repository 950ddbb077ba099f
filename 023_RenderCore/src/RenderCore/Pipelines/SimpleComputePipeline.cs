/*
 * Creates a compute pipeline from the first stored shader stage and binds it, with its descriptor
 * set, at the compute bind point. When specialization constants are set up, they are written into
 * stage 0 before that stage is read into the create info, so they must be configured before the
 * pipeline is created.
 */
using Ellatix;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore.Shaders;

namespace RenderCore.Pipelines;

public class SimpleComputePipeline(Device inDevice) : SimplePipeline(inDevice)
{
    protected override VkPipeline CreatePipeline(IRenderPassInfo renderPass)
    {
        if (SpecConstSetup is not null)
        {
            SpecConstSetup.ApplyConstants(ref ShaderStages.AsSpan()[0], 0);
        }
        var info = new VkComputePipelineCreateInfo
        {
            Layout = PipelineLayout,
            Stage = ShaderStages[0]
        };

        Span<VkPipeline> outPipeline = [default];
        if (Device.CreateComputePipelines(default, new ReadOnlySpan<VkComputePipelineCreateInfo>(in info), default, outPipeline) != VkResult.Success)
        {
            throw new Exception("Failed to create compute pipeline");
        }

        return outPipeline[0];
    }

    public override void BindToCommandBuffer(CommandBuffer commandBuffer, ByteSize? descriptorOffset = null)
    {
        commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, Pipeline);
        // Passes no dynamic offset unless one is given, and then exactly one, narrowed to 32 bits.
        commandBuffer.BindDescriptorSet(VkPipelineBindPoint.Compute, PipelineLayout, 0, DescriptorSet, descriptorOffset is null ? [] : [(ByteSize32)descriptorOffset.Value]);
    }
}
