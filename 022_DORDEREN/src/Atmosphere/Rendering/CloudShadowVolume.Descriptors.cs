/*
 * Builds the shadow volume's descriptor sets, uniform buffers and push constant range, and keeps
 * its shader's specialization constant IDs in line with the cloud raymarch shader.
 * CreateShadowVolumeDescriptors allocates two volume sets from one pool, one over the flip images
 * and one over the flop images. Both are bound to the same per-frame CloudShadowVolumeData buffer,
 * and a separate set holds the resampling block. The flip and flop volume images and
 * _linearClampSampler must exist before it runs, since WriteVolumeSet reads their views.
 */
using System;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Atmosphere.Rendering.ShaderStructs;
using DORDEREN.Rendering;

namespace DORDEREN.Atmosphere.Rendering;

public partial class CloudShadowVolume
{
    /// <summary>
    /// Constant IDs of the shadow volume shader. It shares the layer features with the raymarch
    /// shader, so those keep the IDs of CloudRenderer.CloudLayerSpecializationConstants; the
    /// ambient switch takes the first ID after them.
    /// </summary>
    private static class SpecializationConstant
    {
        /// <summary>
        /// Each ID is cast from the shared enum, so renumbering that enum moves these IDs with it,
        /// and the shader's constant IDs must follow.
        /// </summary>
        public const int USES_FLOW_MAP = (int)CloudRenderer.CloudLayerSpecializationConstants.VolumetricsFlowMap;
        public const int SINGLE_NOISE_SCALE = (int)CloudRenderer.CloudLayerSpecializationConstants.SingleNoiseScale;
        public const int USES_VOLUMETRIC_TEXTURE = (int)CloudRenderer.CloudLayerSpecializationConstants.VolumetricColorMap;
        public const int VOLUMETRIC_COLOR_IS_CUBEMAP = (int)CloudRenderer.CloudLayerSpecializationConstants.VolumetricColorCubeMapSpecialization;
        public const int VOLUMETRIC_TEXTURE_IS_SINGLE_CHANNEL = (int)CloudRenderer.CloudLayerSpecializationConstants.VolumetricTextureSingleChannel;
        public const int VOLUMETRIC_TEXTURE_IS_CUBEMAP = (int)CloudRenderer.CloudLayerSpecializationConstants.VolumetricTextureCubeMap;
        public const int DETAIL_TEXTURE_IS_CUBEMAP = (int)CloudRenderer.CloudLayerSpecializationConstants.DetailTextureCubeMap;
        public const int DETAIL_SELECTOR_TEXTURE_IS_CUBEMAP = (int)CloudRenderer.CloudLayerSpecializationConstants.DetailSelectorTextureCubeMap;
        /// <summary>
        /// Taken from Count, so it shifts whenever a member is added ahead of Count in the shared
        /// enum.
        /// </summary>
        public const int SHADOW_VOLUME_AMBIENT = (int)CloudRenderer.CloudLayerSpecializationConstants.Count;
    }

    /// <summary>
    /// The readers' set comes twice, over the flip and over the flop images: the shadow and the
    /// ambient volume sampled in General layout at bindings 0 and 1, and the per-frame
    /// CloudShadowVolumeData block at binding 2. The resampling passes get their per-frame block
    /// in a set of their own. Both blocks are kept mapped.
    /// </summary>
    private void CreateShadowVolumeDescriptors()
    {
        var device = _renderer.Device;
        _shadowVolumePushConstantRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Compute,
            Offset = ByteSize.Zero,
            Size = ByteSize.Of<CloudShadowVolumePushConsts>()
        };

        // Each volume set holds two combined image samplers plus one dynamic uniform buffer; the
        // resampling set holds only the dynamic buffer.
        var volumeCounts = new Utils.BindingCounts { ImageSamplers = 2, UniformDynamicBuffers = 1 };
        var resamplingCounts = new Utils.BindingCounts { UniformDynamicBuffers = 1 };
        _shadowVolumeDescriptorSetLayout = Utils.BuildDescriptorSetLayout(_renderer, "CloudShadowVolume.Volume", volumeCounts,
            VkShaderStageFlags.Compute | VkShaderStageFlags.Fragment);
        _shadowVolumeResamplingDescriptorSetLayout = Utils.BuildDescriptorSetLayout(_renderer, "CloudShadowVolume.Resampling", resamplingCounts);
        // Passing volumeCounts twice sizes the pool for the two sets allocated below.
        _shadowVolumeDescriptorPool = Utils.CreateDescriptorPool(_renderer, [volumeCounts, volumeCounts]);
        _shadowVolumeResamplingDescriptorPool = Utils.CreateDescriptorPool(_renderer, [resamplingCounts]);
        _shadowVolumeFlipDescriptorSet = device.AllocateDescriptorSet(_shadowVolumeDescriptorPool, _shadowVolumeDescriptorSetLayout);
        _shadowVolumeFlopDescriptorSet = device.AllocateDescriptorSet(_shadowVolumeDescriptorPool, _shadowVolumeDescriptorSetLayout);
        _shadowVolumeResamplingDescriptorSet = device.AllocateDescriptorSet(_shadowVolumeResamplingDescriptorPool, _shadowVolumeResamplingDescriptorSetLayout);

        // Stride times _frameCount gives one block per frame in flight, so with 2 frames, frame 1
        // binds at ShadowVolumeDataStride. Vulkan requires dynamic offsets to be multiples of
        // minUniformBufferOffsetAlignment, which both strides must respect.
        _shadowVolumeDataBuffers = CreateHostUniformBuffer("CloudShadowVolume.ShadowVolumeData", ShadowVolumeDataStride * _frameCount);
        _shadowVolumeDataMemory = _shadowVolumeDataBuffers.Map();
        _shadowVolumeResamplingDataBuffers = CreateHostUniformBuffer("CloudShadowVolume.ResamplingData", ResamplingDataStride * _frameCount);
        _shadowVolumeResamplingDataMemory = _shadowVolumeResamplingDataBuffers.Map();

        // Offset zero and one block in range; the dynamic offset chooses the bound frame's block.
        VkDescriptorBufferInfo volumeDataInfo = new()
        {
            Buffer = _shadowVolumeDataBuffers.VkBuffer,
            Offset = (ByteSize64)ByteSize.Zero,
            Range = (ByteSize64)ByteSize.Of<CloudShadowVolumeData>()
        };
        // Both sets point at the same data buffer; only the sampled images differ between them.
        WriteVolumeSet(_shadowVolumeFlipDescriptorSet, _shadowVolumeFlip, _ambientVolumeFlip, volumeDataInfo);
        WriteVolumeSet(_shadowVolumeFlopDescriptorSet, _shadowVolumeFlop, _ambientVolumeFlop, volumeDataInfo);

        VkDescriptorBufferInfo resamplingDataInfo = new()
        {
            Buffer = _shadowVolumeResamplingDataBuffers.VkBuffer,
            Offset = (ByteSize64)ByteSize.Zero,
            Range = (ByteSize64)ByteSize.Of<CloudShadowVolumeResamplingData>()
        };
        Utils.WriteDescriptorSets(_shadowVolumeResamplingDescriptorSet, default, default, default,
            new Span<VkDescriptorBufferInfo>(ref resamplingDataInfo), default, _renderer);
    }

    private void WriteVolumeSet(VkDescriptorSet set, RenderImage shadowVolume, RenderImage ambientVolume, VkDescriptorBufferInfo volumeDataInfo)
    {
        // Image infos fill the bindings in order, shadow volume first and ambient second. They
        // declare General layout, so both volumes must be in General whenever these sets are used.
        Utils.WriteDescriptorSets(set, default,
            [
                new VkDescriptorImageInfo { ImageView = shadowVolume.ImageView, Sampler = _linearClampSampler, ImageLayout = VkImageLayout.General },
                new VkDescriptorImageInfo { ImageView = ambientVolume.ImageView, Sampler = _linearClampSampler, ImageLayout = VkImageLayout.General },
            ],
            default, new Span<VkDescriptorBufferInfo>(ref volumeDataInfo), default, _renderer);
    }

    /// <summary>
    /// Host-visible and coherent, so the mapped blocks can be written from the CPU each frame
    /// without flushing.
    /// </summary>
    private BufferEx CreateHostUniformBuffer(string name, ByteSize size) => _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
    {
        Name = name,
        BufferUsage = VkBufferUsageFlags.UniformBuffer,
        BufferSize = size,
        AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
    });
}
