/*
 * Renders a planet's cloud layers on the GPU: full-screen 2D cloud passes above one altitude, and
 * below another a low-resolution volumetric raymarch that is upscaled to screen resolution using
 * two alternating history sets. Build creates the size- and settings-dependent targets, descriptor
 * objects, compute pipeline wrappers and a generated 3D Worley noise image. PopulatePlanets and
 * RecreateLayerPipelines then create per-layer render data and pipelines keyed by body hash. Each
 * frame, RenderWithCompute refreshes layer data; the volumetric path sorts layer intersections,
 * writes per-frame upscaling constants, places rays, lets volumetric trails share the
 * low-resolution targets, raymarches front to back and upscales. OnRebuildFrameResources repeats
 * Build, and an ImGui editor changes cloud settings live.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Xml.Serialization;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.ShaderCApi;
using Ellatix.Strings;
using Ellatix.VulkanApi;
using DORDEREN.Atmosphere.Rendering.ShaderStructs;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Lighting;
using uint2 = Ellatix.Numerics.uint2;

namespace DORDEREN.Atmosphere.Rendering
{
    /// <summary>
    /// Renders volumetric clouds, motion vectors, distance and average density for usage in the renderers on top, such as for sun shafts and volumetric trails.
    /// </summary>
    [SuppressMessage("ReSharper", "VirtualMemberCallInConstructor")]
    public partial class CloudRenderer : IDisposable
    {
        /// <summary>
        /// Tile size passed to Utils.GetComputeThreadGroups for every full-screen, low-resolution
        /// and noise dispatch in this class, so changing it changes all of their group counts
        /// together.
        /// </summary>
        public const int CLOUD_COMPUTE_THREAD_GROUP_SIZE = 8;
        /// <summary>
        /// Edge length of the cubic Worley noise volume; it sets the temporary generation image
        /// extent, the X, Y and Z dispatch sizes in GenerateWorleyNoise and, through
        /// _noiseMipLevels, the noise sampler's MaxLod.
        /// </summary>
        public const int NOISE_TEXTURE_DIMENSION = 128;

        public const int MOTION_VECTORS_DILATE_PASSES = 4;
        /// <summary>
        /// Per-frame slot size in the upscaling uniform buffer: the struct size rounded up to the
        /// device's minimum uniform buffer offset alignment, so frameIndex * UpscalingDataStride is
        /// usable as a dynamic offset. For example, a 200-byte struct with a 256-byte alignment
        /// gets a 256-byte stride, and frame index 2 starts at byte 512.
        /// </summary>
        public static readonly ByteSize UpscalingDataStride = ByteSize.Of<CloudUpscalingData>().AlignTo(Utils.MinUniformBufferOffsetAlignment);
        /// <summary>
        /// Same rounding for the per-layer dynamic data; the 2D and raymarch passes bind each
        /// layer's data at frameIndex * DynamicLayerDataStride.
        /// </summary>
        public static readonly ByteSize DynamicLayerDataStride = ByteSize.Of<DynamicLayerData>().AlignTo(Utils.MinUniformBufferOffsetAlignment);

        // Set to the maximum of clouds data per planet
        public const int MAX_LAYER_CLOUD_TYPES = 8;
        public const int CLOUD_SHAPES_LUT_DIMENSION = 128;

        private readonly Renderer _renderer;
        /// <summary>
        /// Compute shaders looked up by name in the constructor; the raymarch and 2D shaders are
        /// shared by every layer's pipelines, which differ in their specialization constants and
        /// bound sets.
        /// </summary>
        private readonly ShaderReference _2dCloudCS;
        private readonly ShaderReference _raymarchCloudCS;
        private readonly ShaderReference _dilateMotionVectorsCS;
        private readonly ShaderReference _upscaleCloudCS;
        private readonly ShaderReference _placeRaysCS;

        /// <summary>
        /// Samplers are created once in the constructor and survive OnRebuildFrameResources; only
        /// Dispose destroys them.
        /// </summary>
        private readonly VkSampler _pointClampSampler;
        private readonly VkSampler _linearClampSampler;
        private readonly VkSampler _noiseTextureSampler;
        private readonly VkSampler _anisotropicRepeatSampler;

        /// <summary>
        /// Handle returned by the texture system when the anisotropic sampler is registered; it is
        /// handed to every layer's render data in PopulatePlanets.
        /// </summary>
        private readonly int _anisotropicRepeatSamplerHandle;

        /// <summary>
        /// Pipeline wrappers created in Build from the targets current at that time and destroyed
        /// in DestroyFrameResources; the flip and flop upscaling wrappers use the same shader with
        /// the two history image sets in swapped positions.
        /// </summary>
        private ComputePipelineWrapper _dilateMotionVectorsWrapper;
        private ComputePipelineWrapper _upscalingFlipPassWrapper;
        private ComputePipelineWrapper _upscalingFlopPassWrapper;
        private ComputePipelineWrapper _placeRaysWrapper;
        private ComputePipelineWrapper _placeRaysRepairWrapper;

        /// <summary>
        /// Screen size taken from the renderer extent by SetRenderTargetDimensions on every Build.
        /// </summary>
        private int _screenWidth;
        private int _screenHeight;

        /// <summary>
        /// Full-resolution pixels per low-resolution pixel along each axis, chosen from the cloud
        /// upscaling setting by SetUpscalingMultipliers.
        /// </summary>
        private int _upscalingMultiplierX;
        private int _upscalingMultiplierY;
        private int _lowResolutionCloudWidth;
        private int _lowResolutionCloudHeight;

        /// <summary>
        /// Thread group counts for full-screen dispatches (2D clouds, upscaling) and for
        /// low-resolution dispatches (ray placement, raymarching).
        /// </summary>
        private int2 _screenThreadGroups;
        private int2 _lowResThreadGroups;

        /// <summary>
        /// Screen size rounded up to a multiple of the multiplier on each axis, so the
        /// low-resolution size divides it exactly.
        /// </summary>
        private int _paddedUpscalingScreenWidth;
        private int _paddedUpscalingScreenHeight;

        /// <summary>
        /// Count handed to every pipeline wrapper and to the shadow volume when they are created.
        /// </summary>
        private int _frameCount;
        /// <summary>
        /// Math.Log2(128) is 7, so the noise volume gets 8 mip levels, and the noise sampler's
        /// MaxLod is set to 8.
        /// </summary>
        private readonly int _noiseMipLevels = (int)Math.Log2(NOISE_TEXTURE_DIMENSION) + 1;

        /// <summary>
        /// Per-body layer render data keyed by body hash. Each array has one slot per layer of the
        /// body's clouds reference, in the same order, and a slot stays null when that layer has no
        /// volumetric texture, so every reader null-checks the entries.
        /// </summary>
        public Dictionary<KeyHash, CloudLayerRenderData[]> _planetToCloudRenderData = new();

        private RenderTarget _mainImageTarget;
        /// <summary>
        /// 3D noise image that GenerateWorleyNoise fills during Build; it is shared with the layer
        /// raymarch pipelines, the shadow volume and the cloud shadows renderer.
        /// </summary>
        private RenderImage _worleyNoise3dTarget;

        /// <summary>
        /// Low-resolution targets written by ray placement, volumetric trails and raymarching and
        /// read by the upscaling passes; the getters below expose them to other renderers.
        /// </summary>
        private RenderImage _lowResolutionCloudColorTarget;
        private RenderImage _lowResolutionCloudMotionVectorsTarget;
        private RenderImage _lowResolutionCloudDistanceTarget;
        private RenderImage _lowResolutionCloudAverageDensityTarget;
        private RenderImage _rayPlacementTentativeTarget;
        private RenderImage _rayPlacementIndexTarget;
        /// <summary>
        /// Two sets of full-resolution history images; each upscaling dispatch uses one set as its
        /// output side and the other as its input side, chosen by writeHistoryToFlip.
        /// </summary>
        private RenderImage _upscaledCloudColorFlipTarget;
        private RenderImage _upscaledCloudColorFlopTarget;
        private RenderImage _upscaledMotionVectorsFlipTarget;
        private RenderImage _upscaledMotionVectorsFlopTarget;
        private RenderImage _upscaledDistanceFlipTarget;
        private RenderImage _upscaledDistanceFlopTarget;
        private RenderImage _upscalingInfoFlipTarget;
        private RenderImage _upscalingInfoFlopTarget;

        /// <summary>
        /// One uniform buffer and one dynamic uniform buffer per layer data set; the layout built
        /// from these counts is shared by every layer's descriptor set and pipelines.
        /// </summary>
        private Utils.BindingCounts _layerDataBindingCounts;
        private DescriptorSetLayoutEx _layerDataDescriptorSetLayout;

        /// <summary>
        /// Descriptor objects for the upscaling data set; DestroyFrameResources destroys the pool
        /// and layout, and Build creates them again through CreateUpscalingDescriptors.
        /// </summary>
        private DescriptorPoolEx _upscalingDataDescriptorPool;
        private DescriptorSetLayoutEx _atmosphereLutsDescriptorSetLayout;
        private DescriptorSetLayoutEx _atmosphereDataSetLayout;
        private DescriptorSetLayoutEx _upscalingDataDescriptorSetLayout;
        private VkDescriptorSet _upscalingDataDescriptorSet;

        /// <summary>
        /// CPU copy of the upscaling constants; fields not assigned in UpdateUpscalingData keep
        /// their earlier values, and each frame the whole struct is copied into its frameIndex slot
        /// of the mapped buffer.
        /// </summary>
        private CloudUpscalingData _cloudUpscalingData;
        private BufferEx _cloudUpscalingBuffers;
        private MappedMemory _cloudUpscalingMemory;
        /// <summary>
        /// Camera matrices saved by GetPreviousFrameViewProjection so the next call can return them
        /// as the previous frame's view-projection.
        /// </summary>
        private float4x4 _previousFrameView;
        private float4x4 _previousFrameProjection;
        /// <summary>
        /// Order in which the pixels of one multiplier-sized block are sampled over successive
        /// frames; GetCurrentFrameUpscalingPixelIndices indexes it with frameNumber modulo the
        /// block's pixel count.
        /// </summary>
        private int[] _upscalingPixelSamplingSequence;
        /// <summary>
        /// Transform received by the previous GetFallbackTemporalReprojectionMatrix call, kept to
        /// build the frame-to-frame offset.
        /// </summary>
        private double4x4 _previousUpscalingCameraEgoToPlanetCcf;

        private readonly GpuTextureSystem _textureSystem;
        private readonly SunShadowTechnique _sunShadow;
        private readonly CloudShadowsRenderer _cloudShadowsRenderer;
        /// <summary>
        /// Optional; set after construction through SetVolumetricTrailRenderer, and while it is
        /// null the trail step is skipped and raymarching starts with its first-pass flag set.
        /// </summary>
        private VolumetricTrailRenderer _volumetricTrailRenderer;

        /// <summary>
        /// Transparency targets that the 2D cloud and upscaling passes bind next to the main color
        /// image.
        /// </summary>
        private RenderTarget _transparenciesColor;
        private RenderTarget _transparenciesTransmittance;

        private CloudShadowVolume _cloudShadowVolume;

        /// <summary>
        /// Push constant range for the dilate pass, sized from DilateMotionVectorsPassData and
        /// visible to the compute stage only.
        /// </summary>
        private readonly VkPushConstantRange _dilatePushConstantRange;
        private DilateMotionVectorsPassData _dilatePushConstant = new();

        /// <summary>
        /// Raymarch push constant range, visible to compute and fragment stages to match the stage
        /// flags of the layer pipelines.
        /// </summary>
        private readonly VkPushConstantRange _cloudPassPushConstantRange;

        /// <summary>
        /// Selects which history set the next upscaling dispatch writes; Build resets it to true
        /// and PerformUpscaling toggles it after every dispatch.
        /// </summary>
        private bool writeHistoryToFlip = true;
        /// <summary>
        /// False until the first GetPreviousFrameViewProjection call after a Build, which uses it
        /// to invalidate the stored previous view once.
        /// </summary>
        private bool _firstFrameRendered;

        /// <summary>
        /// Scratch array sized in PopulatePlanets to twice the largest layer count, cleared, filled
        /// and sorted by SortLayerIntersections on each volumetric frame; unused slots stay null at
        /// the end.
        /// </summary>
        private CloudLayerIntersectionInstance?[] _layerIntersectionsSortedFrontToBack;

        /// <summary>
        /// Editor state shared by all instances; ImGui.Begin can also clear ShowEditor when the
        /// window's close button is used.
        /// </summary>
        public static bool ShowEditor = false;
        /// <summary>
        /// Height given to each spline editor in the cloud types section of the editor.
        /// </summary>
        private float _splineEditorHeight = 200f;
        public static AtmosphericBody SelectedPlanet = null;
        public static CloudLayerReference SelectedLayer = null;

        /// <summary>
        /// Shadow volume accessors forward to the CloudShadowVolume created in the constructor, so
        /// they are valid from construction until Dispose.
        /// </summary>
        public DescriptorSetLayoutEx GetShadowVolumeDescriptorSetLayout() => _cloudShadowVolume.GetShadowVolumeDescriptorSetLayout();
        public VkDescriptorSet GetShadowVolumeDescriptorSet() => _cloudShadowVolume.GetShadowVolumeDescriptorSet();
        public VkImageView GetShadowVolumeFlipImageView() => _cloudShadowVolume.GetShadowVolumeFlipImageView();
        public VkImageView GetShadowVolumeFlopImageView() => _cloudShadowVolume.GetShadowVolumeFlopImageView();
        public DescriptorSetLayoutEx GetUpscalingDataDescriptorSetLayout() => _upscalingDataDescriptorSetLayout;

        /// <summary>
        /// Each getter returns the image current at call time; a rebuild disposes these images, so
        /// references held across OnRebuildFrameResources go stale.
        /// </summary>
        public RenderImage GetLowResolutionCloudColorTarget() => _lowResolutionCloudColorTarget;
        public RenderImage GetLowResolutionCloudMotionVectorsTarget() => _lowResolutionCloudMotionVectorsTarget;
        public RenderImage GetLowResolutionCloudDistanceTarget() => _lowResolutionCloudDistanceTarget;
        public RenderImage GetLowResolutionCloudAverageDensityTarget() => _lowResolutionCloudAverageDensityTarget;

        /// <summary>
        /// The trail renderer is read on every volumetric frame, so it can be set or replaced
        /// between frames.
        /// </summary>
        public void SetVolumetricTrailRenderer(VolumetricTrailRenderer volumetricTrailRenderer)
        {
            _volumetricTrailRenderer = volumetricTrailRenderer;
        }

        /// <summary>
        /// Construction order matters: samplers exist before Build hands them to the wrappers, the
        /// shadow volume exists before Build builds it, Build creates the layer data layout that
        /// PopulatePlanets needs, the layer data exists before RecreateLayerPipelines uses it, and
        /// the cloud shadows renderer receives the noise image Build generated.
        /// </summary>
        public CloudRenderer(Renderer renderer, int frameCount, RenderTarget target, DescriptorSetLayoutEx atmosphereDataSetLayout,
            DescriptorSetLayoutEx atmosphereLutsDescriptorSetLayout, GpuTextureSystem textureSystem, SunShadowTechnique sunShadow, CloudShadowsRenderer cloudShadowsRenderer,
            RenderTarget transparenciesColor, RenderTarget transparenciesTransmittance)
        {
            _textureSystem = textureSystem;

            _transparenciesColor = transparenciesColor;
            _transparenciesTransmittance = transparenciesTransmittance;

            DeviceEx device = renderer.Device;

            // The dilate range covers the whole DilateMotionVectorsPassData at offset 0 for the
            // compute stage.
            _dilatePushConstantRange = new VkPushConstantRange
            {
                StageFlags = VkShaderStageFlags.Compute,
                Offset = ByteSize.Zero,
                Size = ByteSize.Of<DilateMotionVectorsPassData>()
            };

            // The cloud pass range starts at offset 0 and covers CloudPassPushConstants for both
            // compute and fragment stages, matching the raymarch pipelines made in
            // RecreateLayerPipelines.
            _cloudPassPushConstantRange = new VkPushConstantRange
            {
                StageFlags = VkShaderStageFlags.Compute | VkShaderStageFlags.Fragment,
                Offset = ByteSize.Zero,
                Size = ByteSize.Of<CloudPassPushConstants>()
            };

            _renderer = renderer;
            _frameCount = frameCount;
            _atmosphereDataSetLayout = atmosphereDataSetLayout;
            _mainImageTarget = target;
            _atmosphereLutsDescriptorSetLayout = atmosphereLutsDescriptorSetLayout;
            _sunShadow = sunShadow;
            _cloudShadowsRenderer = cloudShadowsRenderer;

            _pointClampSampler = device.CreateSampler(Ellatix.VulkanApi.Abstractions.Presets.Sampler.SamplerPointClamped);
            _linearClampSampler = device.CreateSampler(Ellatix.VulkanApi.Abstractions.Presets.Sampler.SamplerLinearClamped);
            // The noise sampler repeats and its MaxLod allows every mip level of the noise volume.
            _noiseTextureSampler = device.CreateSampler(Ellatix.VulkanApi.Abstractions.Presets.Sampler.SamplerLinearRepeat with {MaxLod = _noiseMipLevels});
            // Repeating linear sampler with anisotropy limited to 4; it is registered with the
            // texture system next and passed to each layer's render data.
            _anisotropicRepeatSampler = device.CreateSampler(Ellatix.VulkanApi.Abstractions.Presets.Sampler.SamplerLinearRepeat with {AnisotropyEnable = true, MaxAnisotropy = 4.0f});

            _anisotropicRepeatSamplerHandle = _textureSystem.AddSampler(_anisotropicRepeatSampler);

            // Shaders are fetched from the mod library by name; the Worley noise shaders are
            // fetched separately, only inside GenerateWorleyNoise.
            _2dCloudCS = ModLibrary.Get<ShaderReference>("2dCloudCompute");
            _raymarchCloudCS = ModLibrary.Get<ShaderReference>("RaymarchCloudCompute");
            _upscaleCloudCS = ModLibrary.Get<ShaderReference>("UpscaleCloudCompute");
            _dilateMotionVectorsCS = ModLibrary.Get<ShaderReference>("DilateCloudMotionVectorsCompute");
            _placeRaysCS = ModLibrary.Get<ShaderReference>("PlaceCloudRaysCompute");
            // Each layer's data set has one plain and one dynamic uniform buffer; the dynamic one
            // is why the layer pipelines take a per-frame DynamicLayerDataStride offset when
            // bound.
            _layerDataBindingCounts = new Utils.BindingCounts { UniformBuffers = 1, UniformDynamicBuffers = 1};

            // The shadow volume must exist before Build, which builds it with the layer data
            // layout and the noise image.
            _cloudShadowVolume = new CloudShadowVolume(_renderer, _frameCount, sunShadow,_textureSystem);

            // Build, then per-layer data, then per-layer pipelines; OnRebuildFrameResources
            // repeats Build and the pipelines but keeps the layer data.
            Build();
            PopulatePlanets();
            RecreateLayerPipelines();
            // Also rerun after a rebuild and after editor changes, so the shadows renderer is
            // given the current noise image and layer data each time.
            _cloudShadowsRenderer.PopulatePlanets(_planetToCloudRenderData, _worleyNoise3dTarget);
        }

        /// <summary>
        /// Creates every resource that depends on screen size or settings; it runs from the
        /// constructor and again from OnRebuildFrameResources after DestroyFrameResources has
        /// released the previous set.
        /// </summary>
        private unsafe void Build()
        {
            // Sizes and multipliers are stored before anything else; the pixel sampling sequence
            // built at the end of Build depends on the multipliers.
            SetRenderTargetDimensions();
            BuildRenderTargets();
            // Per-rebuild state is reset: the next previous-frame matrix is invalidated once, and
            // the next upscaling dispatch writes the flip set.
            _firstFrameRendered = false;
            writeHistoryToFlip = true;

            CreateUpscalingDescriptors();

            // The layer data layout is built from stack-allocated bindings; it is recreated on
            // every Build and destroyed in DestroyFrameResources.
            Span<VkDescriptorSetLayoutBinding> bindings = stackalloc VkDescriptorSetLayoutBinding[_layerDataBindingCounts.LayoutCount];
            Utils.WriteBindings(bindings, VkShaderStageFlags.Compute, _layerDataBindingCounts);
            _layerDataDescriptorSetLayout = _renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo { Bindings = bindings });

            // The upscaling passes receive 0 when the sample count is 1 and 1 for any multisampled
            // setting, passed as specialization constant 10.
            int multisamplingCount = GameSettings.GetSampleCount() == VkSampleCountFlags.Count1 ? 0 : 1;
            var multisamplingSpecialization = new VkSpecializationMapEntry
            {
                ConstantID = 10,
                Offset = ByteSize.Zero,
                Size = ByteSize.Of<int>()
            };

            // The specialization info points at locals of this method; every wrapper that receives
            // it is constructed before Build returns.
            var multisamplingSpecializationInfo = new VkSpecializationInfo
            {
                MapEntryCount = 1,
                MapEntries = &multisamplingSpecialization,
                DataSize = ByteSize.Of<int>(),
                Data = &multisamplingCount,
            };

            // Dilate pass over the low-resolution motion vectors together with the main depth
            // image, taking its parameters through the dilate push constant range.
            _dilateMotionVectorsWrapper = new ComputePipelineWrapper(
                [_lowResolutionCloudMotionVectorsTarget],
                [_mainImageTarget.DepthImage],
                [],
                [],
                _dilateMotionVectorsCS,
                [_upscalingDataDescriptorSetLayout],
                [_dilatePushConstantRange],
                _frameCount,
                _renderer,
                "CloudRenderer.MotionVectorsDilatePass",
                _pointClampSampler,
                _linearClampSampler,
                VkShaderStageFlags.Compute
            );

            // Both ray placement pipelines use one shader and this single map entry for constant
            // 0; the main pass supplies 0 and the repair pass supplies 1.
            var normalPassSpecialization = new VkSpecializationMapEntry
            {
                ConstantID = 0,
                Offset = ByteSize.Zero,
                Size = ByteSize.Of<int>()
            };

            var normalPassSpecializationValue = 0;
            var normalPassSpecializationInfo = new VkSpecializationInfo
            {
                MapEntryCount = 1,
                MapEntries = &normalPassSpecialization,
                DataSize = ByteSize.Of<int>(),
                Data = &normalPassSpecializationValue,
            };

            var repairPassSpecializationValue = 1;
            var repairPassSpecializationInfo = new VkSpecializationInfo
            {
                MapEntryCount = 1,
                MapEntries = &normalPassSpecialization,
                DataSize = ByteSize.Of<int>(),
                Data = &repairPassSpecializationValue,
            };

            // Main ray placement pipeline, binding the index and tentative images with the main
            // depth image and the upscaling data set.
            _placeRaysWrapper = new ComputePipelineWrapper(
                [_rayPlacementIndexTarget, _rayPlacementTentativeTarget],
                [_mainImageTarget.DepthImage],
                [],
                [],
                _placeRaysCS,
                [_upscalingDataDescriptorSetLayout],
                [],
                _frameCount,
                _renderer,
                "CloudRenderer.PlaceRaysPass",
                _pointClampSampler,
                _linearClampSampler,
                VkShaderStageFlags.Compute,
                [],
                [],
                normalPassSpecializationInfo
            );

            // Repair variant over the same images; PlaceRays dispatches it right after the main
            // pass.
            _placeRaysRepairWrapper = new ComputePipelineWrapper(
                [_rayPlacementIndexTarget, _rayPlacementTentativeTarget],
                [_mainImageTarget.DepthImage],
                [],
                [],
                _placeRaysCS,
                [_upscalingDataDescriptorSetLayout],
                [],
                _frameCount,
                _renderer,
                "CloudRenderer.PlaceRaysRepairPass",
                _pointClampSampler,
                _linearClampSampler,
                VkShaderStageFlags.Compute,
                [],
                [],
                repairPassSpecializationInfo
            );

            // Flip pass: its first image list holds the flip history images with the main color
            // and transparency targets, its third list holds the flop history and low-resolution
            // inputs. The flop wrapper below mirrors this, so alternating between them swaps the
            // roles of the two history sets. Both also bind the UI coverage mask set.
            _upscalingFlipPassWrapper = new ComputePipelineWrapper(
            [
                _upscaledCloudColorFlipTarget, _mainImageTarget.ColorImage, _transparenciesColor.ColorImage,
                _transparenciesTransmittance.ColorImage, _upscaledMotionVectorsFlipTarget, _upscaledDistanceFlipTarget,
                _upscalingInfoFlipTarget
            ],
            [_mainImageTarget.DepthImage],
            [
                _upscaledCloudColorFlopTarget, _lowResolutionCloudColorTarget, _lowResolutionCloudMotionVectorsTarget,
                _lowResolutionCloudDistanceTarget, _upscaledMotionVectorsFlopTarget, _upscaledDistanceFlopTarget,
                _upscalingInfoFlopTarget
            ],
            [],
            _upscaleCloudCS,
            [_upscalingDataDescriptorSetLayout, Program.Instance.UiCoverageMask.MaskSetLayout],
            [],
            _frameCount,
            _renderer,
            "CloudRenderer.FlipUpscalingPass",
            _pointClampSampler,
            _linearClampSampler,
            VkShaderStageFlags.Compute | VkShaderStageFlags.Fragment,
            [],
            [],
            multisamplingSpecializationInfo);

            // Mirror of the flip wrapper with flip and flop images exchanged; PerformUpscaling
            // picks one of the two per dispatch.
            _upscalingFlopPassWrapper = new ComputePipelineWrapper(
            [
                _upscaledCloudColorFlopTarget, _mainImageTarget.ColorImage, _transparenciesColor.ColorImage,
                _transparenciesTransmittance.ColorImage, _upscaledMotionVectorsFlopTarget, _upscaledDistanceFlopTarget,
                _upscalingInfoFlopTarget
            ],
            [_mainImageTarget.DepthImage],
            [
                _upscaledCloudColorFlipTarget, _lowResolutionCloudColorTarget, _lowResolutionCloudMotionVectorsTarget,
                _lowResolutionCloudDistanceTarget, _upscaledMotionVectorsFlipTarget, _upscaledDistanceFlipTarget,
                _upscalingInfoFlipTarget
            ],
            [],
            _upscaleCloudCS,
            [_upscalingDataDescriptorSetLayout, Program.Instance.UiCoverageMask.MaskSetLayout],
            [],
            _frameCount,
            _renderer,
            "CloudRenderer.FlopUpscalingPass",
            _pointClampSampler,
            _linearClampSampler,
            VkShaderStageFlags.Compute | VkShaderStageFlags.Fragment,
            [],
            [],
            multisamplingSpecializationInfo);

            // Noise is generated after the wrappers exist; the shadow volume is built after it
            // because it receives the noise image.
            GenerateWorleyNoise();
            _cloudShadowVolume.Build(_layerDataDescriptorSetLayout, _worleyNoise3dTarget);

            // The sequence is recomputed on every Build because the multipliers may have changed
            // with the settings; GetCurrentFrameUpscalingPixelIndices indexes it with values below
            // X * Y.
            _upscalingPixelSamplingSequence = UpscalingPixelSequence.FindOptimalSamplingSequence(_upscalingMultiplierX, _upscalingMultiplierY).ToArray();
        }

        /// <summary>
        /// Maps the cloud upscaling setting to per-axis multipliers, so each low-resolution pixel
        /// covers X * Y full-resolution pixels; for example Reduced gives 3 by 2, six pixels per
        /// block and a six-frame sampling cycle. Unrecognized values fall back to 3 by 3, the same
        /// as ExtraReduced.
        /// </summary>
        private void SetUpscalingMultipliers()
        {
            switch ((CloudResolution)GameSettings.Current.Graphics.CloudUpscaling)
            {
                case CloudResolution.Full:
                    _upscalingMultiplierX = 4;
                    _upscalingMultiplierY = 4;
                    break;
                case CloudResolution.UltraReduced:
                    _upscalingMultiplierX = 4;
                    _upscalingMultiplierY = 3;
                    break;
                case CloudResolution.ExtraReduced:
                    _upscalingMultiplierX = 3;
                    _upscalingMultiplierY = 3;
                    break;
                case CloudResolution.Reduced:
                    _upscalingMultiplierX = 3;
                    _upscalingMultiplierY = 2;
                    break;
                case CloudResolution.Half:
                    _upscalingMultiplierX = 2;
                    _upscalingMultiplierY = 2;
                    break;
                case CloudResolution.HalfXQuarterY:
                    _upscalingMultiplierX = 3;
                    _upscalingMultiplierY = 1;
                    break;
                case CloudResolution.HalfXHalfY:
                    _upscalingMultiplierX = 2;
                    _upscalingMultiplierY = 1;
                    break;
                case CloudResolution.Quarter:
                    _upscalingMultiplierX = 1;
                    _upscalingMultiplierY = 1;
                    break;
                default:
                    _upscalingMultiplierX = 3;
                    _upscalingMultiplierY = 3;
                    break;
            }
        }

        /// <summary>
        /// Rounds up to the next multiple of the multiplier; integer division truncates, and adding
        /// multiplier - 1 first turns that into a round-up. For example 1081 with multiplier 4
        /// gives (1081 + 3) / 4 = 271, so 1084, while 1080 stays 1080.
        /// </summary>
        private int GetPaddedDimension(int screenDimension, int upscalingMultiplier)
        {
            return ((screenDimension + upscalingMultiplier - 1) / upscalingMultiplier) * upscalingMultiplier;
        }

        /// <summary>
        /// Worked example at 1920x1080 with Reduced (3, 2): padded 1920x1080, low resolution
        /// 640x540; at 1081 rows with Full (4, 4) the padded height is 1084 and the low-resolution
        /// height 271.
        /// </summary>
        private void SetRenderTargetDimensions()
        {
            SetUpscalingMultipliers();

            _screenWidth = _renderer.Extent.Width;
            _screenHeight = _renderer.Extent.Height;
            _paddedUpscalingScreenWidth = GetPaddedDimension(_screenWidth, _upscalingMultiplierX);
            _paddedUpscalingScreenHeight = GetPaddedDimension(_screenHeight, _upscalingMultiplierY);
            _lowResolutionCloudWidth = _paddedUpscalingScreenWidth / _upscalingMultiplierX;
            _lowResolutionCloudHeight = _paddedUpscalingScreenHeight / _upscalingMultiplierY;

            // Full-screen dispatches cover the unpadded screen, low-resolution ones the
            // low-resolution size, both in tiles of CLOUD_COMPUTE_THREAD_GROUP_SIZE.
            _screenThreadGroups = Utils.GetComputeThreadGroups(new int2(_screenWidth, _screenHeight), CLOUD_COMPUTE_THREAD_GROUP_SIZE);
            _lowResThreadGroups = Utils.GetComputeThreadGroups(new int2(_lowResolutionCloudWidth, _lowResolutionCloudHeight), CLOUD_COMPUTE_THREAD_GROUP_SIZE);
        }

        /// <summary>
        /// Blocking, one-off generation of the noise volume: it uploads a seed, runs a generation
        /// pass into a temporary float volume, a post-process pass from that into
        /// _worleyNoise3dTarget, builds its mips, then waits on a fence before releasing the
        /// temporary objects.
        /// </summary>
        private void GenerateWorleyNoise()
        {
            // Create and initialize a storage buffer that will seed the Worley noise RNG.
            using var seedBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "GenerateWorleyNoiseStorageBuffer",
                BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.TransferDst,
                BufferSize = ByteSize.Of<uint2>(),
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
            });

            // The staging submission is waited on before the pool is disposed, so the copy into
            // the device-local seed buffer has finished before the noise passes are recorded.
            using (var staging = _renderer.Allocator.CreateStagingPool(_renderer.GraphicsAndCompute, 1))
            {
                var stagingBuffer = staging.AddStagingBuffer<uint2>([new uint2(0, uint.MaxValue)]);
                var stagingCommandBuffer = staging.NextCommandBuffer();
                stagingCommandBuffer.Begin();

                stagingCommandBuffer.CopyBuffer(stagingBuffer.VkBuffer, seedBuffer.VkBuffer, ByteSize.Of<uint2>());

                stagingCommandBuffer.End();

                staging.Submit().Wait();
            }

            // Create a temporary image for FBM noise generation.
            using var inputImage = RenderImage.CreateVolumeStorage(_renderer, "Cloud Renderer Worley Noise Initial",  new VkExtent3D(NOISE_TEXTURE_DIMENSION, NOISE_TEXTURE_DIMENSION, NOISE_TEXTURE_DIMENSION), VkFormat.R32Sfloat);

            // Create temporary worley noise generation compute shader + pipeline wrapper.
            var generateWorleyNoiseCs = ModLibrary.Get<ShaderReference>("GenerateWorleyNoiseCompute");
            // The seed buffer is bound to both noise passes; each pass gets its own temporary
            // wrapper.
            var generateWorleyNoiseWrapper = new ComputePipelineWrapper(
                [inputImage],
                [],
                [],
                [],
                generateWorleyNoiseCs,
                [],
                [],
                _frameCount,
                _renderer,
                "CloudRenderer.GenerateNoisePass",
                clampSampler: _pointClampSampler,
                repeatSampler: _linearClampSampler,
                stages: VkShaderStageFlags.Compute,
                buffers: [seedBuffer.VkBuffer]
                );

            //
            //  Create temporary worley noise post processing compute shader + pipeline wrapper.
            //

            var postProcessWorleyNoiseCs = ModLibrary.Get<ShaderReference>("PostProcessNoiseCompute");
            var postProcessWorleyNoiseWrapper = new ComputePipelineWrapper(
                [inputImage, _worleyNoise3dTarget],
                [],
                [],
                [],
                postProcessWorleyNoiseCs,
                [],
                [],
                _frameCount,
                _renderer,
                "CloudRenderer.postProcessWorleyNoiseCS",
                clampSampler: _pointClampSampler,
                repeatSampler: _linearClampSampler,
                stages: VkShaderStageFlags.Compute,
                buffers: [seedBuffer.VkBuffer]
                );

            //
            //  Dispatch compute shaders
            //

            var device = _renderer.Device;
            // A dedicated primary command buffer from the graphics-and-compute pool, freed again
            // at the end of this method.
            var commandBuffer = device.AllocateCommandBuffer(new VkCommandBufferAllocateInfo
            {
                CommandPool = _renderer.GraphicsAndComputeCommandPool,
                Level = VkCommandBufferLevel.Primary,
            });

            // X and Y come from tiling the 128x128 face in tiles of 8, and Z is the full depth of
            // 128.
            int3 dispatchCounts = new int3(Utils.GetComputeThreadGroups(new int2(NOISE_TEXTURE_DIMENSION, NOISE_TEXTURE_DIMENSION), CLOUD_COMPUTE_THREAD_GROUP_SIZE),NOISE_TEXTURE_DIMENSION);

            commandBuffer.Begin();

            // The batch holds two barriers at a time and is reused after each SubmitAndFlush.
            var barriers = new BarrierBatch(stackalloc VkImageMemoryBarrier2[2]);

            // Worley noise primary FBM noise generation pass.
            barriers.Add(inputImage, ImageBarrierInfo.Presets.StorageWriteC);
            // The temporary image is made ready for compute writes before the generation dispatch.
            barriers.SubmitAndFlush(commandBuffer);

            generateWorleyNoiseWrapper.BindPipeline(commandBuffer);
            commandBuffer.Dispatch(dispatchCounts.X, dispatchCounts.Y, dispatchCounts.Z);

            // Worley noise secondary pass to downsample the mip levels.
            barriers.Add(inputImage, ImageBarrierInfo.Presets.StorageReadC);
            // The post-process reads the generated volume and writes the noise target, so both
            // barriers are submitted before its dispatch.
            barriers.Add(_worleyNoise3dTarget, ImageBarrierInfo.Presets.StorageWriteC);
            barriers.SubmitAndFlush(commandBuffer);

            postProcessWorleyNoiseWrapper.BindPipeline(commandBuffer);
            commandBuffer.Dispatch(dispatchCounts.X, dispatchCounts.Y, dispatchCounts.Z);

            // Worley noise final pass to generate mip maps.
            _worleyNoise3dTarget.GenerateMipmaps(commandBuffer);
            // After mip generation the noise target is transitioned for later reads by the cloud
            // passes.
            barriers.Add(_worleyNoise3dTarget, ImageBarrierInfo.Presets.StorageReadFc);
            barriers.SubmitAndFlush(commandBuffer);

            // Submit commands.

            commandBuffer.End();

            // The fence makes this method block until the GPU has finished, so the seed buffer and
            // temporary image, disposed by their using declarations at method exit, and the
            // wrappers destroyed below are no longer in use.
            var fence = device.CreateFence(VkFenceCreateFlags.None);

            // Submitted on the graphics queue with no wait or signal semaphores; only the fence
            // reports completion.
            _renderer.Graphics.Submit([], [], [commandBuffer], [], fence);
            device.WaitForFence(fence, -1);

            device.DestroyFence(fence, null);

            device.FreeCommandBuffers(_renderer.GraphicsAndComputeCommandPool, new ReadOnlySpan<CommandBuffer>(commandBuffer));
            // Free resources.
            generateWorleyNoiseWrapper.Destroy(device);
            // The temporary wrappers served this one submission only.
            postProcessWorleyNoiseWrapper.Destroy(device);
        }

        /// <summary>
        /// Creates layer render data for every atmospheric body with a clouds reference in the
        /// current system and sizes the intersection array; with no current system it returns and
        /// leaves both untouched.
        /// </summary>
        private void PopulatePlanets()
        {
            if (Universe.CurrentSystem == null)
                return;

            var maxClouds = 0;

            foreach (var atmosphericBody in Universe.CurrentSystem.All.OfType<AtmosphericBody>())
            {
                var cloudsReference = atmosphericBody.BodyTemplate.CloudsReference;
                if (cloudsReference == null)
                    continue;

                // One slot per layer keeps indices aligned with the clouds reference's layer list,
                // which the editor relies on when it updates layersRenderData[i].
                CloudLayerRenderData[] layerData = new CloudLayerRenderData[cloudsReference.Layers.Count];

                for (var j = 0; j < layerData.Length; j++)
                {
                    var layer = cloudsReference.Layers[j];
                    // Layers without a volumetric texture get no render data; their null slot
                    // makes every pass and update skip them.
                    if (layer.VolumetricCloud.Texture == null)
                        continue;

                    // Resource names use the layer index, e.g. CloudLayerRenderData_2 for the
                    // third layer.
                    var prefix = $"CloudLayerRenderData_{j}";
                    layerData[j] = CloudLayerRenderData.Create(prefix, atmosphericBody, layer, _renderer, _layerDataDescriptorSetLayout, _linearClampSampler,
                        _noiseTextureSampler, _anisotropicRepeatSampler, (float)cloudsReference.OrbitTransitionStartAltitude, (float)cloudsReference.OrbitTransitionEndAltitude, (float)cloudsReference.MaxShadowsAltitude,
                        _frameCount, _layerDataBindingCounts, _textureSystem.SamplerRepeatHandle,
                        _textureSystem.SamplerClampHandle, _anisotropicRepeatSamplerHandle);
                }

                // A second body with the same hash overwrites the first body's entry.
                _planetToCloudRenderData[atmosphericBody.Hash] = layerData;
                maxClouds = Math.Max(maxClouds, layerData.Length);
            }

            // Each layer adds at most two intersections in SortLayerIntersections, so twice the
            // largest layer count fits any body; bodies with 2 and 3 layers give 6 slots.
            _layerIntersectionsSortedFrontToBack = new CloudLayerIntersectionInstance?[maxClouds*2];
        }

        /// <summary>
        /// Recreates the per-layer pipelines for all known atmospheric bodies.
        /// </summary>
        private unsafe void RecreateLayerPipelines()
        {
            // Old pipelines are destroyed first, so this can run again after a rebuild or an
            // editor change and replace them with pipelines built from the current layouts,
            // targets and flags.
            foreach (var layersRenderData in _planetToCloudRenderData.Values)
            {
                foreach (var cloudLayerRenderData in layersRenderData)
                {
                    if (cloudLayerRenderData == null)
                        continue;

                    cloudLayerRenderData.DestroyPipelines();

                    var cloudLayer = cloudLayerRenderData.GetCloudLayerReference();
                    // Each value is 0 or 1, and its position must match constantIds below: entry i
                    // feeds the constant ID at index i from byte offset i * 4.
                    var specializationConstants = stackalloc int[]
                    {
                        cloudLayer.TwoDimensionalCloud.FlowMap is not null ? 1 : 0,
                        cloudLayer.VolumetricCloud.VolumetricsFlowMap is not null ? 1 : 0,
                        cloudLayerRenderData.SingleNoiseScale ? 1 : 0,
                        cloudLayer.VolumetricCloud.VolumetricsColorMap is not null ? 1 : 0,
                        cloudLayer.MatchGroundColor.Value ? 1 : 0,
                        cloudLayerRenderData.TwoDimensionalColorIsCubemap ? 1 : 0,
                        cloudLayerRenderData.VolumetricColorIsCubemap ? 1 : 0,
                        GameSettings.GetSampleCount() == VkSampleCountFlags.Count1 ? 0 : 1,
                        cloudLayer.TwoDimensionalCloud.NormalMap is not null ? 1 : 0,
                        cloudLayerRenderData.VolumetricTextureIsSingleChannel ? 1 : 0,
                        cloudLayerRenderData.TwoDimensionalColorIsSingleChannel ? 1 : 0,
                        cloudLayerRenderData.VolumetricTextureIsCubemap ? 1 : 0,
                        cloudLayerRenderData.DetailTextureIsCubemap ? 1 : 0,
                        cloudLayerRenderData.TwoDimensionalNormalMapIsCubemap ? 1 : 0,
                        cloudLayerRenderData.DetailSelectorTextureIsCubemap ? 1 : 0,
                    };

                    var specializationConstantSize = ByteSize.Of<int>();
                    // IDs come from the enum, which skips 9 and 10; with 15 entries the data block
                    // is 60 bytes, and for example entry 9 maps ID 11 to offset 36.
                    Span<int> constantIds = stackalloc int[]
                    {
                        (int)CloudLayerSpecializationConstants.TwoDimensionalFlowMap,
                        (int)CloudLayerSpecializationConstants.VolumetricsFlowMap,
                        (int)CloudLayerSpecializationConstants.SingleNoiseScale,
                        (int)CloudLayerSpecializationConstants.VolumetricColorMap,
                        (int)CloudLayerSpecializationConstants.MatchGroundColor,
                        (int)CloudLayerSpecializationConstants.TwoDimensionalColorCubeMapSpecialization,
                        (int)CloudLayerSpecializationConstants.VolumetricColorCubeMapSpecialization,
                        (int)CloudLayerSpecializationConstants.MsaaSpecialization,
                        (int)CloudLayerSpecializationConstants.TwoDimensionalNormalMap,
                        (int)CloudLayerSpecializationConstants.VolumetricTextureSingleChannel,
                        (int)CloudLayerSpecializationConstants.TwoDimensionalColorSingleChannel,
                        (int)CloudLayerSpecializationConstants.VolumetricTextureCubeMap,
                        (int)CloudLayerSpecializationConstants.DetailTextureCubeMap,
                        (int)CloudLayerSpecializationConstants.TwoDimensionalNormalMapCubeMap,
                        (int)CloudLayerSpecializationConstants.DetailSelectorTextureCubeMap,
                    };

                    // Map entries are built per layer on the stack; one entry per ID, each one int
                    // wide.
                    var specializationMapEntries = stackalloc VkSpecializationMapEntry[constantIds.Length];

                    for (int i = 0; i < constantIds.Length; i++)
                    {
                        specializationMapEntries[i] = new VkSpecializationMapEntry
                        {
                            ConstantID = constantIds[i],
                            Offset = i * specializationConstantSize,
                            Size = specializationConstantSize
                        };
                    }

                    // The same specialization info is given to both per-layer pipelines created
                    // below.
                    var specializationInfo = new VkSpecializationInfo
                    {
                        MapEntryCount = constantIds.Length,
                        MapEntries = specializationMapEntries,
                        DataSize = specializationConstantSize * constantIds.Length,
                        Data = specializationConstants
                    };

                    // The raymarch pipeline's seven set layouts are in the order RenderCloudLayers
                    // binds its sets; the noise volume is exposed as a fragment-handle texture
                    // with the noise sampler.
                    cloudLayerRenderData.VolumetricsPipeline = new ComputePipelineWrapper(
                        [_lowResolutionCloudColorTarget, _lowResolutionCloudMotionVectorsTarget, _lowResolutionCloudDistanceTarget,
                        _lowResolutionCloudAverageDensityTarget],
                        [_mainImageTarget.DepthImage],
                        [],
                        [],
                        _raymarchCloudCS,
                        [_layerDataDescriptorSetLayout, _atmosphereLutsDescriptorSetLayout, _upscalingDataDescriptorSetLayout, _textureSystem.Layout,
                        _sunShadow.TerrainShadowMap.MainSetLayout, _cloudShadowVolume.GetShadowVolumeDescriptorSetLayout(), _atmosphereDataSetLayout],
                        [_cloudPassPushConstantRange],
                        _frameCount,
                        _renderer,
                        "CloudRenderer.RaymarchingPass",
                        _pointClampSampler,
                        _linearClampSampler,
                        VkShaderStageFlags.Compute | VkShaderStageFlags.Fragment,
                        specializationInfo:specializationInfo,
                        fragmentShaderHandleTextures: [_worleyNoise3dTarget],
                        fragmentHandleSampler: _noiseTextureSampler
                        );

                    // The 2D pipeline binds the full-resolution main and transparency color images
                    // with the main depth image; its four set layouts match the binding order in
                    // RenderWithCompute.
                    cloudLayerRenderData.TwoDimensionalCloudsPipeline = new ComputePipelineWrapper(
                        [_mainImageTarget.ColorImage, _transparenciesColor.ColorImage, _transparenciesTransmittance.ColorImage],
                        [_mainImageTarget.DepthImage],
                        [],
                        [],
                        _2dCloudCS,
                        [_layerDataDescriptorSetLayout, _atmosphereLutsDescriptorSetLayout, _textureSystem.Layout, _atmosphereDataSetLayout],
                        [],
                        _frameCount,
                        _renderer,
                        "CloudRenderer.2dCloudPass",
                        _pointClampSampler,
                        _linearClampSampler,
                        VkShaderStageFlags.Compute | VkShaderStageFlags.Fragment,
                        specializationInfo: specializationInfo
                    );

                    // The shadow volume adds its own per-layer pipelines for the same layer.
                    _cloudShadowVolume.CreateLayerPipelines(cloudLayerRenderData);
                }
            }
        }

        /// <summary>
        /// Updates the cloud shadow volumes for one body, only while the camera is below the clouds
        /// reference's OrbitTransitionEndAltitude; it returns early for bodies without clouds,
        /// atmosphere or layers, or whose render data is all null.
        /// </summary>
        public void UpdateShadowVolume(AtmosphericBody atmosphericBody, CommandBuffer inCommandBuffer, Viewport inViewport, int frameIndex)
        {
            if (!atmosphericBody.RenderClouds || atmosphericBody.BodyTemplate.AtmosphereReference == null || atmosphericBody.BodyTemplate.CloudsReference == null || atmosphericBody.BodyTemplate.CloudsReference.Layers.Count == 0)
                return;

            // The indexer requires the body's hash to be present in the dictionary once the guards
            // pass, whereas RenderWithCompute looks it up with TryGetValue.
            var layersRenderData = _planetToCloudRenderData[atmosphericBody.Hash];
            if (layersRenderData == null || Array.TrueForAll(layersRenderData, layer => layer == null))
                return;

            var camera = inViewport.GetCamera();
            double3 planetRelativeCameraPosition = camera.PositionEcl - atmosphericBody.GetPositionEcl();

            // Get the current camera distance
            double cameraDistanceFromPlanetCenter = planetRelativeCameraPosition.Length();
            // Height is measured from the mean radius: radius 6371 and camera distance 6500 give
            // 129, and with an end altitude of 100 the volumes are not updated.
            double heightAboveMeanRadius = cameraDistanceFromPlanetCenter - atmosphericBody.MeanRadius;
            var shadowsEnd = atmosphericBody.BodyTemplate.CloudsReference.OrbitTransitionEndAltitude;
            bool shouldRenderCloudVolumes = heightAboveMeanRadius < shadowsEnd;

            if (shouldRenderCloudVolumes)
            {
                using var _ = inCommandBuffer.TagRegion(Profiler.GpuTag.CloudShadowVolume);
                _cloudShadowVolume.UpdateVolumes(inCommandBuffer, frameIndex, layersRenderData, inViewport, atmosphericBody, planetRelativeCameraPosition);
            }
        }

        /// <summary>
        /// Per-frame entry for one body: it always refreshes common layer data and cloud shadow
        /// dynamic data, then renders 2D clouds above the transition start and the upscaled
        /// volumetric path below the transition end; between the two altitudes both run.
        /// </summary>
        public void RenderWithCompute(AtmosphericBody atmosphericBody, CommandBuffer inCommandBuffer, Viewport inViewport, int frameIndex, int frameNumber, VkDescriptorSet atmosphereLutsSet, VkDescriptorSet atmosphereDataSet, ByteSize atmosphereDataOffset)
        {
            if (!atmosphericBody.RenderClouds || atmosphericBody.BodyTemplate.AtmosphereReference == null || atmosphericBody.BodyTemplate.CloudsReference == null || atmosphericBody.BodyTemplate.CloudsReference.Layers.Count == 0
                || !_planetToCloudRenderData.TryGetValue(atmosphericBody.Hash, out var layersRenderData))
                return;

            using var _ = inCommandBuffer.TagRegion(Profiler.GpuTag.Clouds);

            var camera = inViewport.GetCamera();
            double3 planetRelativeCameraPosition = camera.PositionEcl - atmosphericBody.GetPositionEcl();

            // Get the current camera distance
            double cameraDistanceFromPlanetCenter = planetRelativeCameraPosition.Length();
            double heightAboveMeanRadius = cameraDistanceFromPlanetCenter - atmosphericBody.MeanRadius;

            // Example: with start 50 and end 150, a height of 100 runs both paths, 200 runs only
            // 2D, and 20 runs only the volumetric path.
            var transitionStart = atmosphericBody.BodyTemplate.CloudsReference.OrbitTransitionStartAltitude;
            var transitionEnd = atmosphericBody.BodyTemplate.CloudsReference.OrbitTransitionEndAltitude;
            bool shouldRenderVolume2dClouds = heightAboveMeanRadius < transitionEnd;
            bool shouldRender2dClouds = heightAboveMeanRadius > transitionStart;

            double deltaTime = Universe.GetLastSimStep().DeltaTime;

            // Rotation from the body's Cce2Ccf quaternion; modelMatrixCamera adds the camera's
            // planet-relative translation, and this translated matrix is what
            // UpdateLayersCommonRenderData and RenderVolumetricsWithUpscaling receive under their
            // cameraEgoToPlanetCcf parameter.
            double4x4 cameraEgoToPlanetCcf =
                double4x4.CreateFromQuaternion(atmosphericBody.GetCce2Ccf());

            double4x4 modelMatrixCamera =
                double4x4.CreateTranslation(planetRelativeCameraPosition) * cameraEgoToPlanetCcf;

            // Common layer data is updated before any pass, on both paths, so the 2D and
            // volumetric dispatches read this frame's slot.
            UpdateLayersCommonRenderData(layersRenderData, frameIndex, deltaTime, modelMatrixCamera);
            _cloudShadowsRenderer.UpdateCloudShadowsDynamicData(atmosphericBody.Hash, frameIndex, layersRenderData);

            if (shouldRender2dClouds)
            {
                using var _2dcloudsTag = inCommandBuffer.TagRegion(Profiler.GpuTag.Clouds2D);

                // Each layer with a 2D pipeline gets one full-screen dispatch; the first dynamic
                // offset selects this frame's slot in the layer's dynamic buffer, the second the
                // atmosphere data offset.
                foreach (var layerRenderData in layersRenderData)
                {
                    var computePipelineWrapper = layerRenderData?.TwoDimensionalCloudsPipeline;

                    if (computePipelineWrapper == null)
                    {
                        continue;
                    }

                    computePipelineWrapper.BindPipeline(inCommandBuffer, viewportIndex: inViewport.Index,
                        [
                        layerRenderData.LayerDataDescriptorSet, atmosphereLutsSet, _textureSystem.DescriptorSet, atmosphereDataSet
                        ],
                        [
                        (frameIndex * DynamicLayerDataStride),
                        (ByteSize32)atmosphereDataOffset
                        ]);

                    // Dispatch compute shader
                    inCommandBuffer.Dispatch(_screenThreadGroups.X, _screenThreadGroups.Y, 1);
                }
            }

            if (shouldRenderVolume2dClouds)
            {
                using var volumetricTag = inCommandBuffer.TagRegion(Profiler.GpuTag.VolumetricCloudsAndTrails);
                RenderVolumetricsWithUpscaling(inCommandBuffer, frameIndex, frameNumber, atmosphereLutsSet, atmosphereDataSet, atmosphereDataOffset,
                    layersRenderData, inViewport, atmosphericBody, cameraDistanceFromPlanetCenter,
                    planetRelativeCameraPosition, deltaTime, modelMatrixCamera);
            }
        }

        /// <summary>
        /// Assumes that the layers render data are up to date.
        /// </summary>
        private void RenderVolumetricsWithUpscaling(CommandBuffer inCommandBuffer, int frameIndex, int frameNumber,
            VkDescriptorSet atmosphereLutsSet, VkDescriptorSet atmosphereDataSet, ByteSize atmosphereDataOffset, CloudLayerRenderData[] layersRenderData,
            Viewport inViewport, AtmosphericBody atmosphericBody, double cameraDistanceFromPlanetCenter, double3 planetRelativeCameraPosition, double simulationDeltaTime, double4x4 cameraEgoToPlanetCcf)
        {
            // Steps run in a fixed order: intersections and radii, previous view-projection,
            // upscaling data, layer volumetric data, ray placement, trails, raymarching, then
            // motion vectors and upscaling, each step using outputs of the ones before.
            var camera = inViewport.GetCamera();
            var viewportIndex = inViewport.Index;
            // Sorting comes first because the min and max cloud radii it outputs go into the
            // upscaling data and the raymarch push constants.
            SortLayerIntersections(layersRenderData, cameraDistanceFromPlanetCenter, out var minCloudRadius, out var maxCloudRadius);

            // Called once here because each call advances the stored matrices; the result feeds
            // both the upscaling data and every layer's volumetric data.
            float4x4 previousFrameViewProjection = GetPreviousFrameViewProjection(camera);

            // Get the top atmosphere radius
            float topAtmosphereRadius =
                (float)(atmosphericBody.MeanRadius + atmosphericBody.BodyTemplate.AtmosphereReference.Visual.Height);

             // The top atmosphere radius is the mean radius plus the atmosphere's visual height,
             // e.g. 6371 + 100 = 6471.
             UpdateUpscalingData(frameIndex, frameNumber, camera, atmosphericBody, minCloudRadius,
                maxCloudRadius, topAtmosphereRadius, planetRelativeCameraPosition, previousFrameViewProjection,
                cameraEgoToPlanetCcf);

            UpdateLayersVolumetricRenderData(layersRenderData, frameIndex, planetRelativeCameraPosition,
                    simulationDeltaTime, previousFrameViewProjection);

            // Ray placement runs before trails and raymarching; if trails write the low-resolution
            // targets, the raymarch then starts without its first-pass flag.
            PlaceRays(inCommandBuffer, viewportIndex, frameIndex);
            var volumetricTrailsDidRender = RenderVolumetricTrailsWithUpscaling(inCommandBuffer, inViewport, atmosphericBody, frameIndex, atmosphereLutsSet, atmosphereDataSet, atmosphereDataOffset);

            //
            //  Cloud raymarching pass
            //

            {
                using var _ = inCommandBuffer.TagRegion(Profiler.GpuTag.CloudsRaymarching);
                // The trail result is passed as volumetricTargetsInitialized, which controls
                // whether the first raymarch dispatch sets CloudFirstPass.
                RenderCloudLayers(inCommandBuffer, viewportIndex, frameIndex, atmosphereLutsSet,
                    atmosphereDataSet, atmosphereDataOffset, maxCloudRadius, volumetricTrailsDidRender);
            }

            // Upscaling passes

            {
                using var _ = inCommandBuffer.TagRegion(Profiler.GpuTag.CloudsUpscaling);
                // Motion vectors are preprocessed after all writers of the low-resolution targets
                // and before upscaling consumes them.
                PreProcessMotionVectors(inCommandBuffer, viewportIndex, frameIndex);
                PerformUpscaling(inCommandBuffer, viewportIndex, frameIndex);
            }
        }

        /// <summary>
        /// Two low-resolution dispatches of the same shader, the main pass and then the repair
        /// variant; barriers put the repair pass's access to the tentative image after the main
        /// pass, and the final barrier orders the index image before later passes.
        /// </summary>
        private void PlaceRays(CommandBuffer inCommandBuffer, int viewportIndex, int frameIndex)
        {
            using var _ = inCommandBuffer.TagRegion(Profiler.GpuTag.CloudsRayPlacement);

            //
            // Ray placement passes
            //

            var barriers = new BarrierBatch(stackalloc VkImageMemoryBarrier2[2]);

            barriers.Add(_rayPlacementIndexTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
            barriers.Add(_rayPlacementTentativeTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
            barriers.SubmitAndFlush(inCommandBuffer);

            //
            //  Main placement pass
            //

            _placeRaysWrapper.BindPipeline(inCommandBuffer, viewportIndex, [_upscalingDataDescriptorSet], [frameIndex * UpscalingDataStride]);
            // Both placement passes bind the upscaling data set at this frame's
            // UpscalingDataStride offset and dispatch over the low-resolution size.
            inCommandBuffer.Dispatch(_lowResThreadGroups.X, _lowResThreadGroups.Y, 1);

            barriers.Add(_rayPlacementTentativeTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
            barriers.SubmitAndFlush(inCommandBuffer);

            //
            //  Repair placement pass
            //

            _placeRaysRepairWrapper.BindPipeline(inCommandBuffer, viewportIndex, [_upscalingDataDescriptorSet],
                [frameIndex * UpscalingDataStride]);
            inCommandBuffer.Dispatch(_lowResThreadGroups.X, _lowResThreadGroups.Y, 1);

            // Closing barrier on the index image before the trail and raymarch passes that follow.
            barriers.Add(_rayPlacementIndexTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
            barriers.SubmitAndFlush(inCommandBuffer);
        }

        /// <summary>
        /// Lets the volumetric trail renderer write into the low-resolution cloud targets before
        /// raymarching and reports whether it did; it returns false, recording no barriers, when no
        /// trail renderer is set or it cannot render with upscaling.
        /// </summary>
        private bool RenderVolumetricTrailsWithUpscaling(CommandBuffer inCommandBuffer, Viewport inViewport, AtmosphericBody atmosphericBody, int frameIndex, VkDescriptorSet atmosphereLutsSet, VkDescriptorSet atmosphereDataSet, ByteSize atmosphereDataOffset)
        {
            if (_volumetricTrailRenderer == null || !_volumetricTrailRenderer.CanRenderWithUpscaling)
                return false;

            // The context hands the trail renderer the low-resolution targets, the upscaling and
            // shadow volume sets with this frame's dynamic offsets, and the low-resolution size.
            var context = new VolumetricTrailUpscalingContext(_lowResolutionCloudColorTarget,
                _lowResolutionCloudMotionVectorsTarget, _lowResolutionCloudDistanceTarget,
                _lowResolutionCloudAverageDensityTarget, _upscalingDataDescriptorSet,
                frameIndex * UpscalingDataStride, _cloudShadowVolume.GetShadowVolumeDescriptorSet(), frameIndex * CloudShadowVolume.ShadowVolumeDataStride,
                new int2(_lowResolutionCloudWidth, _lowResolutionCloudHeight));

            // Capacity four covers the four low-resolution targets; the batch is flushed before
            // the trail pass and reused after it.
            var volumesSrcBarriers = new BarrierBatch(stackalloc VkImageMemoryBarrier2[4]);

            volumesSrcBarriers.Add(_lowResolutionCloudColorTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
            volumesSrcBarriers.Add(_lowResolutionCloudMotionVectorsTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
            volumesSrcBarriers.Add(_lowResolutionCloudDistanceTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
            volumesSrcBarriers.Add(_lowResolutionCloudAverageDensityTarget, ImageBarrierInfo.Presets.StorageReadWriteC);

            volumesSrcBarriers.SubmitAndFlush(inCommandBuffer);

            var didRender = _volumetricTrailRenderer.RenderWithUpscaling(inCommandBuffer, inViewport, atmosphericBody, frameIndex, atmosphereLutsSet, atmosphereDataSet, atmosphereDataOffset, context);

            if(didRender) {
                // Barriers to stall the Dilate passes until the volumetric trails complete writes.
                volumesSrcBarriers.Add(_lowResolutionCloudColorTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
                volumesSrcBarriers.Add(_lowResolutionCloudMotionVectorsTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
                volumesSrcBarriers.Add(_lowResolutionCloudDistanceTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
                volumesSrcBarriers.Add(_lowResolutionCloudAverageDensityTarget, ImageBarrierInfo.Presets.StorageReadWriteC);

                volumesSrcBarriers.SubmitAndFlush(inCommandBuffer);
            }

            return didRender;
        }

        /// <summary>
        /// Records one full-screen upscaling dispatch: barriers on both history sets, then the flip
        /// or flop wrapper depending on writeHistoryToFlip, which is toggled afterwards so the next
        /// call swaps the sets' roles.
        /// </summary>
        private void PerformUpscaling(CommandBuffer inCommandBuffer, int viewportIndex, int frameIndex)
        {
            //
            //  Create upscaled/temporal target barriers.
            //

            var upscalingDstBarriers = new BarrierBatch(stackalloc VkImageMemoryBarrier2[8]);

            // All eight history images get a barrier, since each dispatch writes one set and reads
            // the other.
            upscalingDstBarriers.Add(_upscaledCloudColorFlipTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
            upscalingDstBarriers.Add(_upscaledCloudColorFlopTarget, ImageBarrierInfo.Presets.StorageReadWriteC);

            upscalingDstBarriers.Add(_upscaledMotionVectorsFlipTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
            upscalingDstBarriers.Add(_upscaledMotionVectorsFlopTarget, ImageBarrierInfo.Presets.StorageReadWriteC);

            upscalingDstBarriers.Add(_upscaledDistanceFlipTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
            upscalingDstBarriers.Add(_upscaledDistanceFlopTarget, ImageBarrierInfo.Presets.StorageReadWriteC);

            upscalingDstBarriers.Add(_upscalingInfoFlipTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
            upscalingDstBarriers.Add(_upscalingInfoFlopTarget, ImageBarrierInfo.Presets.StorageReadWriteC);

            upscalingDstBarriers.SubmitAndFlush(inCommandBuffer);

            //
            //  Bind upscaling pipeline.
            //

            if (writeHistoryToFlip)
            {
                // After a Build the first call binds the flip wrapper, the second the flop
                // wrapper, the third the flip wrapper again, and so on for every call.
                _upscalingFlipPassWrapper.BindPipeline(inCommandBuffer, viewportIndex,
                    [_upscalingDataDescriptorSet, Program.Instance.UiCoverageMask.MaskSet],
                    [frameIndex * UpscalingDataStride]);
            }
            else
            {
                _upscalingFlopPassWrapper.BindPipeline(inCommandBuffer, viewportIndex,
                    [_upscalingDataDescriptorSet, Program.Instance.UiCoverageMask.MaskSet],
                    [frameIndex * UpscalingDataStride]);
            }

            //
            //  Finally, dispatch the upscaling.
            //

            inCommandBuffer.Dispatch(_screenThreadGroups.X, _screenThreadGroups.Y, 1);

            // Flip the history buffer targets for the next frame.
            writeHistoryToFlip = !writeHistoryToFlip;
        }

        /// <summary>
        /// Raymarches each sorted intersection front to back into the low-resolution targets; a
        /// barrier precedes each dispatch so it follows the previous pass's accesses, and a final
        /// barrier follows when anything ran.
        /// </summary>
        private void RenderCloudLayers(CommandBuffer inCommandBuffer, int viewportIndex, int frameIndex,
            VkDescriptorSet atmosphereLutsSet, VkDescriptorSet atmosphereDataSet, ByteSize atmosphereDataOffset, float maxCloudRadius,
            bool volumetricTargetsInitialized)
        {
            // Cloud raymarching pass
            var raymarchInitTargets = !volumetricTargetsInitialized;

            // MaxCloudRadius is the largest top radius from SortLayerIntersections and stays the
            // same for every dispatch of the frame.
            var cloudPassPushConstants = new CloudPassPushConstants
            {
                MaxCloudRadius = maxCloudRadius
            };

            var barriers = new BarrierBatch(stackalloc VkImageMemoryBarrier2[4]);

            bool didRenderAny = false;

            // Nulls are sorted last, so the first empty slot ends the list.
            foreach (var it in _layerIntersectionsSortedFrontToBack)
            {
                if(!it.HasValue)
                {
                    break; // No more intersections to process
                }

                // CloudFirstPass is 1 only for the first dispatched intersection and only when the
                // trails did not run; CloudFrontPass marks whether this is the layer's front
                // intersection.
                cloudPassPushConstants.CloudFirstPass = raymarchInitTargets ? 1 : 0;
                cloudPassPushConstants.CloudFrontPass = it.Value.IsFrontIntersection ? 1 : 0;

                // Intersections whose layer has no volumetric pipeline are skipped without
                // consuming the first-pass flag.
                ComputePipelineWrapper computePipelineWrapper = it.Value.LayerRenderData.VolumetricsPipeline;
                if (computePipelineWrapper != null)
                {
                    barriers.Add(_lowResolutionCloudColorTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
                    barriers.Add(_lowResolutionCloudMotionVectorsTarget, ImageBarrierInfo.Presets.StorageReadWriteC );
                    barriers.Add(_lowResolutionCloudDistanceTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
                    barriers.Add(_lowResolutionCloudAverageDensityTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
                    barriers.SubmitAndFlush(inCommandBuffer);

                    // Seven sets in the layout order of RecreateLayerPipelines; the five dynamic
                    // offsets follow the dynamic bindings in set order: layer data, upscaling
                    // data, terrain shadow, shadow volume, atmosphere data.
                    computePipelineWrapper.BindPipeline(inCommandBuffer, viewportIndex, [
                        it.Value.LayerRenderData.LayerDataDescriptorSet, atmosphereLutsSet, _upscalingDataDescriptorSet,
                        _textureSystem.DescriptorSet, _sunShadow.TerrainShadowMap.MainSet, _cloudShadowVolume.GetShadowVolumeDescriptorSet(), atmosphereDataSet
                    ],
                        [
                            (frameIndex * DynamicLayerDataStride), (frameIndex * UpscalingDataStride),
                             (ByteSize32)_sunShadow.TerrainMainDynamicOffset, (frameIndex * CloudShadowVolume.ShadowVolumeDataStride), (ByteSize32)atmosphereDataOffset
                        ],
                        cloudPassPushConstants);

                    // Dispatch compute shader
                    inCommandBuffer.Dispatch(_lowResThreadGroups.X, _lowResThreadGroups.Y, 1);

                    raymarchInitTargets = false;
                    didRenderAny = true;
                }
            }

            // The closing barrier lets the motion vector and upscaling passes follow the last
            // raymarch; with no dispatch the last barrier on these targets is the one recorded
            // after the trails, if they ran.
            if(didRenderAny) {
                barriers.Add(_lowResolutionCloudColorTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
                barriers.Add(_lowResolutionCloudMotionVectorsTarget, ImageBarrierInfo.Presets.StorageReadWriteC );
                barriers.Add(_lowResolutionCloudDistanceTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
                barriers.Add(_lowResolutionCloudAverageDensityTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
                barriers.SubmitAndFlush(inCommandBuffer);
            }
        }

        /// <summary>
        /// Fills the per-frame upscaling constants and copies them into this frame's slot of the
        /// mapped buffer; it runs while commands are recorded, before the ray placement, trail,
        /// raymarch and upscaling passes that read that slot.
        /// </summary>
        private void UpdateUpscalingData(int frameIndex, int frameNumber, Camera camera, AtmosphericBody atmosphericBody, float minCloudRadius, float maxCloudRadius, float topAtmosphereRadius, double3 planetRelativeCameraPosition, float4x4 previousFrameViewProjection, double4x4 cameraEgoToPlanetCcf)
        {
            // Selects this frame's pixel within the multiplier-sized block from the sampling
            // sequence.
            _cloudUpscalingData.UpscalingPixelIndices = GetCurrentFrameUpscalingPixelIndices(frameNumber);
            // W counts completed cycles through the sampling sequence: with 3 by 3 multipliers
            // frame 13 is in cycle 13 / 9 = 1.
            _cloudUpscalingData.DitheringNoiseDimensionsAndCycleNumber.W = frameNumber / (_upscalingMultiplierX * _upscalingMultiplierY);

            // This call also replaces the stored transform, so it belongs once per frame.
            _cloudUpscalingData.FallbackTemporalReprojectionMatrix = GetFallbackTemporalReprojectionMatrix(planetRelativeCameraPosition, previousFrameViewProjection, cameraEgoToPlanetCcf);

            _cloudUpscalingData.ReduceFlickeringDistance = (float)atmosphericBody.BodyTemplate.CloudsReference.VolumetricsFlickerReductionDistance;
            _cloudUpscalingData.MinCloudRadius = minCloudRadius;
            _cloudUpscalingData.MaxCloudRadius = maxCloudRadius;
            _cloudUpscalingData.TopAtmosphereRadius = topAtmosphereRadius;
            // Negating the camera's planet-relative position gives the planet center relative to
            // the camera, packed to floats.
            _cloudUpscalingData.PlanetPosition = new double4(-planetRelativeCameraPosition, 0).ToFloat4(Pack.Float.From);
            _cloudUpscalingData.PlanetRadius = (float)atmosphericBody.MeanRadius;
            // Writing at frameIndex * UpscalingDataStride gives each frame index its own slot,
            // matching the dynamic offsets used when the passes bind the upscaling set.
            _cloudUpscalingMemory.Offset(frameIndex * UpscalingDataStride).As<CloudUpscalingData>() =
                _cloudUpscalingData;
        }

        /// <summary>
        /// Returns the current transform times the inverse of the previous one, packed to float and
        /// multiplied by the previous view-projection, then saves the current transform for the
        /// next call. When the transform did not change the product is the identity, and the result
        /// is just the previous view-projection.
        /// </summary>
        private float4x4 GetFallbackTemporalReprojectionMatrix(double3 planetRelativeCameraPosition, float4x4 previousFrameViewProjection, double4x4 cameraEgoToPlanetCcf)
        {
            // We need to transform reprojections to the last frame's camera reference position in planet relative coordinates
            double4x4.Invert(_previousUpscalingCameraEgoToPlanetCcf, out var previousCameraEgoToPlanetCcf);
            var previousCameraCloudPositionOffset = cameraEgoToPlanetCcf * previousCameraEgoToPlanetCcf;
            _previousUpscalingCameraEgoToPlanetCcf = cameraEgoToPlanetCcf;

            return float4x4.Pack(ref previousCameraCloudPositionOffset) * previousFrameViewProjection;
        }

        private float4x4 GetPreviousFrameViewProjection(Camera camera)
        {
            // On the first call after a Build the stored view is multiplied by a translation to
            // positive infinity, so that frame's result holds non-finite values instead of a stale
            // or zero view.
            if (!_firstFrameRendered)
            {
                 var emptyTranslateMatrix = float4x4.CreateTranslation(new float3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity));
                 _previousFrameView = emptyTranslateMatrix * _previousFrameView;
                 _firstFrameRendered = true;
            }

            // The product is taken before the fields are overwritten; reversing these steps would
            // return the current frame's matrix instead of the previous one.
            var previousFrameViewProjection = _previousFrameView * _previousFrameProjection;
            _previousFrameProjection = camera.MVP.projection;
            _previousFrameView = camera.MVP.view;
            return previousFrameViewProjection;
        }

        /// <summary>
        /// Runs on every frame that reaches the passes, for 2D and volumetric paths alike; null
        /// slots are skipped.
        /// </summary>
        private void UpdateLayersCommonRenderData(CloudLayerRenderData[] layersRenderData, int frameIndex, double simulationDeltaTime, double4x4 cameraEgoToPlanetCcf)
        {
            foreach (var cloudLayerRenderData in layersRenderData)
            {
                cloudLayerRenderData?.UpdateCommonFrameData(frameIndex, simulationDeltaTime, cameraEgoToPlanetCcf);
            }
        }

        /// <summary>
        /// Volumetric path only, called after the previous view-projection has been computed for
        /// this frame.
        /// </summary>
        private void UpdateLayersVolumetricRenderData(CloudLayerRenderData[] layersRenderData, int frameIndex, double3 planetRelativeCameraPosition, double simulationDeltaTime, float4x4 previousFrameViewProjection)
        {
            foreach (var cloudLayerRenderData in layersRenderData)
            {
                cloudLayerRenderData?.UpdateVolumetricsFrameData(planetRelativeCameraPosition, frameIndex, simulationDeltaTime, previousFrameViewProjection);
            }
        }

        /// <summary>
        /// Rebuilds the intersection list for one body and reports the smallest bottom and largest
        /// top radius over its non-null layers; with no such layer they stay +infinity and
        /// -infinity.
        /// </summary>
        private void SortLayerIntersections(CloudLayerRenderData[] layersRenderData, double cameraDistanceFromPlanetCenter, out float minCloudRadius, out float maxCloudRadius)
        {
            // Clearing sets every slot back to null, so entries left by a body with more layers
            // cannot leak into this frame's list.
            Array.Clear(_layerIntersectionsSortedFrontToBack);

            int i = 0;
            minCloudRadius = float.PositiveInfinity;
            maxCloudRadius = float.NegativeInfinity;

            foreach (var cloudLayerRenderInfo in layersRenderData)
            {
                if (cloudLayerRenderInfo == null)
                    continue;

                // Inside the shell: a front entry at distance 0 and a back entry at camera
                // distance plus bottom radius, e.g. camera 92 with bottom 90 gives 0 and 182.
                if (cameraDistanceFromPlanetCenter >= cloudLayerRenderInfo.BottomRadius &&
                    cameraDistanceFromPlanetCenter <= cloudLayerRenderInfo.TopRadius)
                {
                    _layerIntersectionsSortedFrontToBack[i++] = new(cloudLayerRenderInfo, true, 0);
                    _layerIntersectionsSortedFrontToBack[i++] = new(cloudLayerRenderInfo, false,
                        (float)cameraDistanceFromPlanetCenter + cloudLayerRenderInfo.BottomRadius);
                }
                else if (cameraDistanceFromPlanetCenter < cloudLayerRenderInfo.BottomRadius)
                {
                    // Below the shell: one front entry at camera distance plus bottom radius, e.g.
                    // camera 80 with bottom 90 gives 170.
                    _layerIntersectionsSortedFrontToBack[i++] = new(cloudLayerRenderInfo, true,
                        (float)cameraDistanceFromPlanetCenter + cloudLayerRenderInfo.BottomRadius);
                }
                else if (cameraDistanceFromPlanetCenter > cloudLayerRenderInfo.TopRadius)
                {
                    // Above the shell: front at camera distance minus top radius and back at
                    // camera distance plus bottom radius, e.g. camera 100 with a layer from 90 to
                    // 95 gives 5 and 190.
                    _layerIntersectionsSortedFrontToBack[i++] = new(cloudLayerRenderInfo, true,
                        (float)cameraDistanceFromPlanetCenter - cloudLayerRenderInfo.TopRadius);
                    _layerIntersectionsSortedFrontToBack[i++] = new(cloudLayerRenderInfo, false,
                        (float)cameraDistanceFromPlanetCenter + cloudLayerRenderInfo.BottomRadius);
                }

                minCloudRadius = MathF.Min(cloudLayerRenderInfo.BottomRadius, minCloudRadius);
                maxCloudRadius = MathF.Max(cloudLayerRenderInfo.TopRadius, maxCloudRadius);
            }

            // Sort the nullable array; this is needed because not every slot may be filled. Nulls will be
            // at the end of the array.
            Array.Sort(_layerIntersectionsSortedFrontToBack, SortLayerIntersectionsByDistance);
        }

        /// <summary>
        /// Orders by ascending distance and puts null after any value; entries 190, null, 5, 0 sort
        /// to 0, 5, 190, null. Array.Sort is not stable, so equal distances may come out in either
        /// order.
        /// </summary>
        public static int SortLayerIntersectionsByDistance(CloudLayerIntersectionInstance? a, CloudLayerIntersectionInstance? b)
        {
            if (a is null) return b is null ? 0 : 1;
            if (b is null) return -1;

            return a.Value.Distance.CompareTo(b.Value.Distance);
        }

        private float2 GetCurrentFrameUpscalingPixelIndices(int frameNumber)
        {
            // Example with 3 by 3 multipliers: frame 13 gives 13 % 9 = 4, the sequence's value at
            // 4 is used, and a value of 5 there yields pixel (5 % 3, 5 / 3) = (2, 1).
            frameNumber = frameNumber % (_upscalingMultiplierX * _upscalingMultiplierY);
            frameNumber = _upscalingPixelSamplingSequence[frameNumber];
            return new float2(frameNumber % _upscalingMultiplierX, frameNumber / _upscalingMultiplierX);
        }

        /// <summary>
        /// Only swaps the stored references; it does not recreate the wrappers that Build made from
        /// the previous targets, and OnRebuildFrameResources calls Build, which passes the current
        /// ones.
        /// </summary>
        public void UpdateTarget(RenderTarget target, RenderTarget transparenciesColor, RenderTarget transparenciesTransmittance)
        {
            _mainImageTarget = target;

            _transparenciesColor = transparenciesColor;
            _transparenciesTransmittance = transparenciesTransmittance;
        }

        /// <summary>
        /// Releases what Build creates; layer render data and the shadow volume are handled by the
        /// callers, and the mapped memory is unmapped before its buffer is disposed.
        /// </summary>
        private void DestroyFrameResources(Device device)
        {
            _upscalingFlipPassWrapper.Destroy(device);
            _upscalingFlopPassWrapper.Destroy(device);
            _dilateMotionVectorsWrapper.Destroy(device);
            _placeRaysWrapper.Destroy(device);
            _placeRaysRepairWrapper.Destroy(device);

            _worleyNoise3dTarget.Dispose();
            _lowResolutionCloudColorTarget.Dispose();
            _lowResolutionCloudMotionVectorsTarget.Dispose();
            _lowResolutionCloudDistanceTarget.Dispose();
            _lowResolutionCloudAverageDensityTarget.Dispose();
            _rayPlacementIndexTarget.Dispose();
            _rayPlacementTentativeTarget.Dispose();
            _upscaledCloudColorFlipTarget.Dispose();
            _upscaledCloudColorFlopTarget.Dispose();
            _upscaledMotionVectorsFlipTarget.Dispose();
            _upscaledMotionVectorsFlopTarget.Dispose();
            _upscaledDistanceFlipTarget.Dispose();
            _upscaledDistanceFlopTarget.Dispose();
            _upscalingInfoFlipTarget.Dispose();
            _upscalingInfoFlopTarget.Dispose();

            _cloudUpscalingMemory.Unmap();
            _cloudUpscalingBuffers.Dispose();

            device.DestroyDescriptorSetLayout(_layerDataDescriptorSetLayout);
            device.DestroyDescriptorSetLayout(_upscalingDataDescriptorSetLayout);
            device.DestroyDescriptorPool(_upscalingDataDescriptorPool);
        }

        /// <summary>
        /// Destroys old resources, Builds new ones, hands the new noise image to the shadows
        /// renderer, then recreates the layer pipelines against the new layouts and targets; layer
        /// render data is kept, so PopulatePlanets is not rerun.
        /// </summary>
        public void OnRebuildFrameResources()
        {
            var device = _renderer.Device;
            DestroyFrameResources(device);
            _cloudShadowVolume.DestroyFrameResources(device);

            Build();
            _cloudShadowsRenderer.PopulatePlanets(_planetToCloudRenderData, _worleyNoise3dTarget);
            RecreateLayerPipelines();
        }

        /// <summary>
        /// Samplers are destroyed only here; frame resources, the shadow volume and every non-null
        /// layer's data follow, and the dictionary is cleared last.
        /// </summary>
        public void Dispose()
        {
            var device = _renderer.Device;

            device.DestroySampler(_pointClampSampler);
            device.DestroySampler(_linearClampSampler);
            device.DestroySampler(_noiseTextureSampler);
            device.DestroySampler(_anisotropicRepeatSampler);

            DestroyFrameResources(device);
            _cloudShadowVolume.Dispose();

            foreach (var layersRenderData in _planetToCloudRenderData.Values)
            {
                foreach (var cloudLayerRenderData in layersRenderData)
                {
                    cloudLayerRenderData?.Dispose();
                }
            }

            _planetToCloudRenderData.Clear();
        }

        /// <summary>
        /// Draws the cloud editor window for the selected planet, writes edits straight into its
        /// clouds reference, and at the end of the layer section pushes changed values into the
        /// render data.
        /// </summary>
        public void OnDrawUi(Camera camera, List<PlanetTransparenciesRenderer.PlanetWithTransparencyInstance> atmosphericPlanets)
        {
            if (!ShowEditor)
                return;

            // Defaults to the first planet in the list when none is selected yet.
            if (SelectedPlanet == null)
                SelectedPlanet = atmosphericPlanets.FirstOrDefault().AtmosphericBody;

            var windowFlags = ImGuiWindowFlags.MenuBar | ImGuiWindowFlags.NoSavedSettings;
            var windowSize = new float2(700f, 550f);
            ImGui.SetNextWindowSize(ref windowSize, ImGuiCond.Appearing);

            // ImGui requires End even when Begin returns false, hence the End before the early
            // return.
            if (!ImGui.Begin("Clouds"u8, ref ShowEditor, windowFlags))
            {
                ImGui.End();
                return;
            }

            // Sets the program's window-open flag while this window is focused or hovered, or any
            // item is active or hovered.
            if (ImGui.IsWindowFocused(ImGuiFocusedFlags.None) || ImGui.IsAnyItemActive() || ImGui.IsAnyItemHovered() || ImGui.IsWindowHovered(ImGuiHoveredFlags.None))
                Program.IsWindowOpen = true;

            var cloudsReference = SelectedPlanet?.BodyTemplate.CloudsReference;

            if (ImGui.BeginMenuBar())
            {
                if (ImGui.BeginMenu(SelectedPlanet?.Id ?? "Select Planet", true))
                {
                    foreach (var planet in atmosphericPlanets)
                    {
                        if (ImGui.MenuItem(planet.AtmosphericBody.Id, default(ImString), SelectedPlanet == planet.AtmosphericBody, true))
                            SelectedPlanet = planet.AtmosphericBody;
                    }

                    ImGui.EndMenu();
                }

                // Serializes the whole clouds reference with XmlSerializer to the clipboard and
                // logs the planet id.
                if (SelectedPlanet != null && cloudsReference != null && ImGui.MenuItem("Copy To Clipboard"u8, default(ImString), false, true))
                {
                    DefaultCategory.Log.Info($"clouds data for '{SelectedPlanet.Id}' copied to clipboard");

                    var serializer = new XmlSerializer(typeof(CloudsReference));
                    using (var writer = new StringWriter())
                    {
                        serializer.Serialize(writer, cloudsReference);
                        ImGui.SetClipboardText(writer.ToString());
                    }
                }

                ImGui.EndMenuBar();
            }

            bool sharedSettingsChanged = false;
            bool layerSettingsChanged = false;
            bool noiseScaleChanged = false;

            if (cloudsReference != null)
            {
                var headerFlags = ImGuiTreeNodeFlags.DefaultOpen | ImGuiTreeNodeFlags.SpanAllColumns;

                if (ImGui.CollapsingHeader("Shared Settings"u8, headerFlags))
                {
                    ImGuiHelper.BeginColumns(2, false);

                    // Altitudes are edited in kilometres within 0 to 10000 and written back as new
                    // DistanceReference values; any edit here marks the shared settings as
                    // changed.
                    float transitionStartKm = (float)cloudsReference.OrbitTransitionStartAltitude.InKilometers();
                    if (ImGuiHelper.DrawFloat("2D Transition Start (km)"u8, ref transitionStartKm, false, 0f, 10000f))
                    {
                        cloudsReference.OrbitTransitionStartAltitude = new DistanceReference(transitionStartKm, DistanceUnit.Kilometers);
                        sharedSettingsChanged = true;
                    }

                    float transitionEndKm = (float)cloudsReference.OrbitTransitionEndAltitude.InKilometers();
                    if (ImGuiHelper.DrawFloat("2D Transition End (km)"u8, ref transitionEndKm, false, 0f, 10000f))
                    {
                        cloudsReference.OrbitTransitionEndAltitude = new DistanceReference(transitionEndKm, DistanceUnit.Kilometers);
                        sharedSettingsChanged = true;
                    }

                    float maxShadowsAltitudeKm = (float)cloudsReference.MaxShadowsAltitude.InKilometers();
                    if (ImGuiHelper.DrawFloat("Max shadows altitude (km)"u8, ref maxShadowsAltitudeKm, false, 0f, 10000f))
                    {
                        cloudsReference.MaxShadowsAltitude = new DistanceReference(maxShadowsAltitudeKm, DistanceUnit.Kilometers);
                        sharedSettingsChanged = true;
                    }

                    ImGuiHelper.EndColumns();
                }

                if (cloudsReference.Layers.Count > 0 && ImGui.CollapsingHeader("Layer settings"u8, headerFlags))
                {
                    ImGuiHelper.BeginColumns(2, false);

                    // Resets the selection to the first layer when the stored one does not belong
                    // to the current planet's layers.
                    if (SelectedLayer == null || !cloudsReference.Layers.Contains(SelectedLayer))
                        SelectedLayer = cloudsReference.Layers.FirstOrDefault();

                    if (SelectedLayer != null)
                    {
                        ImGui.Text("Layer"u8);
                        ImGui.NextColumn();
                        ImGui.PushItemWidth(-1f);

                        // The combo lists layer ids, and the chosen index maps back into the same
                        // list.
                        var layerList = cloudsReference.Layers.ToList();
                        string[] layerNames = layerList.Select(l => l.Id).ToArray();
                        int selectedLayerIndex = layerList.IndexOf(SelectedLayer);
                        if (ImGui.Combo("##layerCombo"u8, ref selectedLayerIndex, (RefString8Array)layerNames, layerNames.Length))
                            SelectedLayer = layerList[selectedLayerIndex];

                        ImGui.PopItemWidth();
                        ImGui.NextColumn();

                        // Rotation speed is edited as float3 and written back as a new
                        // Vector3Reference only when changed.
                        double3 rotationSpeedDouble = SelectedLayer.RotationSpeed.ToDouble3();
                        float3 rotationSpeed = float3.Pack(ref rotationSpeedDouble, Pack.Float.From);
                        if (ImGuiHelper.DrawFloat("Rotation Speed"u8, ref rotationSpeed, false))
                        {
                            SelectedLayer.RotationSpeed = new Vector3Reference(rotationSpeed);
                            layerSettingsChanged = true;
                        }

                        float detailSizeKm = (float)SelectedLayer.VolumetricCloud.Detail.Size.InKilometers();
                        if (ImGuiHelper.DrawFloat("Detail Tile Size (km)"u8, ref detailSizeKm, false, 0f, 10000f))
                        {
                            SelectedLayer.VolumetricCloud.Detail.Size = new DistanceReference(detailSizeKm, DistanceUnit.Kilometers);
                            layerSettingsChanged = true;
                        }

                        float3 volumetricColor = SelectedLayer.VolumetricCloud.ColorRgb.Value.AsFloat3;
                        if (ImGuiHelper.DrawColor3("Color"u8, ref volumetricColor, false, ""))
                        {
                            SelectedLayer.VolumetricCloud.ColorRgb = new ColorRgbReference(volumetricColor);
                            layerSettingsChanged = true;
                        }

                        float lambertian = (float)SelectedLayer.TwoDimensionalCloud.Lambertian;
                        if (ImGuiHelper.DrawFloat("2D cloud lambertian"u8, ref lambertian, false, 0f, 1f))
                        {
                            SelectedLayer.TwoDimensionalCloud.Lambertian = new DoubleReference(lambertian);
                            layerSettingsChanged = true;
                        }

                        float3 twoDimensionalColor = SelectedLayer.TwoDimensionalCloud.ColorRgb.Value.AsFloat3;
                        if (ImGuiHelper.DrawColor3("2D cloud color"u8, ref twoDimensionalColor, false, ""))
                        {
                            SelectedLayer.TwoDimensionalCloud.ColorRgb = new ColorRgbReference(twoDimensionalColor);
                            layerSettingsChanged = true;
                        }

                        float noiseScrollSpeed = (float)SelectedLayer.VolumetricCloud.Noise.ScrollSpeed;
                        if (ImGuiHelper.DrawFloat("Noise scroll speed (m/s)"u8, ref noiseScrollSpeed, false, 0f, 1e6f))
                        {
                            SelectedLayer.VolumetricCloud.Noise.ScrollSpeed = new DoubleReference(noiseScrollSpeed);
                            layerSettingsChanged = true;
                        }

                        ImGuiHelper.EndColumns();
                        ImGui.Indent(20f);

                        if (ImGui.CollapsingHeader("Raymarching settings"u8, headerFlags))
                        {
                            ImGuiHelper.BeginColumns(2, false);

                            RaymarchingReference raymarching = SelectedLayer.VolumetricCloud.Raymarching;

                            float stepSize = (float)raymarching.Step.Size.InMeters();
                            if (ImGuiHelper.DrawFloat("Step Size (m)"u8, ref stepSize, false, 0f, 1e6f))
                            {
                                raymarching.Step.Size = new DistanceReference(stepSize, DistanceUnit.Meters);
                                layerSettingsChanged = true;
                            }

                            float stepScale = raymarching.Step.Scale;
                            if (ImGuiHelper.DrawFloat("Step Size Distance Scaling"u8, ref stepScale, false, 0f, 1f))
                            {
                                raymarching.Step.Scale = stepScale;
                                layerSettingsChanged = true;
                            }

                            float maxStepSize = (float)raymarching.Step.Maximum.InMeters();
                            if (ImGuiHelper.DrawFloat("Max Step Size (m)"u8, ref maxStepSize, false, 0f, 1e6f))
                            {
                                raymarching.Step.Maximum = new DistanceReference(maxStepSize, DistanceUnit.Meters);
                                layerSettingsChanged = true;
                            }

                            float lightDistance = (float)raymarching.LightDistance.InMeters();
                            if (ImGuiHelper.DrawFloat("Light distance (m)"u8, ref lightDistance, false, 0f, 1e6f))
                            {
                                raymarching.LightDistance = new DistanceReference(lightDistance, DistanceUnit.Meters);
                                layerSettingsChanged = true;
                            }

                            // Light samples are edited as an int from 0 to 20 and written into the
                            // existing reference's Value.
                            int lightSamples = (int)(double)raymarching.LightSamples;
                            if (ImGuiHelper.DrawSliderInt("Light Samples"u8, ref lightSamples, false, 0, 20, "%u", ""))
                            {
                                raymarching.LightSamples.Value = lightSamples;
                                layerSettingsChanged = true;
                            }

                            ImGuiHelper.EndColumns();
                        }

                        if (ImGui.CollapsingHeader("Cloud types"u8, headerFlags))
                        {
                            ImGuiHelper.BeginColumns(2, false);

                            // Each cloud type of the selected layer gets its own block, with a
                            // separator before every block after the first; the name field's id
                            // includes the index i.
                            for (int i = 0; i < SelectedLayer.VolumetricCloud.CloudTypes.Count; i++)
                            {
                                if (i > 0)
                                {
                                    ImGui.Separator();
                                }

                                CloudTypeReference cloudType = SelectedLayer.VolumetricCloud.CloudTypes[i];

                                ImGui.Text("Type Name"u8);
                                ImGui.NextColumn();
                                string typeName = cloudType.Name;
                                ImGui.PushItemWidth(-1f);
                                // Renaming sets no change flag, so it triggers no render data
                                // refresh.
                                if (ImGuiDorderenEx.InputText($"##cloudTypeName{i}", ref typeName, 256u))
                                {
                                    cloudType.Name = typeName;
                                }
                                ImGui.PopItemWidth();
                                ImGui.NextColumn();

                                float startAltitude = (float)cloudType.StartAltitude.InMeters();
                                if (ImGuiHelper.DrawFloat("Start altitude (m)"u8, ref startAltitude, false, -1e6f, 1e6f))
                                {
                                    cloudType.StartAltitude = new DistanceReference(startAltitude, DistanceUnit.Meters);
                                    layerSettingsChanged = true;
                                }

                                float height = (float)cloudType.Height.InMeters();
                                if (ImGuiHelper.DrawFloat("Height (m)"u8, ref height, false, 0f, 1e6f))
                                {
                                    cloudType.Height = new DistanceReference(height, DistanceUnit.Meters);
                                    layerSettingsChanged = true;
                                }

                                float density = (float)cloudType.Density;
                                if (ImGuiHelper.DrawFloat("Density"u8, ref density, false, 0f, 100f))
                                {
                                    cloudType.Density = new DoubleReference(density);
                                    layerSettingsChanged = true;
                                }

                                // Noise scale edits also set noiseScaleChanged, which triggers
                                // pipeline recreation below.
                                float noiseScale = (float)cloudType.NoiseScale.InMeters();
                                if (ImGuiHelper.DrawFloat("Noise Scale (m)"u8, ref noiseScale, false, 0f, 1e6f))
                                {
                                    cloudType.NoiseScale = new DistanceReference(noiseScale, DistanceUnit.Meters);
                                    layerSettingsChanged = true;
                                    noiseScaleChanged = true;
                                }

                                float edgeSharpness = (float)cloudType.EdgeSharpness;
                                if (ImGuiHelper.DrawFloat("edgeSharpness"u8, ref edgeSharpness, false, 0f, 1f))
                                {
                                    cloudType.EdgeSharpness = new DoubleReference(edgeSharpness);
                                    layerSettingsChanged = true;
                                }

                                float multipleScatteringBrightness = (float)cloudType.MultipleScatteringBrightness;
                                if (ImGuiHelper.DrawFloat("multipleScatteringBrightness"u8, ref multipleScatteringBrightness, false, 0f, 1f))
                                {
                                    cloudType.MultipleScatteringBrightness = new DoubleReference(multipleScatteringBrightness);
                                    layerSettingsChanged = true;
                                }

                                if (ImGuiHelper.DrawCheckbox("Interpolate shape with neighbours"u8, ref cloudType.CloudShape.InterpolateShapes, false))
                                {
                                    layerSettingsChanged = true;
                                }

                                bool shapeCurveChanged = false;
                                // Spline edits report through their ref flag; both curves are
                                // edited over the range 0 to 1.
                                CubicHermiteSplineEditor.EditSpline("Shape over altitude"u8, cloudType.CloudShape.ShapeCurve, _splineEditorHeight, ref shapeCurveChanged, new float2(0f, 1f));
                                if (shapeCurveChanged)
                                {
                                    layerSettingsChanged = true;
                                }

                                bool densityCurveChanged = false;
                                CubicHermiteSplineEditor.EditSpline("Density over altitude"u8, cloudType.CloudShape.DensityCurve, _splineEditorHeight, ref densityCurveChanged, new float2(0f, 1f));
                                if (densityCurveChanged)
                                {
                                    layerSettingsChanged = true;
                                }
                            }

                            ImGuiHelper.EndColumns();
                        }

                        ImGui.Unindent(20f);
                    }

                    // Layer edits refresh only the selected layer's render data, shared edits
                    // alone refresh every layer. With layers A, B, C and B selected, a step size
                    // edit updates index 1, a transition start edit alone updates 0, 1 and 2, and
                    // both together update only index 1.
                    if (layerSettingsChanged | sharedSettingsChanged)
                    {
                        List<CloudLayerReference> layers = cloudsReference.Layers;
                        // The render data array uses the same indices as the layer list, as
                        // PopulatePlanets builds it.
                        CloudLayerRenderData[] layersRenderData = _planetToCloudRenderData[SelectedPlanet.Hash];
                        float orbitTransitionStart = (float)cloudsReference.OrbitTransitionStartAltitude;
                        float orbitTransitionEnd = (float)cloudsReference.OrbitTransitionEndAltitude;
                        float maxShadowsAltitude = (float)cloudsReference.MaxShadowsAltitude;

                        for (int i = 0; i < layers.Count; i++)
                        {
                            if (layerSettingsChanged && layers[i] != SelectedLayer)
                                continue;

                            SelectedLayer.OnDataLoad(Mod.Empty);
                            layersRenderData[i]?.UpdateStaticData(_renderer, SelectedPlanet, layers[i], orbitTransitionStart, orbitTransitionEnd, maxShadowsAltitude);
                        }

                        // The shadows renderer is repopulated after any change so it reads the
                        // refreshed layer data.
                        _cloudShadowsRenderer.PopulatePlanets(_planetToCloudRenderData, _worleyNoise3dTarget);

                        // Only noise scale edits recreate the layer pipelines, whose
                        // specialization constants include the render data's SingleNoiseScale
                        // flag.
                        if (noiseScaleChanged)
                            RecreateLayerPipelines();
                    }
                }
            }

            // Closes the window on the path where Begin returned true.
            ImGui.End();
        }

        /// <summary>
        /// Bundle passed to the volumetric trail renderer so it can render into this renderer's
        /// low-resolution targets with the same upscaling and shadow volume sets and this frame's
        /// dynamic offsets.
        /// </summary>
        public readonly struct VolumetricTrailUpscalingContext
        {
            public readonly RenderImage LowResolutionCloudColor;
            public readonly RenderImage LowResolutionCloudMotionVectors;
            public readonly RenderImage LowResolutionCloudDistance;
            public readonly RenderImage LowResolutionCloudAverageDensity;
            public readonly VkDescriptorSet UpscalingDataDescriptorSet;
            public readonly ByteSize UpscalingDataDynamicOffset;
            public readonly VkDescriptorSet ShadowVolumeDescriptorSet;
            public readonly ByteSize ShadowVolumeDynamicOffset;
            public readonly int2 LowResolutionSize;

            public VolumetricTrailUpscalingContext(RenderImage lowResolutionCloudColor, RenderImage lowResolutionCloudMotionVectors, RenderImage lowResolutionCloudDistance, RenderImage lowResolutionCloudAverageDensity, VkDescriptorSet upscalingDataDescriptorSet, ByteSize upscalingDataDynamicOffset, VkDescriptorSet shadowVolumeDescriptorSet, ByteSize shadowVolumeDynamicOffset, int2 lowResolutionSize)
            {
                LowResolutionCloudColor = lowResolutionCloudColor;
                LowResolutionCloudMotionVectors = lowResolutionCloudMotionVectors;
                LowResolutionCloudDistance = lowResolutionCloudDistance;
                LowResolutionCloudAverageDensity = lowResolutionCloudAverageDensity;
                UpscalingDataDescriptorSet = upscalingDataDescriptorSet;
                UpscalingDataDynamicOffset = upscalingDataDynamicOffset;
                ShadowVolumeDescriptorSet = shadowVolumeDescriptorSet;
                ShadowVolumeDynamicOffset = shadowVolumeDynamicOffset;
                LowResolutionSize = lowResolutionSize;
            }
        }

        /// <summary>
        /// One layer boundary along the view: Distance is the sort key, and IsFrontIntersection
        /// sets CloudFrontPass for the raymarch dispatch.
        /// </summary>
        public struct CloudLayerIntersectionInstance
        {
            public CloudLayerRenderData LayerRenderData;
            public bool IsFrontIntersection;
            public float Distance;

            public CloudLayerIntersectionInstance(CloudLayerRenderData layerRenderData, bool isFrontIntersection, float distance)
            {
                LayerRenderData = layerRenderData;
                IsFrontIntersection = isFrontIntersection;
                Distance = distance;
            }
        }

        /// <summary>
        /// Specialization constant IDs for the layer pipelines; RecreateLayerPipelines maps each
        /// listed ID to one int. Values 9 and 10 are not listed, and Build uses ID 10 for the
        /// upscaling passes' multisampling flag.
        /// </summary>
        public enum CloudLayerSpecializationConstants : int
        {
            TwoDimensionalFlowMap = 0,
            VolumetricsFlowMap = 1,
            SingleNoiseScale = 2,
            VolumetricColorMap = 3,
            MatchGroundColor = 4,
            TwoDimensionalColorCubeMapSpecialization = 5,
            VolumetricColorCubeMapSpecialization = 6,
            MsaaSpecialization = 7,
            TwoDimensionalNormalMap = 8,
            VolumetricTextureSingleChannel = 11,
            TwoDimensionalColorSingleChannel = 12,
            VolumetricTextureCubeMap = 13,
            DetailTextureCubeMap = 14,
            TwoDimensionalNormalMapCubeMap = 15,
            DetailSelectorTextureCubeMap = 16,

            // This should always be the last entry in this enum and must match the precompiled shader.
            Count = 17,
        }

        /// <summary>
        /// Explicit layout with a declared size of 128 bytes although its fields fill only 8; the
        /// dilate push constant range takes its size from this struct.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 128)]
        public struct DilateMotionVectorsPassData
        {
            [FieldOffset(0)] public int Iteration;
            [FieldOffset(4)] public int LastPass;
        }

        /// <summary>
        /// Packed to 12 bytes, two ints followed by a float, which is the size of the cloud pass
        /// push constant range.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CloudPassPushConstants
        {
            public int CloudFirstPass;
            public int CloudFrontPass;
            public float MaxCloudRadius;
        }
    }
}
