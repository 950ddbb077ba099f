/*
 * Gives the compute shader the offscreen depth image, sampled at binding 4, and the main
 * viewport's view-projection matrix as a push constant. PreDispatch transitions the depth image
 * for sampled reads and PostDispatch returns it to depth-stencil attachment use, so the dispatch
 * must be recorded between them. OnRebuild rewrites binding 4 in every frame's set, pointing each
 * one at the depth image view OffscreenTarget holds at that moment.
 */
using System.Runtime.CompilerServices;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN.Rendering.Particles;

public partial class ScreenSpaceCollider<TUpdate, TRender> : ParticleUpdater<TUpdate, TRender>
    where TUpdate : unmanaged, IParticleUpdateData 
    where TRender : unmanaged, IParticleRenderData
{
    protected override void OnRebuild(Device device) {
        for (var i = 0; i < DescriptorSets.Length; ++i)
            RebindDepthTexture(device, i);
    }

    protected override void PreDispatch(CommandBuffer commandBuffer, int frameIndex) {
        commandBuffer.PipelineBarrier2(
            Program.OffscreenTarget.DepthImage, 
            ImageBarrierInfo.Presets.DepthSampledReadC,
            0);
    }

    protected override void WritePushConstants(CommandBuffer commandBuffer) {
        var data = new PushConstants {
            ViewProjection = GlobalShaderBindings.CameraData(Program.MainViewport.Index).ViewProjection,
        };
        // Writes the whole struct at offset 0 for the compute stage, which needs a matching push
        // constant range in the constructor.
        commandBuffer.PushConstants<PushConstants>(
            PipelineLayout,
            VkShaderStageFlags.Compute,
            ByteSize.Zero,
            data);
    }

    protected override void PostDispatch(CommandBuffer commandBuffer, int frameIndex) {
        commandBuffer.PipelineBarrier2(
            Program.OffscreenTarget.DepthImage, 
            ImageBarrierInfo.Presets.DepthStencilAttachmentReadWrite,
            0);
    }

    private unsafe void RebindDepthTexture(Device device, int frameIndex) {
        // Uses a point sampler, so no filtering mixes neighbouring depth texels. The layout given
        // here must match the one the PreDispatch barrier leaves the image in.
        VkDescriptorImageInfo texInfo = new() {
            Sampler = Program.PointClampedSampler,
            ImageView = Program.OffscreenTarget.DepthImage.ImageView,
            ImageLayout = VkImageLayout.DepthStencilReadOnlyOptimal,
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
    
    /// <summary>
    /// A single 4x4 float matrix, 64 bytes of push constant data.
    /// </summary>
    private struct PushConstants {
        public float4x4 ViewProjection;
    }
}
