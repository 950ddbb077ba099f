/*
 * Creates the cloud renderer's GPU resources and records its motion-vector dilation passes.
 * BuildRenderTargets makes the noise volume, the low-resolution raymarch targets and the
 * full-screen flip/flop pairs. CreateUpscalingDescriptors makes one host-mapped uniform buffer
 * holding a CloudUpscalingData block per frame in flight, with a dynamic-offset descriptor over
 * it. PreProcessMotionVectors binds that set at the frame's offset, so CreateUpscalingDescriptors
 * must run before any pass is recorded.
 */
using System;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Atmosphere.Rendering.ShaderStructs;
using DORDEREN.Rendering;

namespace DORDEREN.Atmosphere.Rendering
{
    public partial class CloudRenderer
    {
        /// <summary>
        /// The noise volume, the low-resolution targets the layers raymarch into (sized by
        /// SetRenderTargetDimensions), the ray placement images, and the full-screen history pairs
        /// the upscaling alternates between.
        /// </summary>
        private void BuildRenderTargets()
        {
            // A cube of NOISE_TEXTURE_DIMENSION texels on each side, with a single 8-bit channel
            // and _noiseMipLevels mip levels.
            var noiseExtent = new VkExtent3D(NOISE_TEXTURE_DIMENSION, NOISE_TEXTURE_DIMENSION, NOISE_TEXTURE_DIMENSION);
            _worleyNoise3dTarget = RenderImage.CreateVolumeStorage(_renderer, "Cloud Renderer Worley Noise", noiseExtent, VkFormat.R8Unorm, _noiseMipLevels);

            // All six low-resolution targets share one extent, so changing the low-resolution size
            // means rebuilding every one of them.
            var lowRes = new VkExtent2D(_lowResolutionCloudWidth, _lowResolutionCloudHeight);
            _lowResolutionCloudColorTarget = RenderImage.CreateColorStorage(_renderer, "Cloud Low Res Color", lowRes, VkFormat.R16G16B16A16Sfloat);
            _lowResolutionCloudMotionVectorsTarget = RenderImage.CreateColorStorage(_renderer, "Cloud Low Res Motion Vectors", lowRes, VkFormat.R16G16Sfloat);
            _lowResolutionCloudDistanceTarget = RenderImage.CreateColorStorage(_renderer, "Cloud Low Res Distance", lowRes, VkFormat.R32Sfloat);
            _lowResolutionCloudAverageDensityTarget = RenderImage.CreateColorStorage(_renderer, "Cloud Low Res Average Density", lowRes, VkFormat.R16Sfloat);
            _rayPlacementTentativeTarget = RenderImage.CreateColorStorage(_renderer, "Cloud Ray Placement Tentative", lowRes, VkFormat.R32Uint);
            _rayPlacementIndexTarget = RenderImage.CreateColorStorage(_renderer, "Cloud Ray Placement Index", lowRes, VkFormat.R32Uint);

            // Each full-screen pair matches the format of its low-resolution counterpart: RGBA16F
            // colour, RG16F motion vectors and R32F distance; the upscaling info pair is RG16F.
            var screen = new VkExtent2D(_screenWidth, _screenHeight);
            _upscaledCloudColorFlipTarget = RenderImage.CreateColorStorage(_renderer, "Cloud Upscaled Color Flip", screen, VkFormat.R16G16B16A16Sfloat);
            _upscaledCloudColorFlopTarget = RenderImage.CreateColorStorage(_renderer, "Cloud Upscaled Color Flop", screen, VkFormat.R16G16B16A16Sfloat);
            _upscaledMotionVectorsFlipTarget = RenderImage.CreateColorStorage(_renderer, "Cloud Upscaled Motion Vectors Flip", screen, VkFormat.R16G16Sfloat);
            _upscaledMotionVectorsFlopTarget = RenderImage.CreateColorStorage(_renderer, "Cloud Upscaled Motion Vectors Flop", screen, VkFormat.R16G16Sfloat);
            _upscaledDistanceFlipTarget = RenderImage.CreateColorStorage(_renderer, "Cloud Upscaled Distance Flip", screen, VkFormat.R32Sfloat);
            _upscaledDistanceFlopTarget = RenderImage.CreateColorStorage(_renderer, "Cloud Upscaled Distance Flop", screen, VkFormat.R32Sfloat);
            _upscalingInfoFlipTarget = RenderImage.CreateColorStorage(_renderer, "Cloud Upscaling Info Flip", screen, VkFormat.R16G16Sfloat);
            _upscalingInfoFlopTarget = RenderImage.CreateColorStorage(_renderer, "Cloud Upscaling Info Flop", screen, VkFormat.R16G16Sfloat);
        }

        /// <summary>
        /// One dynamic uniform block of CloudUpscalingData per frame in flight, kept mapped; the
        /// set is bound with frameIndex * UpscalingDataStride. The block's cycle dimensions are the
        /// upscaling block (X, Y and the X*Y frames it takes), written once per build.
        /// </summary>
        private void CreateUpscalingDescriptors()
        {
            var device = _renderer.Device;
            var counts = new Utils.BindingCounts { UniformDynamicBuffers = 1 };
            _upscalingDataDescriptorSetLayout = Utils.BuildDescriptorSetLayout(_renderer, "CloudRenderer.UpscalingData", counts,
                VkShaderStageFlags.Compute | VkShaderStageFlags.Fragment);
            _upscalingDataDescriptorPool = Utils.CreateDescriptorPool(_renderer, [counts]);
            _upscalingDataDescriptorSet = device.AllocateDescriptorSet(_upscalingDataDescriptorPool, _upscalingDataDescriptorSetLayout);

            // The size is UpscalingDataStride times _frameCount, so with 3 frames in flight frame
            // 2's block starts at 2 * UpscalingDataStride. Vulkan requires each dynamic offset to
            // be a multiple of minUniformBufferOffsetAlignment, so the stride must meet that as
            // well as hold one CloudUpscalingData.
            _cloudUpscalingBuffers = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "CloudRenderer.UpscalingData",
                BufferUsage = VkBufferUsageFlags.UniformBuffer,
                BufferSize = UpscalingDataStride * _frameCount,
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
            });
            // Host-coherent memory kept mapped, so per-frame writes need no explicit flush.
            _cloudUpscalingMemory = _cloudUpscalingBuffers.Map();

            // Offset stays zero and the range covers one block; the dynamic offset passed at bind
            // time picks which frame's block the shaders see.
            VkDescriptorBufferInfo bufferInfo = new()
            {
                Buffer = _cloudUpscalingBuffers.VkBuffer,
                Offset = (ByteSize64)ByteSize.Zero,
                Range = (ByteSize64)ByteSize.Of<CloudUpscalingData>()
            };
            Utils.WriteDescriptorSets(_upscalingDataDescriptorSet, default, default, default,
                new Span<VkDescriptorBufferInfo>(ref bufferInfo), default, _renderer);

            // With multipliers X = 4 and Y = 2 this stores (4, 2, 8, 0); the fourth component is
            // left at zero here.
            _cloudUpscalingData.DitheringNoiseDimensionsAndCycleNumber = new int4(_upscalingMultiplierX, _upscalingMultiplierY,
                _upscalingMultiplierX * _upscalingMultiplierY, 0);
        }

        /// <summary>
        /// Spreads the low-resolution motion vectors over their neighbours in
        /// MOTION_VECTORS_DILATE_PASSES passes, each waiting for the previous one's writes; the
        /// last pass is flagged so the shader can finish the result.
        /// </summary>
        private void PreProcessMotionVectors(CommandBuffer inCommandBuffer, int viewportIndex, int frameIndex)
        {
            // Room for a single barrier, so each Add is submitted and flushed before the next one.
            var barriers = new BarrierBatch(stackalloc VkImageMemoryBarrier2[1]);
            for (var i = 0; i < MOTION_VECTORS_DILATE_PASSES; i++)
            {
                // Before pass 0 this orders the dilation after earlier writes to the motion
                // vectors; before each later pass it makes the previous pass's writes visible to
                // this one.
                barriers.Add(_lowResolutionCloudMotionVectorsTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
                barriers.SubmitAndFlush(inCommandBuffer);

                _dilatePushConstant.Iteration = i;
                // With three passes, i runs 0, 1, 2 and LastPass is 1 only at i = 2; with a single
                // pass, the first pass is also the last.
                _dilatePushConstant.LastPass = i == MOTION_VECTORS_DILATE_PASSES - 1 ? 1 : 0;
                // The dynamic offset must match this frame's block in the buffer set up by
                // CreateUpscalingDescriptors.
                _dilateMotionVectorsWrapper.BindPipeline(inCommandBuffer, viewportIndex, [_upscalingDataDescriptorSet],
                    [frameIndex * UpscalingDataStride], _dilatePushConstant);
                inCommandBuffer.Dispatch(_lowResThreadGroups.X, _lowResThreadGroups.Y, 1);
            }

            // Makes the final pass's writes visible to whatever reads the motion vectors next.
            barriers.Add(_lowResolutionCloudMotionVectorsTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
            barriers.SubmitAndFlush(inCommandBuffer);
        }
    }
}
