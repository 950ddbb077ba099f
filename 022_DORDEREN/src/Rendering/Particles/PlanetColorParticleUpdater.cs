/*
 * Extends the particle updater by binding a planet's diffuse texture as a combined image sampler
 * at binding 4, the first slot after the four base storage buffers. Before each dispatch, it takes
 * the last registered emitter's astronomical context; if that is a Celestial with a diffuse
 * reference, the reference becomes the current texture, and otherwise the previous one stays.
 * Without any texture, EmptyCubemap is bound. A per-frame record of the bound texture skips the
 * descriptor write when nothing changed.
 */
using Ellatix.VulkanApi;

namespace DORDEREN.Rendering.Particles;

/// <summary>
/// A ParticleUpdater which binds the diffuse texture of the last registered emitter's planet.
/// </summary>
public partial class PlanetColorParticleUpdater<TUpdate, TRender> : ParticleUpdater<TUpdate, TRender> 
    where TUpdate : unmanaged, IParticleUpdateData 
    where TRender : unmanaged, IParticleRenderData
{
    private TextureReference? _planetTextureRef;
    private readonly TextureReference?[] _boundTexturePerFrame;
    
    protected override void OnRebuild(Device device) {
        var tex = _planetTextureRef ?? TextureReference.EmptyCubemap;
        
        for (var i = 0; i < DescriptorSets.Length; ++i) {
            RebindPlanetTexture(device, i, tex);
            // Records _planetTextureRef rather than tex, so with no planet texture the record is
            // null and the next PreDispatch compares it against EmptyCubemap.
            _boundTexturePerFrame[i] = _planetTextureRef;
        }
    }
    
    protected override void PreDispatch(CommandBuffer commandBuffer, int frameIndex) {
        // Needs at least one registered emitter, because [^1] on an empty list throws.
        var replacementTexture = (RegisteredEmitters[^1].Context.Astronomical as Celestial)?.BodyTemplate.DiffuseReference;
        if (replacementTexture != null)
            _planetTextureRef = replacementTexture;
        
        var tex = _planetTextureRef ?? TextureReference.EmptyCubemap;
        // Each frame index has its own descriptor set, so the check and the rebind are done per
        // frame.
        if (_boundTexturePerFrame[frameIndex] == tex)
            return;
        
        RebindPlanetTexture(Program.GetRenderer().Device, frameIndex, tex);
        _boundTexturePerFrame[frameIndex] = tex;
    }

    private unsafe void RebindPlanetTexture(Device device, int frameIndex, TextureReference tex) {
        VkDescriptorImageInfo texInfo = new() {
            Sampler = Program.LinearClampedSampler,
            ImageView = tex.ImageView,
            ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
        };

        device.UpdateDescriptorSets([
            new VkWriteDescriptorSet {
                DescriptorType = VkDescriptorType.CombinedImageSampler,
                DstBinding = 4,
                DescriptorCount = 1,
                DstSet = DescriptorSets[frameIndex],
                ImageInfo = &texInfo,
            }
        ]);
    }
}
