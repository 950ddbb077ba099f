/*
 * Keeps one cloud shadow descriptor set per celestial body and hands out a fallback set for bodies
 * that have none. The constructor creates the shared three-binding layout and the linear-repeat
 * sampler, plus a tiny primed 3D image and a zero-layer CloudShadowRenderData that together make
 * up the fallback. PopulatePlanets rebuilds the per-body map from cloud layer data,
 * UpdateCloudShadowsDynamicData forwards per-frame updates to one body's entry, and
 * GetDescriptorSet picks the set to bind.
 */
using System;
using System.Collections.Generic;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using Core;

namespace DORDEREN.Atmosphere.Rendering;

public class CloudShadowsRenderer : IDisposable
{
    readonly DescriptorSetLayoutEx _cloudShadowDescriptorSetLayout;
    public DescriptorSetLayoutEx CloudShadowDescriptorSetLayout => _cloudShadowDescriptorSetLayout;

    readonly Renderer _renderer;
    readonly VkSampler _linearRepeatSampler;
    public const int MAX_CLOUD_SHADOWS_PER_PLANET = 4;
    private int _frameCount;
    public enum RenderResourceType
    {
        NoiseTexture,
        StaticData,
        DynamicData,
        Count
    }

    /// <summary>
    /// Keyed by body hash; PopulatePlanets replaces all entries at once.
    /// </summary>
    readonly Dictionary<KeyHash, CloudShadowRenderData> PlanetToCloudShadowData = new();
    private CloudShadowRenderData _noShadowData;
    private RenderImage _dummy3dTarget;
    public CloudShadowsRenderer(Renderer inRenderer, int inFrameCount)
    {
        _renderer = inRenderer;
        // Stored so that every CloudShadowRenderData is created with the same number of per-frame
        // slices.
        _frameCount = inFrameCount;
        // Create the Descriptor Set Layout
        var device = _renderer.Device;
        // 3 descriptors: texture; static ubo; dynamic ubo
        _cloudShadowDescriptorSetLayout = device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo()
        {
            Bindings = 
            [
                new VkDescriptorSetLayoutBinding { Binding = 0, DescriptorType = VkDescriptorType.CombinedImageSampler, DescriptorCount = 1, StageFlags = VkShaderStageFlags.Fragment },
                new VkDescriptorSetLayoutBinding { Binding = 1, DescriptorType = VkDescriptorType.UniformBuffer, DescriptorCount = 1, StageFlags = VkShaderStageFlags.Fragment },
                new VkDescriptorSetLayoutBinding { Binding = 2, DescriptorType = VkDescriptorType.UniformBufferDynamic, DescriptorCount = 1, StageFlags = VkShaderStageFlags.Fragment }
            ]
        });
        // Create samplers
        // Kind of annoying should be able to set defaults but don't think the binding allows that. Create the sampler here and then store
        // the handle.
        _linearRepeatSampler = _renderer.Device.CreateSampler(Ellatix.VulkanApi.Abstractions.Presets.Sampler.SamplerLinearRepeat);
        // A 1x1x2 single-channel volume stands in for the noise texture, so binding 0 of the
        // fallback set always points at a valid image view.
        _dummy3dTarget = RenderImage.CreateVolumeStorage(_renderer, "Cloud Shadows Dummy 3D Target", new VkExtent3D(1, 1, 2), VkFormat.R8Unorm, 1);
        // The image is primed and waited on before any set references it, so it is in the expected
        // state when first used.
        Utils.PrimeRenderImageAndWait(_renderer, _dummy3dTarget, ImageBarrierInfo.Presets.StorageReadF);
        // Passing null layers gives LayerCount 0, so shaders bound to this set see no cloud
        // layers.
        _noShadowData = new CloudShadowRenderData(_renderer, _frameCount, null, _linearRepeatSampler, _cloudShadowDescriptorSetLayout, _dummy3dTarget);
    }
	
    
    public void PopulatePlanets(Dictionary<KeyHash, CloudLayerRenderData[]> cloudLayerRenderDatas, RenderImage noiseTarget)
    {
        // Old entries are disposed before the map is cleared, because clearing alone would not
        // release their pools and buffers.
        foreach (var cloudShadowData in PlanetToCloudShadowData.Values)
            cloudShadowData.Dispose();

        PlanetToCloudShadowData.Clear();
        foreach (var celestialId in cloudLayerRenderDatas.Keys)
        {
            var layers = cloudLayerRenderDatas[celestialId];
            PlanetToCloudShadowData[celestialId] = new CloudShadowRenderData(_renderer, _frameCount, layers, _linearRepeatSampler, _cloudShadowDescriptorSetLayout, noiseTarget);
        }
    }

    /// <summary>
    /// Uses the dictionary indexer, so a body hash that PopulatePlanets did not add throws
    /// KeyNotFoundException.
    /// </summary>
    public void UpdateCloudShadowsDynamicData(KeyHash bodyHash, int frameIndex, CloudLayerRenderData[] activeLayerData) => PlanetToCloudShadowData[bodyHash].UpdateCloudShadowsDynamicData(frameIndex, activeLayerData);

    public VkDescriptorSet GetDescriptorSet(Celestial celestial)
    {
        // The fallback set is returned when clouds are hidden or the body has no entry, so callers
        // always get a set they can bind.
        if (GameSettings.ShowClouds() && PlanetToCloudShadowData.TryGetValue(celestial.Hash, out var cloudShadowRenderData))
        {
            return cloudShadowRenderData.CloudShadowDescriptorSet;
        }

        return _noShadowData.CloudShadowDescriptorSet;
    }

    /// <summary>
    /// The layout, sampler and dummy image are destroyed only after every set that uses them has
    /// been released.
    /// </summary>
    public void Dispose()
    {
        foreach (var cloudShadowRenderData in PlanetToCloudShadowData.Values)
            cloudShadowRenderData.Dispose();
        _noShadowData.Dispose();
        _renderer.Device.DestroyDescriptorSetLayout(_cloudShadowDescriptorSetLayout);
        _renderer.Device.DestroySampler(_linearRepeatSampler);
        _dummy3dTarget.Dispose();
    }
}
