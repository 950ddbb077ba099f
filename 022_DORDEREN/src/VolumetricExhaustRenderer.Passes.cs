using System;
using Ellatix;
using Ellatix.Collections;
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using RenderCore;

namespace DORDEREN;

public partial class VolumetricExhaustRenderer
{
    /// <summary>
    /// Front-most plume depth per pixel, written by the raymarch and read by upscaling and compose.
    /// </summary>
    private const VkFormat PLUME_DEPTH_FORMAT = VkFormat.R32Sfloat;
    /// <summary>
    /// Screen-space refraction offset accumulated by the refraction pipeline.
    /// </summary>
    private const VkFormat REFRACTION_UV_FORMAT = VkFormat.R16G16Sfloat;
    /// <summary>
    /// Scene depth reduced to a pass's resolution by the depth downscaling chain.
    /// </summary>
    private const VkFormat DOWNSCALED_DEPTH_FORMAT = VkFormat.R32Sfloat;
    /// <summary>
    /// The raster depth of a pass; the mask step writes it, the raymarch tests against it.
    /// </summary>
    private const VkFormat PASS_DEPTH_FORMAT = VkFormat.D32Sfloat;

    /// <summary>
    /// The instance set (set 1 of both pipeline layouts, set 0 of the LUT bake): the template rows
    /// as a uniform buffer at binding 0 and this frame's instances as a storage buffer at binding 1,
    /// in BindingCounts order.
    /// </summary>
    private static readonly Utils.BindingCounts InstanceBindingCounts = new() { UniformBuffers = 1, StorageBuffers = 1 };

    /// <summary>
    /// A pass's downscaled-depth set (set 3 of the main layout): its reduced scene depth, point
    /// sampled.
    /// </summary>
    private static readonly Utils.BindingCounts DownscaledDepthBindingCounts = new() { ImageSamplers = 1 };

    /// <summary>
    /// The targets, the downscaled-depth set and the pipelines of one resolution pass: a raymarch
    /// pipeline per feature permutation (self-shadowing and vessel shadows as specialization
    /// constants), the depth mask that keeps the pass to its per-pixel instance range, the
    /// refraction pipeline, and the OIT normalization and blur compute passes.
    /// </summary>
    private unsafe ExhaustRenderingPass CreateRenderingPass(int2 resolution)
    {
        VkExtent2D extent = new(resolution.X, resolution.Y);
        string suffix = $" {resolution.X}x{resolution.Y}";

        ExhaustRenderingPass pass = new()
        {
            _resolution = resolution,
            _threadGroups = Utils.GetComputeThreadGroups(resolution, BLUR_COMPUTE_THREAD_GROUP_SIZE),
            _colorTarget = RenderImage.CreateColorStorage(_renderer, "Volumetric Exhaust Color" + suffix, extent, ColorFormat),
            _oitTarget = RenderImage.CreateColorStorage(_renderer, "Volumetric Exhaust OIT" + suffix, extent, ColorFormat),
            _plumeDepthTarget = RenderImage.CreateColorStorage(_renderer, "Volumetric Exhaust Plume Depth" + suffix, extent, PLUME_DEPTH_FORMAT),
            _refractionUVTarget = RenderImage.CreateColorStorage(_renderer, "Volumetric Exhaust Refraction UV" + suffix, extent, REFRACTION_UV_FORMAT),
            _blurTarget = RenderImage.CreateColorStorage(_renderer, "Volumetric Exhaust Blur" + suffix, extent, ColorFormat),
            _downscaledDepth = RenderImage.CreateColorStorage(_renderer, "Volumetric Exhaust Downscaled Depth" + suffix, extent, DOWNSCALED_DEPTH_FORMAT),
            _mainDepth = TargetImage.CreateImage(_renderer, "Volumetric Exhaust Depth" + suffix, extent, PASS_DEPTH_FORMAT, VkSampleCountFlags.Count1, VkImageUsageFlags.DepthStencilAttachment),
        };

        pass._downscaledDepthDescriptorPool = Utils.CreateDescriptorPool(_renderer, [DownscaledDepthBindingCounts]);
        pass._downscaledDepthDescriptorSet = DescriptorPoolExExtensions.AllocateDescriptorSet(_renderer.Device, pass._downscaledDepthDescriptorPool, _downscaledDepthDescriptorSetLayout!);
        Utils.WriteDescriptorSets(pass._downscaledDepthDescriptorSet, [],
            [new VkDescriptorImageInfo { ImageView = pass._downscaledDepth.ImageView, ImageLayout = VkImageLayout.ShaderReadOnlyOptimal, Sampler = _pointClampSampler }],
            [], [], [], _renderer);

        ShaderReference vertex = ModLibrary.Get<ShaderReference>("VolumetricExhaustVert");
        Span<VkFormat> mainFormats = [ColorFormat, ColorFormat, PLUME_DEPTH_FORMAT];

        // Colour and OIT weight accumulate; the plume depth keeps the nearest value.
        VkPipelineColorBlendAttachmentState* mainAttachments = stackalloc VkPipelineColorBlendAttachmentState[3];
        mainAttachments[0] = *(VkPipelineColorBlendAttachmentState*)Utils.BlendColorAlphaAdditive;
        mainAttachments[1] = *(VkPipelineColorBlendAttachmentState*)Utils.BlendColorAlphaAdditive;
        mainAttachments[2] = new VkPipelineColorBlendAttachmentState
        {
            BlendEnable = true,
            SrcColorBlendFactor = VkBlendFactor.One,
            DstColorBlendFactor = VkBlendFactor.One,
            ColorBlendOp = VkBlendOp.Min,
            SrcAlphaBlendFactor = VkBlendFactor.One,
            DstAlphaBlendFactor = VkBlendFactor.One,
            AlphaBlendOp = VkBlendOp.Min,
            ColorWriteMask = VkColorComponentFlags.R,
        };
        using PtrOwner<VkPipelineColorBlendStateCreateInfo> mainBlend = new(new VkPipelineColorBlendStateCreateInfo { AttachmentCount = 3, Attachments = mainAttachments });

        pass._renderingPipelines = new VkPipeline[FEATURE_PERMUTATION_COUNT];
        VkSpecializationMapEntry* entries = stackalloc VkSpecializationMapEntry[2];
        entries[0] = new VkSpecializationMapEntry { ConstantID = SELF_SHADOWING_CONSTANT_ID, Offset = 0, Size = ByteSize.Of<int>() };
        entries[1] = new VkSpecializationMapEntry { ConstantID = VESSEL_SHADOWS_CONSTANT_ID, Offset = sizeof(int), Size = ByteSize.Of<int>() };
        int* values = stackalloc int[2];
        for (int permutation = 0; permutation < FEATURE_PERMUTATION_COUNT; permutation++)
        {
            values[0] = (permutation & SELF_SHADOWING_PERMUTATION_BIT) != 0 ? 1 : 0;
            values[1] = (permutation & VESSEL_SHADOWS_PERMUTATION_BIT) != 0 ? 1 : 0;
            Span<VkSpecializationInfo> specialization =
            [
                default,
                new VkSpecializationInfo { MapEntryCount = 2, MapEntries = entries, DataSize = ByteSize.Of<int>(2), Data = values },
            ];
            ShaderStages stages = RenderTechnique.CreateShaderStages(_renderer.Device, [vertex, ModLibrary.Get<ShaderReference>("VolumetricExhaustFrag")], specialization);
            pass._renderingPipelines[permutation] = CreatePipeline(VkPrimitiveTopology.TriangleList, VkCullModeFlags.Front, VkFrontFace.CounterClockwise, VkPolygonMode.Fill,
                RenderingPresets.ReverseZDepthStencil.DepthTestNoWrite, mainBlend, stages, _mainPassPipelineLayout, mainFormats, PASS_DEPTH_FORMAT, resolution.X, resolution.Y);
        }

        // The mask writes depth only, in the same attachment set as the raymarch that follows it.
        VkPipelineColorBlendAttachmentState* maskAttachments = stackalloc VkPipelineColorBlendAttachmentState[3];
        for (int i = 0; i < 3; i++)
            maskAttachments[i] = new VkPipelineColorBlendAttachmentState { ColorWriteMask = default };
        using PtrOwner<VkPipelineColorBlendStateCreateInfo> maskBlend = new(new VkPipelineColorBlendStateCreateInfo { AttachmentCount = 3, Attachments = maskAttachments });
        using PtrOwner<VkPipelineDepthStencilStateCreateInfo> maskDepth = new(new VkPipelineDepthStencilStateCreateInfo
        {
            DepthTestEnable = true,
            DepthWriteEnable = true,
            DepthCompareOp = VkCompareOp.Always,
        });
        ShaderStages maskStages = RenderTechnique.CreateShaderStages(_renderer.Device,
            [ModLibrary.Get<ShaderReference>("FullScreenTriangleVert"), ModLibrary.Get<ShaderReference>("VolumetricExhaustDepthMaskFrag")]);
        pass._depthInitializationPipeline = CreatePipeline(VkPrimitiveTopology.TriangleList, VkCullModeFlags.None, VkFrontFace.CounterClockwise, VkPolygonMode.Fill,
            maskDepth, maskBlend, maskStages, _mainPassPipelineLayout, mainFormats, PASS_DEPTH_FORMAT, resolution.X, resolution.Y);

        ShaderStages refractionStages = RenderTechnique.CreateShaderStages(_renderer.Device, [vertex, ModLibrary.Get<ShaderReference>("VolumetricExhaustRefractionFrag")]);
        pass._refractionPipeline = CreatePipeline(VkPrimitiveTopology.TriangleList, VkCullModeFlags.Front, VkFrontFace.CounterClockwise, VkPolygonMode.Fill,
            RenderingPresets.ReverseZDepthStencil.NoDepthTest, Utils.BlendAlphaAdditive, refractionStages, _mainPassPipelineLayout, [REFRACTION_UV_FORMAT], VkFormat.Undefined, resolution.X, resolution.Y);

        // Normalizes the accumulated colour by the OIT weights, in place.
        pass._oitComputePipeline = new ComputePipelineWrapper(
            [pass._colorTarget, pass._plumeDepthTarget, pass._refractionUVTarget, pass._oitTarget],
            [], [], [],
            _oitComputeShader,
            [], [],
            _frameCount,
            _renderer,
            "VolumetricExhaustRenderer._oitComputePipeline",
            _pointClampSampler,
            _linearClampSampler,
            VkShaderStageFlags.Compute);

        // Depth-aware denoise of the normalized colour into the blur target.
        pass._blurComputePipeline = new ComputePipelineWrapper(
            [pass._blurTarget],
            [],
            [pass._colorTarget, pass._plumeDepthTarget],
            [pass._downscaledDepth],
            _denoiseComputeShader,
            [],
            [_blurPushConstantRange],
            _frameCount,
            _renderer,
            "VolumetricExhaustRenderer._blurComputePipeline",
            _pointClampSampler,
            _linearClampSampler,
            VkShaderStageFlags.Compute);

        return pass;
    }

    /// <summary>
    /// The instance set (template rows and the instance blocks of every frame in flight) and the
    /// shared set the raymarch samples: density and surface noise (repeating), the diamond and
    /// cell gradient textures, the animation lookup, the transient LUT and the pre-pass coverage
    /// mask (clamped); _mainPassBindingCounts holds those seven samplers.
    /// </summary>
    private void CreateDescriptorSets()
    {
        _descriptorPool = Utils.CreateDescriptorPool(_renderer, [InstanceBindingCounts, _mainPassBindingCounts]);

        _instanceDescriptorSet = DescriptorPoolExExtensions.AllocateDescriptorSet(_renderer.Device, _descriptorPool, _instanceDescriptorSetLayout!);
        Utils.WriteDescriptorSets(_instanceDescriptorSet, [], [],
            [new VkDescriptorBufferInfo { Buffer = _templateBuffer!.Value.VkBuffer, Offset = default, Range = ByteSize.Of<ExhaustTemplateData>(MAX_TEMPLATE_SLOTS) }],
            [],
            [new VkDescriptorBufferInfo { Buffer = _instanceBuffer!.Value.VkBuffer, Offset = default, Range = ByteSize.Of<ExhaustInstance>(_maxInstanceCount * _frameCount) }],
            _renderer);

        _sharedDescriptorSet = DescriptorPoolExExtensions.AllocateDescriptorSet(_renderer.Device, _descriptorPool, _sharedDescriptorSetLayout!);
        Utils.WriteDescriptorSets(_sharedDescriptorSet, [],
            [
                new VkDescriptorImageInfo { ImageView = _exhaustDensityNoiseTexture.ImageView, ImageLayout = VkImageLayout.ShaderReadOnlyOptimal, Sampler = _linearRepeatSampler },
                new VkDescriptorImageInfo { ImageView = _exhaustSurfaceNoiseTexture.ImageView, ImageLayout = VkImageLayout.ShaderReadOnlyOptimal, Sampler = _linearRepeatSampler },
                new VkDescriptorImageInfo { ImageView = _diamondTexture.ImageView, ImageLayout = VkImageLayout.ShaderReadOnlyOptimal, Sampler = _linearClampSampler },
                new VkDescriptorImageInfo { ImageView = _cellGradientTexture.ImageView, ImageLayout = VkImageLayout.ShaderReadOnlyOptimal, Sampler = _linearClampSampler },
                new VkDescriptorImageInfo { ImageView = _animationLookUpView, ImageLayout = VkImageLayout.ShaderReadOnlyOptimal, Sampler = _linearClampSampler },
                new VkDescriptorImageInfo { ImageView = _transientLutTarget.ImageView, ImageLayout = VkImageLayout.ShaderReadOnlyOptimal, Sampler = _linearClampSampler },
                new VkDescriptorImageInfo { ImageView = _prePassTarget.ImageView, ImageLayout = VkImageLayout.ShaderReadOnlyOptimal, Sampler = _linearClampSampler },
            ],
            [], [], [], _renderer);
    }

    /// <summary>
    /// One raster pass over the instances' bounding boxes into the given outputs (cleared with the
    /// given values; the depth attachment, when there is one, takes the value after the colours):
    /// with <paramref name="maskByInstanceCount"/> the mask pipeline first fills depth so that only
    /// pixels whose pre-pass instance count lies in <paramref name="instanceCountRange"/> pass the
    /// test. A single pipeline draws every instance; one per permutation draws each permutation's
    /// run of the frame's instance block. The outputs end up sampled-readable for the next pass.
    /// </summary>
    private unsafe void PerformRenderingPass(
        CommandBuffer inCommandBuffer,
        int inFrameIndex,
        int2 resolution,
        ReadOnlySpan<RenderImage> outputs,
        RenderImage? depth,
        NativeList<VkClearValue> clearValues,
        ReadOnlySpan<VkPipeline> pipelines,
        VkPipelineLayout pipelineLayout,
        ReadOnlySpan<VkDescriptorSet> descriptorSets,
        ReadOnlySpan<ByteSize32> dynamicOffsets,
        float2 instanceCountRange,
        float sampleCountMultiplier,
        bool maskByInstanceCount,
        VkPipeline maskPipeline)
    {
        BarrierBatch barriers = new(stackalloc VkImageMemoryBarrier2[outputs.Length + 1]);
        foreach (RenderImage output in outputs)
            barriers.Add(output, ImageBarrierInfo.Presets.ColorAttachmentWrite);
        if (depth is not null)
            barriers.Add(depth, DepthAttachmentState);
        barriers.SubmitAndFlush(inCommandBuffer);

        VkRenderingAttachmentInfo* colorAttachments = stackalloc VkRenderingAttachmentInfo[outputs.Length];
        for (int i = 0; i < outputs.Length; i++)
        {
            colorAttachments[i] = new RenderAttachment
            {
                ImageView = outputs[i].ImageView,
                Layout = VkImageLayout.ColorAttachmentOptimal,
                LoadOp = VkAttachmentLoadOp.Clear,
                StoreOp = VkAttachmentStoreOp.Store,
                ClearValue = i < (int)clearValues.Count ? clearValues[i] : default,
            }.ToAttachmentInfo();
        }

        VkRenderingAttachmentInfo depthAttachment = default;
        if (depth is not null)
        {
            depthAttachment = new RenderAttachment
            {
                ImageView = depth.ImageView,
                Layout = VkImageLayout.DepthAttachmentOptimal,
                LoadOp = VkAttachmentLoadOp.Clear,
                StoreOp = VkAttachmentStoreOp.DontCare,
                ClearValue = outputs.Length < (int)clearValues.Count ? clearValues[outputs.Length] : default,
            }.ToAttachmentInfo();
        }

        VkRenderingInfo renderingInfo = new()
        {
            RenderArea = new VkRect2D(new VkExtent2D(resolution.X, resolution.Y)),
            LayerCount = 1,
            ColorAttachmentCount = outputs.Length,
            ColorAttachments = colorAttachments,
            DepthAttachment = depth is not null ? &depthAttachment : null,
        };
        inCommandBuffer.BeginRendering(ref renderingInfo);

        inCommandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, pipelineLayout, 0, descriptorSets, dynamicOffsets);
        // The pre-pass only counts coverage; the main layout carries the pass's range and sample
        // budget.
        if (pipelineLayout.VkHandle != _prePassPipelineLayout.VkHandle)
        {
            _passPushConstant.InstanceCountRange = instanceCountRange;
            _passPushConstant.SampleCountMultiplier = sampleCountMultiplier;
            inCommandBuffer.PushConstants(pipelineLayout, _passPushConstantRange.StageFlags, ByteSize.Zero, _passPushConstant);
        }

        _boundingBoxMesh.DeviceMesh.BindIndices(inCommandBuffer);
        _boundingBoxMesh.DeviceMesh.BindVertexStream(inCommandBuffer, MeshAttribute.Position, 0);

        if (maskByInstanceCount)
        {
            inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, maskPipeline);
            inCommandBuffer.Draw(3, 1, 0, 0);
        }

        // firstInstance picks this frame's block of the instance buffer, as in the wireframe draw.
        int frameFirstInstance = inFrameIndex * _maxInstanceCount;
        if (pipelines.Length == 1)
        {
            inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, pipelines[0]);
            inCommandBuffer.DrawIndexed(_boundingBoxMesh.DeviceMesh.IndexCount, _instanceCount, 0, 0, frameFirstInstance);
        }
        else
        {
            for (int permutation = 0; permutation < pipelines.Length && permutation < FEATURE_PERMUTATION_COUNT; permutation++)
            {
                if (_permutationCounts[permutation] == 0)
                    continue;
                inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, pipelines[permutation]);
                inCommandBuffer.DrawIndexed(_boundingBoxMesh.DeviceMesh.IndexCount, _permutationCounts[permutation], 0, 0, frameFirstInstance + _permutationOffsets[permutation]);
            }
        }

        inCommandBuffer.EndRendering();

        foreach (RenderImage output in outputs)
            barriers.Add(output, ImageBarrierInfo.Presets.SampledReadF);
        barriers.SubmitAndFlush(inCommandBuffer);
    }
}
