/*
 * Creates the Milky Way renderer's GPU resources. It looks up the band texture, builds the noise
 * image, and makes one fragment-stage layout and pool for two image samplers. It then fills the
 * single texture set, and finally makes the pipeline layout and pipeline.
 */
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN;

public sealed partial class MilkyWayRenderer
{
    /// <summary>
    /// The band texture of the loaded mods and the generated noise are bound once, on set 1 at
    /// bindings 0 and 1; set 0 is the global set.
    /// </summary>
    public MilkyWayRenderer(Core.Renderer renderer, RenderCore.IRenderPassInfo renderPassInfo)
        : base(nameof(MilkyWayRenderer), renderer, renderPassInfo, [])
    {
        _milkyWayTexture = ModLibrary.Get<TextureReference>("MilkyWay");
        // Must come before the descriptor write, which reads the noise image's view.
        GenerateNoise();

        // The same counts size both the set layout and the pool.
        var counts = new Rendering.Utils.BindingCounts { ImageSamplers = 2 };
        _textureSetLayout = Rendering.Utils.BuildDescriptorSetLayout(renderer, "MilkyWayRenderer.Textures", counts, VkShaderStageFlags.Fragment);
        DescriptorPool = Rendering.Utils.CreateDescriptorPool(renderer, [counts]);
        _textureSet = renderer.Device.AllocateDescriptorSet(DescriptorPool, _textureSetLayout);
        Rendering.Utils.WriteDescriptorSets(_textureSet, default,
            [
                new VkDescriptorImageInfo { ImageView = _milkyWayTexture.ImageView, Sampler = Program.LinearRepeatSampler, ImageLayout = VkImageLayout.ShaderReadOnlyOptimal },
                new VkDescriptorImageInfo { ImageView = _noiseImage.ImageView, Sampler = Program.LinearRepeatSampler, ImageLayout = VkImageLayout.ShaderReadOnlyOptimal },
            ],
            default, default, default, renderer);

        // The set order matters: the global layout at set 0, then the texture set at 1.
        PipelineLayout = renderer.Device.CreatePipelineLayout([GlobalShaderBindings.DescriptorSetLayout, _textureSetLayout]);
        BuildPipeline();
    }
}
