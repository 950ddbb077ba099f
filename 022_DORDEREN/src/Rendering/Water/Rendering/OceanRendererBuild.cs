/*
 * Creates the ocean's drawing resources: a shared descriptor set with the screen copies and FFT
 * maps, one pipeline layout, shader stage sets for the plain and tessellated paths, and four
 * pipelines. Build fixes the order: the shared set must exist before the layout that includes it,
 * and the underwater resources come last. BuildSharedOceanData reads the FFT map arrays from
 * OceanFFT, so those images must already exist.
 */
using System;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;
using Abstractions = Ellatix.VulkanApi.Abstractions;

namespace DORDEREN.Rendering.Water.Rendering;

public partial class OceanRenderer
{
    /// <summary>
    /// The frame resources: the screen copies, the set shared by every ocean (the copies and the
    /// FFT maps), the ocean layout with the four drawing pipelines (plain and tessellated, solid
    /// and wireframe), and the underwater pass, which reads the shared set.
    /// </summary>
    private void Build()
    {
        // These two run before the layout: BuildSharedOceanData reads the copy targets' views and
        // produces _sharedOceanDataDescriptorSetLayout, which is used just below.
        BuildScreenCopyResources();
        BuildSharedOceanData();

        // The list order gives the set numbers the ocean shaders use: global bindings at 0, shared
        // ocean data at 1, per-ocean data at 2, then atmosphere LUTs, textures, cloud shadows and
        // atmosphere data.
        _oceanPipelineLayout = _renderer.Device.CreatePipelineLayout(
        [
            GlobalShaderBindings.DescriptorSetLayout,
            _sharedOceanDataDescriptorSetLayout,
            _oceanDataDescriptorSetLayout,
            _atmosphereRenderer.GetAtmosphereLutsDescriptorSetLayout(),
            _textureSystem.Layout,
            _cloudShadowsRenderer.CloudShadowDescriptorSetLayout,
            _atmosphereRenderer.GetAtmosphereDataSetLayout()
        ]);

        _oceanShaders = RenderTechnique.CreateShaderStages(_renderer.Device,
            [ModLibrary.Get<ShaderReference>("OceanVert"), ModLibrary.Get<ShaderReference>("OceanFrag")]);
        // The tessellated stages end in the same OceanFrag as the plain path and use the same
        // layout, so only the geometry stages differ.
        _oceanTesselationShaders = RenderTechnique.CreateShaderStages(_renderer.Device,
        [
            ModLibrary.Get<ShaderReference>("OceanTessellationVert"), ModLibrary.Get<ShaderReference>("OceanTessellationControl"),
            ModLibrary.Get<ShaderReference>("OceanTessellationEvaluation"), ModLibrary.Get<ShaderReference>("OceanFrag")
        ]);

        // All four pipelines use a reverse-Z depth test with writes and no blending, so the ocean
        // is drawn opaque.
        var depthState = RenderingPresets.ReverseZDepthStencil.DepthTestWrite;
        var blendState = Abstractions.Presets.BlendState.BlendNone;
        // The pipelines differ only by shader set, render mode and the tessellation flag.
        _oceanPipeline = CreateOceanPipeline(depthState, blendState, _oceanShaders, _oceanPipelineLayout, OceanRenderMode.Solid, false);
        _oceanWirePipeline = CreateOceanPipeline(depthState, blendState, _oceanShaders, _oceanPipelineLayout, OceanRenderMode.WireFrame, false);
        _oceanTesselationPipeline = CreateOceanPipeline(depthState, blendState, _oceanTesselationShaders, _oceanPipelineLayout, OceanRenderMode.Solid, true);
        _oceanTesselationWirePipeline = CreateOceanPipeline(depthState, blendState, _oceanTesselationShaders, _oceanPipelineLayout, OceanRenderMode.WireFrame, true);

        // Built last, once the shared set it reads exists.
        BuildUnderwaterResources();
    }

    /// <summary>
    /// One combined image sampler binding per RenderResourceType, at the binding of its value: the
    /// depth and colour copies, then the displacement, slope and shading maps as arrays of the
    /// FFT cascades, tiled with the anisotropic repeat sampler. All are read in General layout.
    /// </summary>
    private unsafe void BuildSharedOceanData()
    {
        // Every stage from vertex to fragment, plus compute, can read the set, so one layout fits
        // the plain and tessellated pipelines and compute work alike.
        const VkShaderStageFlags stages = VkShaderStageFlags.Vertex | VkShaderStageFlags.TessellationControl |
                                          VkShaderStageFlags.TessellationEvaluation | VkShaderStageFlags.Fragment | VkShaderStageFlags.Compute;
        const int cascades = OceanFFT.OCEAN_CASCADE_COUNT;
        // Layout bindings take RenderResourceType values, but the writes below number them 0 to
        // Count - 1 in this order; the two agree only if Depth is 0, Color 1 and the three arrays
        // follow as listed.
        Span<VkDescriptorSetLayoutBinding> bindings =
        [
            Utils.CreateDescriptorSetLayoutBinding((int)RenderResourceType.Depth, VkDescriptorType.CombinedImageSampler, stages),
            Utils.CreateDescriptorSetLayoutBinding((int)RenderResourceType.Color, VkDescriptorType.CombinedImageSampler, stages),
            Utils.CreateDescriptorSetLayoutBinding((int)RenderResourceType.DisplacementArray, VkDescriptorType.CombinedImageSampler, stages, cascades),
            Utils.CreateDescriptorSetLayoutBinding((int)RenderResourceType.SlopesArray, VkDescriptorType.CombinedImageSampler, stages, cascades),
            Utils.CreateDescriptorSetLayoutBinding((int)RenderResourceType.ShadingDataArray, VkDescriptorType.CombinedImageSampler, stages, cascades),
        ];
        _sharedOceanDataDescriptorSetLayout = _renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo { Bindings = bindings });
        // 2 + 3 * cascades is the layout's total: two single copies plus three maps with one entry
        // per cascade.
        _sharedOceanDataDescriptorPool = _renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
        {
            MaxSets = 1,
            PoolSizes = [new VkDescriptorPoolSize { Type = VkDescriptorType.CombinedImageSampler, DescriptorCount = 2 + 3 * cascades }]
        });
        _sharedDataDescriptorSet = _renderer.Device.AllocateDescriptorSet(_sharedOceanDataDescriptorPool, _sharedOceanDataDescriptorSetLayout);

        var imageInfos = new VkDescriptorImageInfo[2 + 3 * cascades];
        // The depth copy is read with the point clamp sampler and the colour copy with linear
        // clamp.
        imageInfos[0] = new VkDescriptorImageInfo { ImageView = _depthCopyTarget.ColorImage.ImageView, Sampler = _pointClampSampler, ImageLayout = VkImageLayout.General };
        imageInfos[1] = new VkDescriptorImageInfo { ImageView = _colorCopyTarget.ColorImage.ImageView, Sampler = _linearClampSampler, ImageLayout = VkImageLayout.General };
        // Map order matches the array bindings; map m, cascade c lands at 2 + m * cascades + c, so
        // with four cascades, slopes cascade 1 is entry 7.
        RenderImage[][] maps = [_oceanFFT.Displacements, _oceanFFT.Slopes, _oceanFFT.ShadingData];
        for (int map = 0; map < maps.Length; map++)
            for (int cascade = 0; cascade < cascades; cascade++)
                imageInfos[2 + map * cascades + cascade] = new VkDescriptorImageInfo
                {
                    ImageView = maps[map][cascade].ImageView,
                    Sampler = _linearRepeatAnisotropicSampler,
                    ImageLayout = VkImageLayout.General
                };

        // Pinning keeps imageInfos in place while the writes hold pointers into it.
        fixed (VkDescriptorImageInfo* imageInfoPtr = imageInfos)
        {
            // One write per binding, so Count must equal the layout's five bindings.
            Span<VkWriteDescriptorSet> writes = stackalloc VkWriteDescriptorSet[(int)RenderResourceType.Count];
            for (int binding = 0; binding < writes.Length; binding++)
            {
                // Bindings 0 and 1 take one image each, the arrays the cascades after them.
                var first = binding < 2 ? binding : 2 + (binding - 2) * cascades;
                // For binding 4 with four cascades, first is 2 + 2 * 4 = 10, and the write takes
                // entries 10 to 13.
                writes[binding] = new VkWriteDescriptorSet
                {
                    DstSet = _sharedDataDescriptorSet,
                    DstBinding = binding,
                    DescriptorCount = binding < 2 ? 1 : cascades,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    ImageInfo = imageInfoPtr + first
                };
            }
            _renderer.Device.UpdateDescriptorSets(writes);
        }
    }
}
