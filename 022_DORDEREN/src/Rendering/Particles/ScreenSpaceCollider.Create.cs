/*
 * Builds a particle updater whose compute pass also samples the scene depth: the base pipeline is
 * extended with one combined-sampler binding, a matching pool entry, and a push range sized to
 * PushConstants.
 */
using Ellatix.VulkanApi;
using RenderCore;

namespace DORDEREN.Rendering.Particles;

public partial class ScreenSpaceCollider<TUpdate, TRender>
{
    /// <summary>
    /// Adds binding 4, the scene depth, and a push range for the view-projection matrix.
    /// </summary>
    public ScreenSpaceCollider(IGlobalRenderSystem renderSystem, ParticleDataBuffer<TUpdate, TRender> pool, string pipelineName, string computeShader)
        : base(renderSystem, pool, pipelineName, computeShader,
            [new VkDescriptorSetLayoutBinding { Binding = 4, DescriptorType = VkDescriptorType.CombinedImageSampler, DescriptorCount = 1, StageFlags = VkShaderStageFlags.Compute }],
            [new VkDescriptorPoolSize { Type = VkDescriptorType.CombinedImageSampler, DescriptorCount = 1 }],
            [new VkPushConstantRange { StageFlags = VkShaderStageFlags.Compute, Offset = 0, Size = (ByteSize32)ByteSize.Of<PushConstants>() }])
    {
        // By the time this body runs, the base constructor has already run with the extra binding
        // and push range, and only then is OnRebuild called with the device.
        OnRebuild(renderSystem.DeviceContext.Device);
    }
}
