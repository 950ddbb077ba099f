using Ellatix.VulkanApi;
using RenderCore;

namespace DORDEREN.Rendering.Particles;

public partial class PlanetColorParticleUpdater<TUpdate, TRender>
{
    /// <summary>
    /// Adds binding 4, the planet's diffuse texture, and binds the empty cubemap there until an
    /// emitter names a planet.
    /// </summary>
    public PlanetColorParticleUpdater(IGlobalRenderSystem renderSystem, ParticleDataBuffer<TUpdate, TRender> pool, string pipelineName, string computeShader)
        : base(renderSystem, pool, pipelineName, computeShader,
            [new VkDescriptorSetLayoutBinding { Binding = 4, DescriptorType = VkDescriptorType.CombinedImageSampler, DescriptorCount = 1, StageFlags = VkShaderStageFlags.Compute }],
            [new VkDescriptorPoolSize { Type = VkDescriptorType.CombinedImageSampler, DescriptorCount = 1 }])
    {
        _boundTexturePerFrame = new TextureReference?[DescriptorSets.Length];
        OnRebuild(renderSystem.DeviceContext.Device);
    }
}
