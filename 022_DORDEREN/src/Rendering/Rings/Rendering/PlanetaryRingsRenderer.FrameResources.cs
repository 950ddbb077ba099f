/*
 * Sizes and builds the planetary ring passes that depend on the screen extent and on the scene's
 * render targets. It derives the reduced volumetric resolution and its thread groups, and keeps
 * the colour images of the given targets. It creates the downscaled depth and low-resolution
 * volumetric images, then the four compute wrappers in pipeline order: 2D plane, depth downscale,
 * volumetric raymarch and upscale. Mesh rendering resources are created last.
 */
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering.Rings.Rendering.ShaderStructs;

namespace DORDEREN.Rendering.Rings.Rendering;

public partial class PlanetaryRingsRenderer
{
    /// <summary>
    /// The passes that depend on the screen: the 2D ring plane drawn into the scene and the
    /// transparency targets, the volumetric dust raymarched at a VOLUMETRIC_RINGS_UPSCALING_WIDTH ×
    /// VOLUMETRIC_RINGS_UPSCALING_HEIGHT reduced size over a downscaled depth and upscaled back,
    /// and the mesh culling and drawing resources sized from PopulatePlanets' counts. Every pass
    /// takes the ring's own set after the wrapper's.
    /// </summary>
    private void BuildFrameResources(RenderTarget offscreenTarget, RenderTarget transparenciesColor, RenderTarget transparenciesTransmittance,
        bool logVramUsage)
    {
        _screenWidth = _renderer.Extent.Width;
        _screenHeight = _renderer.Extent.Height;
        // Ceiling division, so partial blocks at the edges are kept. For example, a width of 1921
        // with an upscaling width of 2 gives (1921 + 1) / 2 = 961.
        _volumetricRenderingWidth = (_screenWidth + VOLUMETRIC_RINGS_UPSCALING_WIDTH - 1) / VOLUMETRIC_RINGS_UPSCALING_WIDTH;
        _volumetricRenderingHeight = (_screenHeight + VOLUMETRIC_RINGS_UPSCALING_HEIGHT - 1) / VOLUMETRIC_RINGS_UPSCALING_HEIGHT;
        // Stored for the volumetric dispatch, which covers the reduced image rather than the full
        // screen.
        _volumetricThreadGroups = Utils.GetComputeThreadGroups(new int2(_volumetricRenderingWidth, _volumetricRenderingHeight), COMPUTE_THREAD_GROUP_SIZE);

        // Only the colour images are taken from the targets; the offscreen depth is handed
        // straight to the wrappers below.
        _sceneColor = offscreenTarget.ColorImage;
        _transparenciesColor = transparenciesColor.ColorImage;
        _transparenciesTransmittance = transparenciesTransmittance.ColorImage;

        var reduced = new VkExtent2D(_volumetricRenderingWidth, _volumetricRenderingHeight);
        // Both reduced images share one extent, so depth and volumetric colour line up texel for
        // texel. Depth is a single 32-bit float; the volumetric result is half-float RGBA.
        _downscaledDepth = RenderImage.CreateColorStorage(_renderer, "Rings Downscaled Depth", reduced, VkFormat.R32Sfloat);
        _lowResolutionVolumetricRings = RenderImage.CreateColorStorage(_renderer, "Rings Low Res Volumetrics", reduced, VkFormat.R16G16B16A16Sfloat);

        // Sized to RingPushConstData. Only the 2D pipeline lists this range.
        _pushConstantRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Compute,
            Offset = ByteSize.Zero,
            Size = ByteSize.Of<RingPushConstData>()
        };

        _2dPipeline = new ComputePipelineWrapper(
            storageImages: [_sceneColor, _transparenciesColor, _transparenciesTransmittance],
            depthImages: [offscreenTarget.DepthImage],
            compShader: ModLibrary.Get<ShaderReference>("Ring2DCompute"),
            setLayouts: [_ringDescriptorSetLayout],
            pushConstantRanges: [_pushConstantRange],
            framesInFlight: _frameCount,
            renderer: _renderer,
            debugName: $"{nameof(PlanetaryRingsRenderer)}._2dPipeline",
            clampSampler: Program.PointClampedSampler,
            repeatSampler: Program.LinearClampedSampler);

        // This pass has no ring set layout and no push range; it only reduces the full depth into
        // _downscaledDepth.
        _depthDownscalingPassWrapper = new ComputePipelineWrapper(
            storageImages: [_downscaledDepth],
            depthImages: [offscreenTarget.DepthImage],
            compShader: ModLibrary.Get<ShaderReference>("DownscaleDepthCompute"),
            framesInFlight: _frameCount,
            renderer: _renderer,
            debugName: $"{nameof(PlanetaryRingsRenderer)}._depthDownscalingPassWrapper",
            clampSampler: Program.PointClampedSampler,
            repeatSampler: Program.LinearClampedSampler);

        // Takes the downscaled depth as a storage image and has no full-resolution depth input.
        _volumetricPipeline = new ComputePipelineWrapper(
            storageImages: [_lowResolutionVolumetricRings, _downscaledDepth],
            compShader: ModLibrary.Get<ShaderReference>("RingVolumetricCompute"),
            setLayouts: [_ringDescriptorSetLayout],
            framesInFlight: _frameCount,
            renderer: _renderer,
            debugName: $"{nameof(PlanetaryRingsRenderer)}._volumetricPipeline",
            clampSampler: Program.PointClampedSampler,
            repeatSampler: Program.LinearClampedSampler);

        // The upscale pass binds every image involved: the low-resolution result, the reduced
        // depth, the full depth, and the same three scene targets the 2D pipeline takes.
        _upscalingWrapper = new ComputePipelineWrapper(
            storageImages: [_sceneColor, _transparenciesColor, _transparenciesTransmittance, _lowResolutionVolumetricRings, _downscaledDepth],
            depthImages: [offscreenTarget.DepthImage],
            compShader: ModLibrary.Get<ShaderReference>("RingVolumetricUpscaleCompute"),
            setLayouts: [_ringDescriptorSetLayout],
            framesInFlight: _frameCount,
            renderer: _renderer,
            debugName: $"{nameof(PlanetaryRingsRenderer)}._upscalingWrapper",
            clampSampler: Program.PointClampedSampler,
            repeatSampler: Program.LinearClampedSampler);

        // Runs last, and it is the only step here that receives logVramUsage.
        CreateMeshRenderingResources(logVramUsage);
    }
}
