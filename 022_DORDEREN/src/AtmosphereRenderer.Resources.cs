using System;
using System.Collections.Generic;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Atmosphere.Rendering;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Lighting;
using RenderCore;
using ShaderStructs = DORDEREN.Atmosphere.Rendering.ShaderStructs;

namespace DORDEREN;

public partial class AtmosphereRenderer
{
    /// <summary>
    /// The images written into the LUT set by Build: transmittance, the three aerial-perspective
    /// images, multiple scattering, the two sky images and ambient.
    /// </summary>
    private const int ATMOSPHERE_LUT_COUNT = 8;

    /// <summary>
    /// Samplers, shaders, set layouts and the data buffers are made here, and the slots are given
    /// to the planets, so the render targets are sized for them. The pipelines come with Build,
    /// which the owner calls next.
    /// </summary>
    public AtmosphereRenderer(Core.Renderer renderer, IRenderPassInfo renderPassInfo, int frameCount, RenderTarget target,
        GpuTextureSystem textureSystem, SunShadowTechnique sunShadow, RenderTarget transparenciesColor,
        RenderTarget transparenciesTransmittance, List<PlanetTransparenciesRenderer.PlanetWithTransparencyInstance> planets)
        : base(nameof(AtmosphereRenderer), renderer, renderPassInfo, [])
    {
        _frameCount = frameCount;
        _target = target;
        _textureSystem = textureSystem;
        _sunShadow = sunShadow;
        _transparenciesColor = transparenciesColor;
        _transparenciesTransmittance = transparenciesTransmittance;

        var device = renderer.Device;
        _pointClampSampler = device.CreateSampler(Presets.Sampler.SamplerPointClamped);
        _linearClampSampler = device.CreateSampler(Presets.Sampler.SamplerLinearClamped);

        _atmosphereComputeShaderReference = ModLibrary.Get<ShaderReference>("AtmosphereCompute");
        _transmittanceLutComputeShaderReference = ModLibrary.Get<ShaderReference>("TransmittanceLutCompute");
        _skyLutComputeShaderReference = ModLibrary.Get<ShaderReference>("SkyLutCompute");
        _aerialPerspectiveLutComputeShaderReference = ModLibrary.Get<ShaderReference>("AerialPerspectiveLutCompute");
        _multipleScatteringShaderReference = ModLibrary.Get<ShaderReference>("MultipleScatteringLutCompute");
        _ambientShaderReference = ModLibrary.Get<ShaderReference>("AmbientLutCompute");
        _godraysComputeShaderReference = ModLibrary.Get<ShaderReference>("GodraysCompute");
        _downscaleDepthComputeShaderReference = ModLibrary.Get<ShaderReference>("DownscaleDepthCompute");

        _transmittanceLutThreadGroups = Utils.GetComputeThreadGroups(new int2(TRANSMITTANCE_LUT_WIDTH, TRANSMITTANCE_LUT_HEIGHT), SCATTERING_COMPUTE_THREAD_GROUP_SIZE);
        _skyLutThreadGroups = Utils.GetComputeThreadGroups(new int2(SKY_LUT_WIDTH, SKY_LUT_HEIGHT), SCATTERING_COMPUTE_THREAD_GROUP_SIZE);
        _multipleScatteringLutThreadGroups = Utils.GetComputeThreadGroups(new int2(MULTIPLE_SCATTERING_LUT_WIDTH, MULTIPLE_SCATTERING_LUT_HEIGHT), SCATTERING_COMPUTE_THREAD_GROUP_SIZE);
        // The aerial-perspective volume is split into groups in X and Y and dispatched slice by
        // slice in Z.
        _apLutThreadGroups = new int3(Utils.GetComputeThreadGroups(new int2(AERIAL_PERSPECTIVE_LUT_WIDTH, AERIAL_PERSPECTIVE_LUT_HEIGHT), SCATTERING_COMPUTE_THREAD_GROUP_SIZE), AERIAL_PERSPECTIVE_LUT_DEPTH);

        // The data blocks are picked by dynamic offset; the LUTs are sampled.
        const VkShaderStageFlags stages = VkShaderStageFlags.Compute | VkShaderStageFlags.Fragment;
        var dataCounts = new Utils.BindingCounts { UniformDynamicBuffers = 1 };
        var lutCounts = new Utils.BindingCounts { ImageSamplers = ATMOSPHERE_LUT_COUNT };
        _atmosphereDataDescriptorSetLayout = Utils.BuildDescriptorSetLayout(renderer, "AtmosphereRenderer.AtmosphereData", dataCounts, stages);
        _atmosphereLutsDescriptorSetLayout = Utils.BuildDescriptorSetLayout(renderer, "AtmosphereRenderer.AtmosphereLuts", lutCounts, stages);
        _godraysDataDescriptorSetLayout = Utils.BuildDescriptorSetLayout(renderer, "AtmosphereRenderer.GodraysData", dataCounts, stages);
        DescriptorPool = Utils.CreateDescriptorPool(renderer, [dataCounts, lutCounts, dataCounts]);
        _atmosphereDataDescriptorSet = device.AllocateDescriptorSet(DescriptorPool, _atmosphereDataDescriptorSetLayout);
        _atmosphereLutsDescriptorSet = device.AllocateDescriptorSet(DescriptorPool, _atmosphereLutsDescriptorSetLayout);
        _godraysDataDescriptorSet = device.AllocateDescriptorSet(DescriptorPool, _godraysDataDescriptorSetLayout);

        // The slot count sizes the data buffer and the per-slot LUT arrays, so it comes first.
        AssignPlanetSlots(planets);
        CreateAtmosphereDataBuffer();
        CreateGodrayDataBuffer();
        BuildRenderTargets();
    }

    /// <summary>
    /// One block per viewport and frame in flight, each at GodrayReprojectionDataStride.
    /// </summary>
    private void CreateGodrayDataBuffer()
    {
        _dynamicGodrayDataBuffer = Renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "AtmosphereRenderer._dynamicGodrayDataBuffer",
            BufferUsage = VkBufferUsageFlags.UniformBuffer,
            BufferSize = GodrayReprojectionDataStride * (Program.ViewportCount * _frameCount),
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });
        _dynamicGodrayDataMemory = _dynamicGodrayDataBuffer.Map();

        VkDescriptorBufferInfo bufferInfo = new()
        {
            Buffer = _dynamicGodrayDataBuffer.VkBuffer,
            Offset = (ByteSize64)ByteSize.Zero,
            Range = (ByteSize64)ByteSize.Of<ShaderStructs.GodrayReprojectionData>()
        };
        Utils.WriteDescriptorSets(_godraysDataDescriptorSet, default, default, default,
            new Span<VkDescriptorBufferInfo>(ref bufferInfo), default, Renderer);
    }

    /// <summary>
    /// The scene depth is first reduced to the godray resolution. The godray pass then writes the
    /// history image AtmosphereData names current and reads the other one, reprojected with the
    /// planet's motion since the last godray frame taken out.
    /// </summary>
    private void RenderGodrays(CommandBuffer inCommandBuffer, int frameIndex, Viewport inViewport,
        PlanetTransparenciesRenderer.PlanetWithTransparencyInstance planetInstance, double3 planetRelativeCameraPosition)
    {
        var camera = inViewport.GetCamera();

        double4x4 worldToPlanet = double4x4.CreateTranslation(planetRelativeCameraPosition) *
                                  double4x4.CreateFromQuaternion(planetInstance.AtmosphericBody.GetCce2Ccf());
        double4x4.Invert(_previousWorldToPlanet, out var previousPlanetToWorld);
        var worldToPreviousWorld = worldToPlanet * previousPlanetToWorld;
        var godrayDataOffset = (inViewport.Index * _frameCount + frameIndex) * GodrayReprojectionDataStride;
        _dynamicGodrayDataMemory.Offset(godrayDataOffset).As<ShaderStructs.GodrayReprojectionData>() = new ShaderStructs.GodrayReprojectionData
        {
            ReprojectionMatrix = float4x4.Pack(ref worldToPreviousWorld) * _previousFrameViewProjection,
            HistoryValid = _godraysFirstFrameRendered ? 1 : 0,
        };
        _previousWorldToPlanet = worldToPlanet;
        _previousFrameViewProjection = camera.MVP.viewProjection;

        BarrierBatch barrierBatch = new(stackalloc VkImageMemoryBarrier2[4]);
        barrierBatch.Add(_target.DepthImage, ImageBarrierInfo.Presets.DepthSampledReadC);
        barrierBatch.Add(_downscaledDepth, ImageBarrierInfo.Presets.StorageWriteC);
        barrierBatch.SubmitAndFlush(inCommandBuffer);

        _depthDownscalingPassWrapper.BindPipeline(inCommandBuffer, inViewport.Index, [], []);
        inCommandBuffer.Dispatch(_godraysThreadGroups.X, _godraysThreadGroups.Y, 1);

        barrierBatch.Add(_downscaledDepth, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.Add(TransmittanceTarget, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.Add(_lowResolutionGodraysFlip, ImageBarrierInfo.Presets.StorageReadWriteC);
        barrierBatch.Add(_lowResolutionGodraysFlop, ImageBarrierInfo.Presets.StorageReadWriteC);
        barrierBatch.SubmitAndFlush(inCommandBuffer);

        // The sets follow the layouts of BuildGodraysResources, and the dynamic offsets the
        // dynamic sets among them: terrain shadow, godray data, shadow volume, atmosphere data.
        if (_cloudRenderer != null)
        {
            _godraysPassWrapper.BindPipeline(inCommandBuffer, inViewport.Index,
                [_textureSystem.DescriptorSet, _sunShadow.TerrainShadowMap.MainSet, _godraysDataDescriptorSet, _cloudRenderer.GetShadowVolumeDescriptorSet(), _atmosphereDataDescriptorSet],
                [(ByteSize32)_sunShadow.TerrainMainDynamicOffset, godrayDataOffset, frameIndex * CloudShadowVolume.ShadowVolumeDataStride, (ByteSize32)_recordingAtmosphereDataOffset]);
        }
        else
        {
            _godraysPassWrapper.BindPipeline(inCommandBuffer, inViewport.Index,
                [_textureSystem.DescriptorSet, _sunShadow.TerrainShadowMap.MainSet, _godraysDataDescriptorSet, _atmosphereDataDescriptorSet],
                [(ByteSize32)_sunShadow.TerrainMainDynamicOffset, godrayDataOffset, (ByteSize32)_recordingAtmosphereDataOffset]);
        }
        inCommandBuffer.Dispatch(_godraysThreadGroups.X, _godraysThreadGroups.Y, 1);

        // The compose pass reads both history images.
        barrierBatch.Add(_lowResolutionGodraysFlip, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.Add(_lowResolutionGodraysFlop, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.SubmitAndFlush(inCommandBuffer);

        _godraysFirstFrameRendered = true;
    }
}
