/*
 * Draws each planet's ocean as a billboarded sphere mesh on top of the scene that has already been
 * rendered. The constructor creates the samplers, the OceanFFT wave generator, and the culling
 * buffers and descriptors. It then calls Build and registers one OceanRenderData per ocean planet,
 * keyed by the planet's Hash. Each Render call does the following in order: picks a mesh LOD from
 * camera altitude, builds the mesh matrix, writes per-frame uniform and wind data, runs the FFT
 * wave pass, copies screen colour and depth, optionally culls triangles on the GPU into a
 * per-frame index buffer, and draws with one of four pipelines. Per-frame resources are indexed by
 * frameIndex, which must stay below the frame count given to the constructor.
 */
using Ellatix;
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.ShaderC;
using Ellatix.TextureApi;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DORDEREN.Atmosphere.Rendering;
using DORDEREN.Rendering.Lighting;
using DORDEREN.Rendering.Water.Data;
using DORDEREN.Rendering.Water.Rendering.ShaderStructs;
using RenderCore;
using static Ellatix.ByteSize;
using Abstractions = Ellatix.VulkanApi.Abstractions;

namespace DORDEREN.Rendering.Water.Rendering;

public partial class OceanRenderer : IDisposable
{
    /// <summary>
    /// Size of one per-frame slot of ocean uniform data, rounded up to the minimum uniform offset
    /// alignment so that frameIndex * stride is a legal dynamic offset. For example, a 200-byte
    /// struct with a 256-byte alignment gives a 256-byte stride.
    /// </summary>
    public static readonly ByteSize DynamicOceanDataStride = Of<DynamicOceanData>().AlignTo(Utils.MinUniformBufferOffsetAlignment);
    /// <summary>
    /// Same rounding for the culling uniform data. CreateCullingDataBuffer sizes its buffer by this
    /// stride, and PerformCulling binds the slot frameIndex * stride.
    /// </summary>
    public static readonly ByteSize OceanCullingDataStride = Of<OceanCullingData>().AlignTo(Utils.MinUniformBufferOffsetAlignment);

    /// <summary>
    /// Fraction of the mean radius used by GetOceanHeightAtPositionCcf. Up to this planar distance
    /// the wave displacement counts fully; it then fades linearly and reaches zero at twice this
    /// distance.
    /// </summary>
    public const double DISPLACEMENT_FADE_START_RATIO = 0.1;

    public enum RenderResourceType
    {
        Depth,
        Color,
        DisplacementArray,
        SlopesArray,
        ShadingDataArray,

        /// <summary>
        /// Kept last so its value equals the number of resource kinds above it.
        /// </summary>
        Count
    }

    /// <summary>
    /// Feeds the render-mode combo in OnDrawUi; the constructor calls RegisterMapper on it.
    /// </summary>
    private static readonly StringEnumCollection<OceanRenderMode> OceanRenderModes = new(true);

    private RenderTarget _target;
    private int _frameCount;
    private readonly Core.Renderer _renderer;

    /// <summary>
    /// Filled by PopulatePlanets. Render, PerformReadBack and the height queries do nothing for a
    /// body whose Hash is not present here.
    /// </summary>
    public Dictionary<KeyHash, OceanRenderData> _celestialToOceanRenderData = [];
    /// <summary>
    /// The same planets as the dictionary, in registration order; the editor menu lists them from
    /// here.
    /// </summary>
    private List<AtmosphericBody> _planetsWithOceans = [];


    /// <summary>
    /// The three samplers are created in the constructor, handed to OceanFFT and the compute
    /// wrappers, and destroyed only in Dispose.
    /// </summary>
    private readonly VkSampler _pointClampSampler;
    private readonly VkSampler _linearClampSampler;
    private readonly VkSampler _linearRepeatAnisotropicSampler;

    /// <summary>
    /// Destroyed in DestroyFrameResources. PerformRendering picks one of the four pipelines from
    /// the tessellation flag and _renderMode.
    /// </summary>
    private VkPipelineLayout _oceanPipelineLayout;
    private VkPipeline _oceanPipeline;
    private VkPipeline _oceanTesselationPipeline;

    private VkPipeline _oceanWirePipeline;
    private VkPipeline _oceanTesselationWirePipeline;

    private Abstractions.ShaderStages _oceanShaders;
    private Abstractions.ShaderStages _oceanTesselationShaders;

    /// <summary>
    /// One plain uniform buffer, one dynamic uniform buffer and three image samplers. The same
    /// counts build the layout and every OceanRenderData, so the two always agree.
    /// </summary>
    private Utils.BindingCounts _oceanDataBindingCounts;

    private DescriptorSetLayoutEx _oceanDataDescriptorSetLayout;
    private DescriptorSetLayoutEx _sharedOceanDataDescriptorSetLayout;
    private DescriptorPoolEx _sharedOceanDataDescriptorPool;

    private VkDescriptorSet _sharedDataDescriptorSet;

    private DescriptorPoolEx _cullingDescriptorPool;
    private DescriptorSetLayoutEx _cullingDescriptorSetLayout;

    /// <summary>
    /// One set per frame in flight, rewritten by UpdateCullingData before each culling dispatch.
    /// </summary>
    private VkDescriptorSet[] _cullingDescriptorSet;

    /// <summary>
    /// One output index buffer per frame, written by the culling shader and then bound as the index
    /// buffer for the indirect draw.
    /// </summary>
    Abstractions.BufferEx[] _cullingIndexBuffers = [];

    /// <summary>
    /// Copied into StaticOceanData every frame in Render.
    /// </summary>
    private float _tessellationEdgeLengthPixels = 8f;

    /// <summary>
    /// Camera altitude above the ocean sphere below which Render switches to the tessellation
    /// pipelines. It is also written into StaticOceanData.
    /// </summary>
    private float _tessellationRangeMeters = 20_000f;

    OceanRenderMode _renderMode = OceanRenderMode.Solid;

    /// <summary>
    /// When false, Render skips the culling dispatch and PerformRendering draws the full LOD index
    /// buffer directly.
    /// </summary>
    private bool _useFrustumCulling = true;

    /// <summary>
    /// Written by the screen-copy compute pass before the ocean draw; the depth copy is a
    /// single-channel float image.
    /// </summary>
    private RenderTarget _colorCopyTarget;
    private RenderTarget _depthCopyTarget;
    private ComputePipelineWrapper _copyWrapper;
    /// <summary>
    /// Dispatch size that covers the render extent in 8x8 groups.
    /// </summary>
    private int2 _screenCopyThreadGroups;

    public const int COPY_COMPUTE_THREAD_GROUP_SIZE = 8;

    private ComputePipelineWrapper _underwaterPipeline;
    private int2 _underwaterThreadGroups;
    public const int UNDERWATER_COMPUTE_THREAD_GROUP_SIZE = 8;

    private const double UNDERWATER_ALTITUDE_MARGIN = 2;

    SunShadowTechnique _sunShadow;
    AtmosphereRenderer _atmosphereRenderer;
    PlanetRenderer _planetRenderer;
    CloudRenderer _cloudRenderer;
    CloudShadowsRenderer _cloudShadowsRenderer;
    GpuTextureSystem _textureSystem;

    private OceanFFT _oceanFFT;

    /// <summary>
    /// Passed by ref to GetBillboardRotation, so their values carry over from one frame to the
    /// next.
    /// </summary>
    private double3? _billboardUpVector = null;
    private double3? _lastBillboardFwd = null;

    /// <summary>
    /// The order matters. OceanFFT must exist before InitializeCulling, because the culling
    /// pipeline binds its MaxDisplacementBuffer. The ocean data layout must exist before
    /// PopulatePlanets, because each OceanRenderData is created against it.
    /// </summary>
    public OceanRenderer(Core.Renderer renderer, int inFrameCount, RenderTarget target, SunShadowTechnique sunShadow, AtmosphereRenderer atmosphereRenderer, PlanetRenderer planetRenderer, CloudRenderer cloudRenderer, CloudShadowsRenderer cloudShadowsRenderer, GpuTextureSystem textureSystem, RenderTarget colorCopyTarget)
    {
        _renderer = renderer;
        DeviceEx device = _renderer.Device;
        _frameCount = inFrameCount;
        _target = target;
        _colorCopyTarget = colorCopyTarget;
        _sunShadow = sunShadow;

        _atmosphereRenderer = atmosphereRenderer;
        _planetRenderer = planetRenderer;
        _cloudRenderer = cloudRenderer;
        _cloudShadowsRenderer = cloudShadowsRenderer;

        _textureSystem = textureSystem;

        _pointClampSampler = device.CreateSampler(Abstractions.Presets.Sampler.SamplerPointClamped);
        _linearClampSampler = device.CreateSampler(Abstractions.Presets.Sampler.SamplerLinearClamped);

        // Copy of the linear-repeat preset with 4x anisotropic filtering enabled.
        var samplerInfo = Abstractions.Presets.Sampler.SamplerLinearRepeat;
        samplerInfo.AnisotropyEnable = true;
        samplerInfo.MaxAnisotropy = 4f;
        _linearRepeatAnisotropicSampler = device.CreateSampler(samplerInfo);

        // Must be set before CreateOceanDataDescriptorSetLayout, which sizes its bindings from
        // these counts.
        _oceanDataBindingCounts = new Utils.BindingCounts
        {
            UniformBuffers = 1,
            UniformDynamicBuffers = 1,
            ImageSamplers = 3
        };

        _oceanFFT = new OceanFFT(_renderer, inFrameCount, _pointClampSampler, _linearClampSampler, _linearRepeatAnisotropicSampler);

        InitializeCulling(renderer, inFrameCount, device);
        CreateOceanDataDescriptorSetLayout();

        Build();
        PopulatePlanets();
        OceanRenderModes.RegisterMapper();
    }

    /// <summary>
    /// Creates the culling buffers and descriptors, then the compute pipeline. The indirect-args
    /// buffer and the FFT's max-displacement buffer are passed as extra buffers, so both must
    /// already exist here.
    /// </summary>
    private void InitializeCulling(Core.Renderer renderer, int inFrameCount, Device device)
    {
        InitializeIndirectArgsBuffer();
        CreateCullingIndexBuffers(renderer, inFrameCount);
        CreateCullingDescriptors(renderer, device);
        CreateCullingDataBuffer(renderer, inFrameCount);
        _cullingComputePipeline = new ComputePipelineWrapper(
        [], [], [], [],
        ModLibrary.Get<ShaderReference>("OceanFrustumCullingCompute"),
            [_cullingDescriptorSetLayout],
            [], _frameCount, renderer, nameof(OceanRenderer) + ".CullingPass", _pointClampSampler, _linearClampSampler, VkShaderStageFlags.Compute,
            [],
            [
                _indirectDrawIndexedArgumentBuffer.VkBuffer,
                _oceanFFT.MaxDisplacementBuffer.VkBuffer
            ]);
    }

    private void CreateOceanDataDescriptorSetLayout()
    {
        // Stack buffer sized by the binding counts. WriteBindings fills it for every graphics and
        // compute stage that reads ocean data.
        Span<VkDescriptorSetLayoutBinding> bindings = stackalloc VkDescriptorSetLayoutBinding[_oceanDataBindingCounts.LayoutCount];
        Utils.WriteBindings(bindings, VkShaderStageFlags.Vertex | VkShaderStageFlags.TessellationControl | VkShaderStageFlags.TessellationEvaluation | VkShaderStageFlags.Fragment | VkShaderStageFlags.Compute, _oceanDataBindingCounts);

        _oceanDataDescriptorSetLayout = Abstractions.DescriptorSetLayoutExExtensions.CreateDescriptorSetLayout(
            _renderer.Device,
            new DescriptorSetLayoutEx.CreateInfo()
            {
                Bindings = bindings
            });
    }

    /// <summary>
    /// Builds the underwater compute pass, which reads the target's colour and depth images. It has
    /// one push-constant range the size of UnderwaterData, and its dispatch covers the render
    /// extent in groups of UNDERWATER_COMPUTE_THREAD_GROUP_SIZE.
    /// </summary>
    private void BuildUnderwaterResources()
    {
        var pushRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Compute,
            Offset = ByteSize.Zero,
            Size = Of<UnderwaterData>()
        };

        _underwaterPipeline = new ComputePipelineWrapper(
            [_target.ColorImage], [_target.DepthImage], [], [],
            ModLibrary.Get<ShaderReference>("UnderwaterPostProcessCompute"),
            [_sharedOceanDataDescriptorSetLayout, _oceanDataDescriptorSetLayout], [pushRange],
            1, _renderer, nameof(OceanRenderer) + ".UnderwaterPass", _pointClampSampler, _linearClampSampler,
            VkShaderStageFlags.Compute);

        _underwaterThreadGroups = Utils.GetComputeThreadGroups(new int2(_renderer.Extent.Width, _renderer.Extent.Height), UNDERWATER_COMPUTE_THREAD_GROUP_SIZE);
    }

    /// <summary>
    /// Creates a float depth-copy target the size of the render extent. It waits until that image
    /// is in a storage-read/write layout, then builds a compute pass that writes the colour and
    /// depth copies from the target's depth and colour views.
    /// </summary>
    private void BuildScreenCopyResources()
    {
        var width = _renderer.Extent.Width;
        var height = _renderer.Extent.Height;

        _depthCopyTarget = new RenderTarget(_renderer, "Ocean Depth Copy", new VkExtent2D(width, height), VkFormat.R32Sfloat, VkFormat.Undefined, 1, VkSampleCountFlags.Count1, true);
        Utils.PrimeRenderImageAndWait(_renderer, _depthCopyTarget.ColorImage, ImageBarrierInfo.Presets.StorageReadWriteFc);

        _copyWrapper = new ComputePipelineWrapper(
            [_colorCopyTarget.ColorImage, _depthCopyTarget.ColorImage], [], [], [],
            ModLibrary.Get<ShaderReference>("CopyScreenCompute"),
            [], [],
            1, _renderer, nameof(OceanRenderer) + ".ScreenCopyPass", _pointClampSampler, _linearClampSampler,
            0,
            [_target.DepthImage.ImageView, _target.ColorImage.ImageView]);

        _screenCopyThreadGroups = Utils.GetComputeThreadGroups(new int2(width, height), COPY_COMPUTE_THREAD_GROUP_SIZE);
    }

    /// <summary>
    /// Returns without registering anything when there is no current system. Bodies with no ocean
    /// reference are skipped. An ocean without a mesh collection throws, and for the others the
    /// populated collection replaces the stored one before its render data is created.
    /// </summary>
    private void PopulatePlanets()
    {
        if (Universe.CurrentSystem is null)
            return;

        foreach (var planet in Universe.CurrentSystem.All.OfType<AtmosphericBody>())
        {
            var ocean = planet.BodyTemplate.OceanReference;

            if (ocean == null)
                continue;

            if (ocean.MeshCollection is not null)
                ocean.MeshCollection = ocean.MeshCollection.Populate();
            else
                throw new Exception($"Ocean on {planet.Id} has no mesh collection");

            _celestialToOceanRenderData[planet.Hash] = OceanRenderData.Create(planet, ocean, _renderer, _oceanDataDescriptorSetLayout, _oceanDataBindingCounts, _frameCount, _linearRepeatAnisotropicSampler);
            _planetsWithOceans.Add(planet);
        }
    }

    /// <summary>
    /// Maximum displacement plus transparency depth. The displacement is estimated from the ocean
    /// reference and replaced by the registered render data's measured MaxDisplacement when
    /// available. The ! assumes the body has an ocean.
    /// </summary>
    public double GetMaxVisibleDepth(Celestial celestial)
    {
        var oceanRef = celestial.BodyTemplate.OceanReference!;
        var maxDisplacement = OceanRenderData.EstimateMaxDisplacement(oceanRef);

        if (_celestialToOceanRenderData.TryGetValue(celestial.Hash, out OceanRenderData? renderData))
            maxDisplacement = renderData.MaxDisplacement;

        return maxDisplacement + oceanRef.TransparencyDepth;
    }

    /// <summary>
    /// Bilinearly samples the wind texture at uv and returns a blended scalar. Compressed BC1 and
    /// BC4 texels are decoded one at a time; for other formats the first byte of each texel is read
    /// and divided by 255.
    /// </summary>
    private float SampleWindMap(float2 uv, RenderCore.TextureAsset textureAsset)
    {
        var width = textureAsset.Texture.Width;
        var height = textureAsset.Texture.Height;

        var data = textureAsset.Texture.Data;
        var format = VkUtils.ToVkFormat(textureAsset.Texture.Format);

        // Subtracting 0.5 puts texel centres on whole numbers. For example, with width 4 and u =
        // 0.5, px = 1.5, so ix = 1 and fx = 0.5, and texels 1 and 2 are blended equally.
        var px = uv.X * width - 0.5f;
        var py = uv.Y * height - 0.5f;

        var ix = (int)MathF.Floor(px);
        var iy = (int)MathF.Floor(py);
        var fx = px - ix;
        var fy = py - iy;

        // Neighbours are clamped to the texture, so samples at the edges repeat the border texel
        // instead of reading outside the data.
        var x0 = Math.Clamp(ix, 0, width - 1);
        var y0 = Math.Clamp(iy, 0, height - 1);
        var x1 = Math.Clamp(ix + 1, 0, width - 1);
        var y1 = Math.Clamp(iy + 1, 0, height - 1);

        float s00, s10, s01, s11;

        if (format == VkFormat.Bc1RgbaUnormBlock)
        {
            s00 = TextureAsset.DecodeBc1Single(data, width, height, x0, y0);
            s10 = TextureAsset.DecodeBc1Single(data, width, height, x1, y0);
            s01 = TextureAsset.DecodeBc1Single(data, width, height, x0, y1);
            s11 = TextureAsset.DecodeBc1Single(data, width, height, x1, y1);
        }
        else if (format == VkFormat.Bc4UnormBlock)
        {
            s00 = TextureAsset.DecodeBc4UnormSingle(data, width, height, x0, y0);
            s10 = TextureAsset.DecodeBc4UnormSingle(data, width, height, x1, y0);
            s01 = TextureAsset.DecodeBc4UnormSingle(data, width, height, x0, y1);
            s11 = TextureAsset.DecodeBc4UnormSingle(data, width, height, x1, y1);
        }
        else
        {
            // Row pitch of mip 0. The byte offset of a texel is row * pitch + column *
            // bytesPerTexel.
            var rowPitch = (int)textureAsset.Texture.RowPitch(0);
            var bpp = (int)TextureAsset.BytesPerTexel(format);

            s00 = data[y0 * rowPitch + x0 * bpp] / 255f;
            s10 = data[y0 * rowPitch + x1 * bpp] / 255f;
            s01 = data[y1 * rowPitch + x0 * bpp] / 255f;
            s11 = data[y1 * rowPitch + x1 * bpp] / 255f;
        }

        // Blends horizontally on the two rows, then vertically between them.
        var top = s00 + fx * (s10 - s00);
        var bot = s01 + fx * (s11 - s01);

        return top + fy * (bot - top);
    }

    /// <summary>
    /// When _debugOverrideWind is off, Render overwrites these with the body's values every frame,
    /// so editor edits only take effect with the override on.
    /// </summary>
    public float DebugWindSpeed = 7f;
    public float DebugWindDirection = 0f;
    public float DebugWindDirectionality = 1f;
    public float DebugFoamAmount = 0.5f;

    public float DebugWindFetch = 800_000;
    public float DebugDepth = 1000;
    public float DebugG = 9.81f;
    public float WindMapValue = 1;

    /// <summary>
    /// Smoothed wind inputs actually passed to the FFT; Render moves them 1% toward the target
    /// value each call.
    /// </summary>
    public float EffectiveWindSpeed = 9f;
    public float EffectiveFetch = 5f;

    public float UnderwaterExtinctionScale = 1f;
    public float UnderwaterInscatterScale = 1f;

    bool _debugOverrideWind = false;

    /// <summary>
    /// Returns at once when ocean display is off or the body has no registered render data.
    /// </summary>
    public void Render(Celestial atmosphericBody, CommandBuffer inCommandBuffer, Viewport inViewport, int frameIndex)
    {
        if (!GameSettings.ShowOcean() || !_celestialToOceanRenderData.TryGetValue(atmosphericBody.Hash, out OceanRenderData? oceanRenderData))
            return;

        using var _ = inCommandBuffer.TagRegion(Profiler.GpuTag.Ocean, atmosphericBody.BodyTemplate.Id);

        // Without a terrain renderer the sets keep the height map they were made with (the blank
        // cubemap when the body has none).
        if (_planetRenderer is not null)
            oceanRenderData.UpdateHeightMapView(_renderer, _planetRenderer.GetHeightView(atmosphericBody), frameIndex);

        var measuredDisplacement = _oceanFFT.MeasuredMaxDisplacement;

        // MaxDisplacement changes only while the FFT has measured a positive displacement;
        // otherwise it keeps its last value.
        if (measuredDisplacement > 0f)
        {
            oceanRenderData.MaxDisplacement = oceanRenderData.GerstnerMaxDisplacement + measuredDisplacement;
        }

        var meshCollection = atmosphericBody.BodyTemplate.OceanReference!.MeshCollection;
        // Camera altitude is given in kilometres and is converted to metres for the LOD lookup.
        var lodLevel = meshCollection.GetLodLevel(inViewport.GetCamera().CurrentAltitudeKm * 1000);
        var currentLod = meshCollection.Get(lodLevel);

        var cameraPlanetRelativeVector = inViewport.GetCamera().GetPositionEgo(atmosphericBody);

        doubleQuat cce2ccf = atmosphericBody.GetCce2Ccf();
        doubleQuat ccf2Cce = atmosphericBody.GetCcf2Cce();

        // Camera position relative to the body, rotated by cce2ccf into the frame the billboard
        // rotation is computed in.
        double3 cameraPositionCcf = double3.Transform(cameraPlanetRelativeVector, cce2ccf);

        double4x4 billboardRotation = PlanetRenderer.GetBillboardRotation(
            cameraPositionCcf,
            inViewport.GetCamera().GetUpEcl(),
            currentLod,
            atmosphericBody.MeanRadius,
            ref _billboardUpVector,
            ref _lastBillboardFwd);

        // The billboard rotation is followed by the ccf2Cce conversion so the mesh ends up in the
        // same frame as the camera-relative translation.
        double4x4 ccf2CceMatrix = double4x4.CreateFromQuaternion(ccf2Cce);
        billboardRotation = billboardRotation * ccf2CceMatrix;

        double4x4 scaleMatrix = double4x4.CreateScale(atmosphericBody.MeanRadius);

        // HACK: shifts the zero-area part of the mesh from the south pole to the north pole. We need it to be
        // in the south pole because that's where the heightmap ends and normal calculations break.
        var ccfSouthPole = new double3(0, 0, 1);
        // Translation by one unit along z, applied to the unit mesh before it is scaled by
        // MeanRadius.
        var southPoleOffset = double4x4.CreateTranslation(-ccfSouthPole);

        var translation = double4x4.CreateTranslation(cameraPlanetRelativeVector);

        // Composed as shift, scale, rotation, camera-relative translation, then packed to single
        // precision for the GPU.
        float4x4 meshMatrix = ((southPoleOffset * scaleMatrix) * billboardRotation * translation).Pack();

        // Despite its name, this is the camera position minus the body position. Normalised, it is
        // used below as a direction for the tangent frame and the wind-map lookup.
        var vectorPlanetToSun = inViewport.GetCamera().PositionEcl - atmosphericBody.GetPositionEcl();
        var normalizedSunVector = vectorPlanetToSun.Normalized();

        oceanRenderData.UpdateTangentFrameData(normalizedSunVector, frameIndex, cce2ccf, ccf2Cce, meshMatrix);
        // Distance from the body centre minus OceanRadius. It is negative when the camera is below
        // the ocean level.
        var altitudeOverOceanLevel = cameraPlanetRelativeVector.Length() - oceanRenderData.OceanRadius;

        // For example, at 5,000 m with the default range of 20,000 m the tessellation pipelines
        // are used.
        var useTesselation = altitudeOverOceanLevel < _tessellationRangeMeters;
        // A reference into mapped memory, so the writes below go straight into the uniform buffer.
        ref var staticOceanData = ref oceanRenderData.OceanStaticDataMemory.As<StaticOceanData>();
        staticOceanData.TessellationEdgeLengthPixels = _tessellationEdgeLengthPixels;
        staticOceanData.TessellationRangeMeters = _tessellationRangeMeters;

        // Reset every call, so a body without a wind texture uses its MaxWindSpeed and
        // MaxWindFetch.
        WindMapValue = 1f;

        if (atmosphericBody.BodyTemplate.OceanReference!.WindWaves.WindTexture is not null)
        {
            // The wind map is sampled at the UV of the point in the direction of the normalised
            // vector above, in the body's ccf frame.
            double3 pointDirectionCCF = double3.Transform(normalizedSunVector, cce2ccf);
            float2 uvFromCcf = Celestial.GetUvAtPositionCcf(pointDirectionCCF);
            WindMapValue = SampleWindMap(uvFromCcf, atmosphericBody.BodyTemplate.OceanReference.WindWaves.WindTexture.TextureAsset);
        }

        // Wind speed and fetch interpolate between the body's min and max by the map value. For
        // example, min 5, max 15 and value 0.3 give 8.
        float windSpeed = float.Lerp((float)(double)atmosphericBody.BodyTemplate.OceanReference.WindWaves.MinWindSpeed,
            (float)(double)atmosphericBody.BodyTemplate.OceanReference.WindWaves.MaxWindSpeed, WindMapValue);

        float fetch = float.Lerp((float)(double)atmosphericBody.BodyTemplate.OceanReference.WindWaves.MinWindFetch,
            (float)(double)atmosphericBody.BodyTemplate.OceanReference.WindWaves.MaxWindFetch, WindMapValue);

        float directionality = (float)atmosphericBody.BodyTemplate.OceanReference.WindWaves.Directionality;
        float depth = (float)atmosphericBody.BodyTemplate.OceanReference.WindWaves.Depth;
        float foamAmount = (float)atmosphericBody.BodyTemplate.OceanReference.WindWaves.FoamAmount;

        if (_debugOverrideWind)
        {
            windSpeed = DebugWindSpeed;
            fetch = DebugWindFetch;
            directionality = DebugWindDirectionality;
            depth = DebugDepth;
            foamAmount = DebugFoamAmount;
        }
        else
        {
            DebugWindSpeed = windSpeed;
            DebugWindFetch = fetch;
            DebugWindDirectionality = directionality;
            DebugDepth = depth;
            DebugFoamAmount = foamAmount;
        }

        oceanRenderData.OceanStaticDataMemory.As<StaticOceanData>().FoamAmount = foamAmount;

        // Exponential smoothing at 1% per call. Starting from 9 with a target of 7, one call gives
        // 9 * 0.99 + 7 * 0.01 = 8.98.
        EffectiveWindSpeed = EffectiveWindSpeed * 0.99f + windSpeed * 0.01f;
        EffectiveFetch = EffectiveFetch * 0.99f + fetch * 0.01f;

        var renderToDepth = GameSettings.GetSampleCount() != VkSampleCountFlags.Count1;

        // Wind direction and gravity always come from the debug fields; the other inputs are the
        // smoothed or per-body values.
        _oceanFFT.GenerateWaveData(inCommandBuffer, inViewport, frameIndex, EffectiveWindSpeed,
            DebugWindDirection, directionality, EffectiveFetch, depth, DebugG);

        // The copy must run before the draw so the ocean shaders can read the scene behind the
        // surface.
        PerformScreenCopy(inCommandBuffer, inViewport);

        // The culling descriptors are rewritten each frame because the LOD, and so its vertex and
        // index buffers, can change.
        UpdateCullingData(inViewport, frameIndex, currentLod);

        if (_useFrustumCulling)
        {
            PerformCulling(inCommandBuffer, inViewport, frameIndex, currentLod, oceanRenderData, atmosphericBody, meshMatrix, altitudeOverOceanLevel);
        }

        // Only the position attribute stream is bound, matching the pipeline's single float4
        // vertex attribute.
        VkBuffer vertexBuffer = currentLod.Mesh.GetVertexBuffer(MeshAttribute.Position);

        PerformRendering(inCommandBuffer, inViewport, frameIndex, oceanRenderData, vertexBuffer, currentLod, atmosphericBody, useTesselation);
    }

    /// <summary>
    /// Returns for a null or unregistered body; otherwise forwards whether height queries are
    /// enabled to the FFT readback.
    /// </summary>
    public void PerformReadBack(Celestial celestial, int frameIndex)
    {
        if (!GameSettings.ShowOcean() || celestial == null || !_celestialToOceanRenderData.ContainsKey(celestial.Hash))
            return;

        _oceanFFT.PerformReadBack(frameIndex, GameSettings.DoOceanHeightQueries());
    }

    /// <summary>
    /// Returns 0 when height queries are off or the body is unregistered. It returns the flat ocean
    /// level when the body is not the render camera's nearby celestial, or when the point is beyond
    /// twice the fade start distance. Otherwise it adds the faded FFT wave height.
    /// </summary>
    public double GetOceanHeightAtPositionCcf(Celestial body, double3 positionCcf)
    {
        if (!GameSettings.DoOceanHeightQueries() || !_celestialToOceanRenderData.TryGetValue(body.Hash, out OceanRenderData ocd))
            return 0.0;

        if (Program.GetRenderCamera().NearbyCelestial != body)
            return ocd.OceanLevel;

        double2 planarPos = ocd.GetPlanarPosition(positionCcf, Double3Ex.NormalizeOrZero(positionCcf));

        double planetSurfaceDistance = planarPos.Length();
        double nearRange = DISPLACEMENT_FADE_START_RATIO * body.MeanRadius;
        // For example, with MeanRadius 6,000,000 m, nearRange is 600,000 m, so a planar distance
        // of 900,000 m gives fade = 1 - (1.5 - 1) = 0.5.
        double fade = 1.0 - Math.Clamp(planetSurfaceDistance / nearRange - 1.0, 0.0, 1.0);

        if (fade <= 0.0)
            return ocd.OceanLevel;

        double displacement = _oceanFFT.FindWaveHeight(planarPos, ocd);

        return ocd.OceanLevel + fade * displacement;
    }

    private void PerformScreenCopy(CommandBuffer inCommandBuffer, Viewport inViewport)
    {
        // Stack space for two image barriers. The batch is flushed and reused, once before the
        // dispatch and once after it.
        BarrierBatch copyBarriers = new(stackalloc VkImageMemoryBarrier2[2]);

        // All of this needs to happen before the compute shader runs.
        copyBarriers.Add(_colorCopyTarget.ColorImage, ImageBarrierInfo.Presets.StorageReadWriteFc);
        copyBarriers.Add(_depthCopyTarget.ColorImage, ImageBarrierInfo.Presets.StorageReadWriteFc);

        copyBarriers.SubmitAndFlush(inCommandBuffer);

        // No descriptor sets or offsets; the wrapper supplies the images it was built with.
        _copyWrapper.BindPipeline(inCommandBuffer, inViewport.Index, null, null);
        inCommandBuffer.Dispatch(_screenCopyThreadGroups.X, _screenCopyThreadGroups.Y, 1);

        copyBarriers.Add(_colorCopyTarget.ColorImage, ImageBarrierInfo.Presets.StorageReadWriteFc);
        copyBarriers.Add(_depthCopyTarget.ColorImage, ImageBarrierInfo.Presets.StorageReadWriteFc);

        copyBarriers.SubmitAndFlush(inCommandBuffer);
    }

    /// <summary>
    /// Rewrites this frame's culling set. The culling uniform data is bound from offset 0 with the
    /// size of one OceanCullingData, and PerformCulling's dynamic offset picks the frame slot. The
    /// three storage buffers are the LOD's positions, the LOD's indices and this frame's output
    /// index buffer.
    /// </summary>
    private void UpdateCullingData(Viewport inViewport, int frameIndex, CubeMesh lod)
    {
        var descriptorSet = _cullingDescriptorSet[frameIndex];

        VkDescriptorBufferInfo bufferInfo = new()
        {
            Buffer = _dynamicCullingDataBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = Of<OceanCullingData>()
        };

        Span<VkDescriptorImageInfo> empty_i = [];
        Span<VkDescriptorBufferInfo> empty_b = [];

        Span<VkDescriptorBufferInfo> b = [bufferInfo];

        Span<VkDescriptorBufferInfo> bp = stackalloc[]
        {
            lod.Mesh.GetVertexBufferDescriptorInfo(MeshAttribute.Position),
            lod.Mesh.GetIndexBufferDescriptorInfo(),
            new VkDescriptorBufferInfo
            {
                Buffer = _cullingIndexBuffers[frameIndex].VkBuffer,
                Offset = ByteSize.Zero,
                Range = VK.WHOLE_SIZE
            },
        };

        Utils.WriteDescriptorSets(descriptorSet, empty_i, empty_i, empty_b, b, bp, _renderer);
    }

    /// <summary>
    /// Resets the draw's index count, fills this frame's culling uniform data, and dispatches one
    /// thread per triangle. Barriers then make the written indices and indirect arguments visible
    /// to the index fetch and the indirect draw that follow.
    /// </summary>
    private void PerformCulling(CommandBuffer inCommandBuffer, Viewport inViewport, int frameIndex, CubeMesh lod, OceanRenderData oceanRenderData, Celestial atmosphericBody, float4x4 meshMatrix, double altitudeOverOceanLevel)
    {
        using (inCommandBuffer.TagRegion(Profiler.GpuTag.OceanFrustumCulling))
        {
            // Only the first int, IndexCount, is zeroed; the InstanceCount of 1 written by
            // InitializeIndirectArgsBuffer stays in place.
            inCommandBuffer.FillBuffer(_indirectDrawIndexedArgumentBuffer.VkBuffer, ByteSize.Zero, Of<int>(), 0);

            var fillToComputeBarrier = new VkBufferMemoryBarrier()
            {
                SrcAccessMask = VkAccessFlags.TransferWrite,
                DstAccessMask = VkAccessFlags.ShaderWrite | VkAccessFlags.ShaderRead,
                SrcQueueFamilyIndex = VK.QUEUE_FAMILY_IGNORED,
                DstQueueFamilyIndex = VK.QUEUE_FAMILY_IGNORED,
                Buffer = _indirectDrawIndexedArgumentBuffer.VkBuffer,
                Offset = ByteSize.Zero,
                Size = Of<VkDrawIndexedIndirectCommand>(),
            };

            inCommandBuffer.PipelineBarrier(
                srcStageMask: VkPipelineStageFlags.Transfer,
                dstStageMask: VkPipelineStageFlags.ComputeShader,
                memoryBarriers: [],
                bufferMemoryBarriers: [fillToComputeBarrier],
                imageMemoryBarriers: []);

            //Update the dynamic data buffer
            ref var cullingData = ref _dynamicCullingDataMemory.Offset(frameIndex * OceanCullingDataStride)
                .As<OceanCullingData>();

            cullingData.IndexCount = lod.Mesh.IndexCount;
            cullingData.BillboardMatrix = meshMatrix;
            cullingData.OceanLevel = (float)oceanRenderData.OceanLevel;

            Camera camera = inViewport.GetCamera();

            // Six planes, each packed as its normal plus D into one float4 of the 16-byte-aligned
            // plane array.
            for (int i = 0; i < 6; i++)
            {
                floatPlane p = camera.FrustumPlanesEgo[i];
                float4 packed = new(p.Normal, p.D);
                cullingData.FrustumPlanes[i] = packed;
            }

            // Triangles are culled with a margin equal to the Gerstner wave displacement.
            cullingData.CullingTolerance = (float)oceanRenderData.GerstnerMaxDisplacement;

            // Occlusion radius is the mean radius, lowered or raised by the height map's minimum
            // when the body has one.
            if (atmosphericBody.BodyTemplate.HeightReference is null)
                cullingData.LowestOccludingRadius = (float)atmosphericBody.MeanRadius;
            else
                cullingData.LowestOccludingRadius = (float)(atmosphericBody.MeanRadius +
                                                            atmosphericBody.BodyTemplate.HeightReference.Minimum.InMeters());

            // The ocean sphere, less its transparency depth, acts as an occluder only when the
            // camera is above the maximum wave displacement; 0 disables it.
            if (altitudeOverOceanLevel > oceanRenderData.MaxDisplacement)
            {
                //We're outside of the ocean so we can include the ocean occluder
                cullingData.OceanOccluderBaseRadius =
                    (float)(oceanRenderData.OceanRadius - (double)atmosphericBody.BodyTemplate.OceanReference!.TransparencyDepth);
            }
            else
                cullingData.OceanOccluderBaseRadius = 0;

            // The dynamic offset selects the frame slot; for example, frameIndex 2 reads from 2 *
            // OceanCullingDataStride.
            _cullingComputePipeline.BindPipeline(inCommandBuffer, inViewport.Index, [_cullingDescriptorSet[frameIndex],], [frameIndex * OceanCullingDataStride]);

            // For example, 30,000 indices give 10,000 triangle threads, arranged in square groups
            // of 8x8.
            var cullingThreadCount = lod.Mesh.IndexCount / 3;
            var cullingGroups = Utils.GetComputeThreadGroupsSquare(cullingThreadCount, CULLING_COMPUTE_THREAD_GROUP_DIMENSION);

            inCommandBuffer.Dispatch(cullingGroups.X, cullingGroups.Y, 1);

            var cullingToVertexShaderBarrier = new VkBufferMemoryBarrier
            {
                SrcAccessMask = VkAccessFlags.ShaderWrite,
                DstAccessMask = VkAccessFlags.IndexRead,
                Buffer = _cullingIndexBuffers[frameIndex].VkBuffer,
                Size = VK.WHOLE_SIZE,
                Offset = ByteSize.Zero
            };

            var cullingToIndirectBarrier = new VkBufferMemoryBarrier
            {
                SrcAccessMask = VkAccessFlags.ShaderWrite,
                DstAccessMask = VkAccessFlags.IndirectCommandRead,
                Buffer = _indirectDrawIndexedArgumentBuffer.VkBuffer,
                Size = Of<VkDrawIndexedIndirectCommand>(),
                Offset = ByteSize.Zero
            };

            // The index buffer is consumed at vertex input and the arguments at the draw-indirect
            // stage, so two barriers with different destination stages are needed.
            inCommandBuffer.PipelineBarrier(
                srcStageMask: VkPipelineStageFlags.ComputeShader,
                dstStageMask: VkPipelineStageFlags.VertexInput,
                memoryBarriers: [],
                bufferMemoryBarriers: [cullingToVertexShaderBarrier],
                imageMemoryBarriers: []);

            inCommandBuffer.PipelineBarrier(
                srcStageMask: VkPipelineStageFlags.ComputeShader,
                dstStageMask: VkPipelineStageFlags.DrawIndirect,
                memoryBarriers: [],
                bufferMemoryBarriers: [cullingToIndirectBarrier],
                imageMemoryBarriers: []);
        }
    }

    private void PerformRendering(CommandBuffer inCommandBuffer, Viewport inViewport, int frameIndex, OceanRenderData oceanRenderData, VkBuffer vertexBuffer, CubeMesh lod, Celestial atmosphericBody, bool useTesselation)
    {
        // Over the scene drawn so far: its colour and depth are loaded, not cleared.
        _target.BeginRendering(inCommandBuffer, default, default, VkAttachmentLoadOp.Load, VkAttachmentLoadOp.Load);

        // A _renderMode of 0 is Solid; any other value selects the wireframe variants.
        var pipeline = useTesselation switch
        {
            false => _renderMode == 0 ? _oceanPipeline : _oceanWirePipeline,
            true => _renderMode == 0 ? _oceanTesselationPipeline : _oceanTesselationWirePipeline,
        };

        inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, pipeline);

        Program.SetViewport(inCommandBuffer);

        // Sets 0 to 6 must match _oceanPipelineLayout. The four dynamic offsets are consumed in
        // set order by the dynamic bindings: global, ocean data, cloud shadows, then atmosphere
        // data.
        inCommandBuffer.BindDescriptorSets(
            VkPipelineBindPoint.Graphics,
            _oceanPipelineLayout, 0,
            [
                GlobalShaderBindings.DescriptorSet,
                _sharedDataDescriptorSet,
                oceanRenderData.OceanDataDescriptorSets[frameIndex],
                _atmosphereRenderer.GetAtmosphereLutsDescriptorSet(),
                _textureSystem.DescriptorSet,
                _cloudShadowsRenderer.GetDescriptorSet(atmosphericBody),
                _atmosphereRenderer.GetAtmosphereDataSet()
            ],
            dynamicOffsets:
            [
                (ByteSize32)GlobalShaderBindings.DynamicOffset(inViewport.Index),
                (ByteSize32)(frameIndex * DynamicOceanDataStride),
                (ByteSize32)(frameIndex * CloudShadowRenderData.DynamicUboStride),
                (ByteSize32)_atmosphereRenderer.GetAtmosphereDataDynamicOffset(inViewport.Index, frameIndex, atmosphericBody as AtmosphericBody),
            ]);

        inCommandBuffer.BindVertexBuffer(0, vertexBuffer);

        if (_useFrustumCulling)
        {
            // Draws from the culled indices. The index count comes from the indirect buffer the
            // culling shader filled this frame.
            inCommandBuffer.BindIndexBuffer(_cullingIndexBuffers[frameIndex].VkBuffer, ByteSize.Zero, lod.Mesh.IndexType);
            inCommandBuffer.DrawIndexedIndirect(
                _indirectDrawIndexedArgumentBuffer.VkBuffer,
                ByteSize.Zero,
                1,
                Of<VkDrawIndexedIndirectCommand>()
            );
        }
        else
        {
            // Without culling, the whole LOD mesh is drawn from its own index buffer.
            inCommandBuffer.BindIndexBuffer(lod.Mesh.IndexBuffer, ByteSize.Zero, lod.Mesh.IndexType);
            inCommandBuffer.DrawIndexed(lod.Mesh.IndexCount, 1, 0, 0, 0);
        }

        // Leaves the colour and depth attachments ready to be sampled by later passes.
        _target.EndRendering(inCommandBuffer, ImageBarrierInfo.Presets.SampledReadVfc, ImageBarrierInfo.Presets.SampledReadVfc);
    }

    /// <summary>
    /// Only the main target and the colour copy target are stored. Resources built from the
    /// previous targets keep them until RebuildFrameResources builds them again.
    /// </summary>
    public void UpdateTargets(RenderTarget target, RenderTarget transparenciesColor, RenderTarget transparenciesTransmittance, RenderTarget colorCopyTarget)
    {
        _target = target;
        _colorCopyTarget = colorCopyTarget;
    }

    /// <summary>
    /// Destroys the frame-dependent objects, rebuilds the FFT resources, then calls Build again.
    /// </summary>
    public void RebuildFrameResources()
    {
        DestroyFrameResources(_renderer.Device);
        _oceanFFT.Rebuild();
        Build();
    }

    /// <summary>
    /// The null checks and resets let this run again after the underwater pipeline or the screen
    /// copy were already destroyed. The copy wrapper is destroyed together with the depth copy
    /// target it writes.
    /// </summary>
    private void DestroyFrameResources(Device device)
    {
        device.DestroyPipelineLayout(_oceanPipelineLayout);
        device.DestroyPipeline(_oceanPipeline);
        device.DestroyPipeline(_oceanWirePipeline);
        device.DestroyPipeline(_oceanTesselationPipeline);
        device.DestroyPipeline(_oceanTesselationWirePipeline);

        device.DestroyDescriptorSetLayout(_sharedOceanDataDescriptorSetLayout);
        device.DestroyDescriptorPool(_sharedOceanDataDescriptorPool);

        if (_underwaterPipeline != null)
        {
            _underwaterPipeline.Destroy(device);
            _underwaterPipeline = null;
        }

        if (_depthCopyTarget != null)
        {
            _depthCopyTarget.Dispose();
            _copyWrapper.Destroy(device);
            _depthCopyTarget = null;
        }
    }

    /// <summary>
    /// The culling memory is unmapped before its buffer is disposed. The ocean data layout is
    /// destroyed last, after the per-planet render data whose descriptor sets were created against
    /// it.
    /// </summary>
    public void Dispose()
    {
        DeviceEx device = _renderer.Device;

        device.DestroySampler(_pointClampSampler);
        device.DestroySampler(_linearClampSampler);
        device.DestroySampler(_linearRepeatAnisotropicSampler);

        _indirectDrawIndexedArgumentBuffer.Dispose();

        foreach (var idxBuffer in _cullingIndexBuffers)
            idxBuffer.Dispose();

        _dynamicCullingDataMemory.Unmap();
        _dynamicCullingDataBuffer.Dispose();

        device.DestroyDescriptorSetLayout(_cullingDescriptorSetLayout);
        device.DestroyDescriptorPool(_cullingDescriptorPool);
        _cullingComputePipeline.Destroy(device);

        DestroyFrameResources(device);

        _oceanFFT.Dispose();

        foreach (var oceanData in _celestialToOceanRenderData)
        {
            oceanData.Value.Dispose();
        }

        device.DestroyDescriptorSetLayout(_oceanDataDescriptorSetLayout);
    }
}
