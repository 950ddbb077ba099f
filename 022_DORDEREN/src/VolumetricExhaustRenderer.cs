/*
 * Renders volumetric exhaust plumes. Each frame UpdateFrameData resets the per-frame counters, and
 * the AddInstance overloads then fill a CPU array of instance rows, each with a
 * feature-permutation byte; the richer overload first derives plume geometry, bounding shape,
 * shock-cell visibility and refraction strength from the latest plume physics.
 * RebuildFrameResources builds the device resources together and DestroyFrameResources releases
 * them: instance and template buffers, a quarter-resolution pre-pass target, a transient LUT,
 * three progressively halved rendering levels, and the depth-downscale, upscale, screen-copy,
 * compose and bake compute pipelines. The private per-frame helpers record barriers and dispatches
 * on a caller's command buffer, and the number of levels they use grows with the instance count.
 * Static closed-form helpers model the plume radius profile r(x) = (4/3)c·x^1.5 + s·x + r0 and its
 * inverses.
 */
using System;
using System.Runtime.CompilerServices;
using Ellatix;
using Ellatix.Collections;
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Lighting;
using RenderCore;

namespace DORDEREN;
/// <summary>
/// Manages the complete rendering pipeline for all volumetric exhaust plumes.
/// Handles Vulkan resources, transient LUTs, resolutions, and render passes.
/// </summary>
public partial class VolumetricExhaustRenderer : IDisposable
{
    /// <summary>
    /// Tile edge passed to Utils.GetComputeThreadGroups for the two full-surface dispatches, screen
    /// copy and compose.
    /// </summary>
    private const int BLUR_COMPUTE_THREAD_GROUP_SIZE = 8;
    /// <summary>
    /// Number of resolution levels. CreateRenderTargets halves width and height from one level to
    /// the next, and the barrier batches and MaxPassPerPixelInstances are sized to match.
    /// </summary>
    private const int RENDERING_PASSES = 3;
    /// <summary>
    /// tan(15°) ≈ 0.268. AddInstance divides the exit-minus-throat radius by it to get a nozzle
    /// bell length.
    /// </summary>
    private static readonly float NozzleConeHalfAngleTan = (float)Math.Tan(15.0 * Math.PI / 180.0);
    /// <summary>
    /// Ambient pressure at or above this value gives full refraction. For example, 0.005 scales
    /// refraction by 0.5.
    /// </summary>
    private const float REFRACTION_PRESSURE_THRESHOLD = 0.01f;
    /// <summary>
    /// Exhaust temperature at or above this value gives full refraction. For example, 1000 scales
    /// refraction by 0.5.
    /// </summary>
    private const float REFRACTION_TEMPERATURE_SCALE = 2000f;
    /// <summary>
    /// Sample-count multiplier passed for the full-resolution level 0.
    /// </summary>
    private const float HIGH_RESOLUTION_SAMPLE_COUNT_MULTIPLIER = 1f;
    /// <summary>
    /// Sample-count multiplier passed for every coarser level rendered under upscaling.
    /// </summary>
    private const float LOW_RESOLUTION_SAMPLE_COUNT_MULTIPLIER = 0.55f;
    /// <summary>
    /// Upper instance bound for each level. GetMinInstanceThresholdForRenderingPass derives each
    /// lower bound as the previous entry minus one, so level 1 turns on at 9 instances and level 2
    /// at 39. int.MaxValue leaves the last level unbounded.
    /// </summary>
    private static readonly int[] MaxPassPerPixelInstances = [10, 40, int.MaxValue];

    /// <summary>Exhaust colour attachment format.</summary>
    public static readonly VkFormat ColorFormat = VkFormat.R16G16B16A16Sfloat;
    /// <summary>Pre-pass target format.</summary>
    public static readonly VkFormat PrePassFormat = VkFormat.R8Unorm;

    public static bool ShowEditor;

    // Textures and meshes used by the plume shaders.
    private MeshReference _boundingBoxMesh = null!;
    private TextureReference _exhaustDensityNoiseTexture = null!;
    private TextureReference _exhaustSurfaceNoiseTexture = null!;
    private TextureReference _diamondTexture = null!;
    private TextureReference _cellGradientTexture = null!;

    /// <summary>
    /// Owner of the device, allocator, queues, command pool and surface extent that every resource
    /// here is created from.
    /// </summary>
    private readonly Core.Renderer _renderer;
    /// <summary>
    /// Frames in flight. The instance buffer holds one block of _maxInstanceCount rows per frame,
    /// and frame f reads from row f * _maxInstanceCount.
    /// </summary>
    private int _frameCount;

    /// <summary>
    /// Rows added since the last UpdateFrameData. It never exceeds _maxInstanceCount because
    /// AddInstance drops rows past that limit.
    /// </summary>
    private int _instanceCount;
    /// <summary>
    /// Set when any instance this frame keeps a refraction intensity above 1e-4. It gates the extra
    /// refraction draws in PerformRenderingPasses.
    /// </summary>
    private bool _hasRefractionInstances;
    private Camera _camera = null!;

    /// <summary>
    /// Host-visible, host-coherent storage buffer. It stays mapped through _instanceMemory until
    /// DestroyFrameResources unmaps it.
    /// </summary>
    private BufferEx? _instanceBuffer;
    private MappedMemory? _instanceMemory;
    /// <summary>
    /// CPU-side rows for the current frame, sized to _maxInstanceCount.
    /// _instanceFeaturePermutations runs alongside it, with one entry per row.
    /// </summary>
    private ExhaustInstance[]? _instances;
    /// <summary>
    /// Read from the graphics settings on every rebuild. Zero makes Disabled true, and then nothing
    /// is created.
    /// </summary>
    private int _maxInstanceCount;

    // Per-template parameter rows, indexed by exhaustTemplateIndex.
    private BufferEx? _templateBuffer;
    private MappedMemory? _templateMemory;
    /// <summary>
    /// CreateTemplateBuffer reserves this many rows in every case and throws if they do not fit in
    /// MIN_SPEC_UNIFORM_BUFFER_RANGE or cannot hold every template for every frame in flight.
    /// </summary>
    private const int MAX_TEMPLATE_SLOTS = 128;
    /// <summary>
    /// 16384 bytes is the smallest maxUniformBufferRange the Vulkan specification lets a device
    /// report.
    /// </summary>
    private const int MIN_SPEC_UNIFORM_BUFFER_RANGE = 16384;

    /// <summary>
    /// The two permutation bits combine into values 0 to 3, hence FEATURE_PERMUTATION_COUNT = 4.
    /// GetFeaturePermutation sets them.
    /// </summary>
    private const int SELF_SHADOWING_PERMUTATION_BIT = 1;
    private const int VESSEL_SHADOWS_PERMUTATION_BIT = 2;
    private const int FEATURE_PERMUTATION_COUNT = 4;
    private const int SELF_SHADOWING_CONSTANT_ID = 20;
    private const int VESSEL_SHADOWS_CONSTANT_ID = 21;

    /// <summary>
    /// One byte per row of _instances, holding the permutation passed to AddInstance.
    /// </summary>
    private byte[]? _instanceFeaturePermutations;
    private readonly int[] _permutationCounts = new int[FEATURE_PERMUTATION_COUNT];
    private readonly int[] _permutationOffsets = new int[FEATURE_PERMUTATION_COUNT];

    private const int TRANSIENT_LUT_SLICE_SIZE = 128;
    private const int TRANSIENT_LUT_SLICES_PER_ROW = 16;
    /// <summary>
    /// 16 slices × 128 texels = 2048 texels wide.
    /// </summary>
    private const int TRANSIENT_LUT_WIDTH = TRANSIENT_LUT_SLICES_PER_ROW * TRANSIENT_LUT_SLICE_SIZE;
    private const int TRANSIENT_LUT_HEIGHT = 128;
    /// <summary>
    /// 16 × 128 × 1 = 2048 slice indices per frame. AddInstance stops handing out new indices once
    /// _transientSliceCount reaches this.
    /// </summary>
    private const int MAX_TRANSIENT_SLICES = TRANSIENT_LUT_SLICES_PER_ROW * TRANSIENT_LUT_HEIGHT * 1;

    /// <summary>
    /// Fixed 2048 × 128 RGBA16F storage image, written by BakeTransientLuts and recreated in every
    /// CreateRenderTargets.
    /// </summary>
    private RenderImage _transientLutTarget = null!;

    private DescriptorSetLayoutEx? _transientBakeDescriptorSetLayout;
    private DescriptorPoolEx? _transientBakeDescriptorPool;
    private VkDescriptorSet _transientBakeDescriptorSet;
    private VkPipelineLayout _transientBakePipelineLayout;
    private VkPipeline _transientBakePipeline;
    /// <summary>
    /// Refilled before every bake with this frame's instance-block offset and the wrapped animation
    /// time.
    /// </summary>
    private VolumetricExhaustTransientBakeData _transientBakePushConstant;

    /// <summary>
    /// Next free LUT slice. UpdateFrameData zeroes it, and BakeTransientLuts skips all work while
    /// it stays zero.
    /// </summary>
    private int _transientSliceCount;

    /// <summary>
    /// These layouts, the two pipeline layouts and the samplers live across rebuilds. Only Dispose
    /// destroys them, and DestroyFrameResources does not.
    /// </summary>
    private DescriptorSetLayoutEx? _sharedDescriptorSetLayout;
    private DescriptorSetLayoutEx? _instanceDescriptorSetLayout;
    private DescriptorSetLayoutEx? _downscaledDepthDescriptorSetLayout;
    private VkPipelineLayout _mainPassPipelineLayout;
    private VkPipelineLayout _prePassPipelineLayout;

    private VkDescriptorSet _sharedDescriptorSet;
    /// <summary>
    /// Bound as set 1 in the pre-pass, wireframe, transient-bake and main-pass pipelines, so all of
    /// them read instance rows through it.
    /// </summary>
    private VkDescriptorSet _instanceDescriptorSet;
    private DescriptorPoolEx? _descriptorPool;
    private Utils.BindingCounts _mainPassBindingCounts;

    private VkSampler _linearRepeatSampler;
    private VkSampler _linearClampSampler;
    private VkSampler _pointClampSampler;

    /// <summary>
    /// Both pipelines are rebuilt by every RebuildFrameResources. The pre-pass pipeline bakes in
    /// the pre-pass resolution.
    /// </summary>
    private VkPipeline _prePassPipeline;
    private VkPipeline _wireFramePipeline;

    private readonly ShaderReference _denoiseComputeShader;
    private readonly ShaderReference _oitComputeShader;
    private readonly ShaderReference _upscaleComputeShader;
    private readonly ShaderReference _downscaleDepthComputeShader;
    private readonly ShaderReference _composeComputeShader;
    private readonly ShaderReference _copyScreenColorComputeShader;
    private readonly ShaderReference _transientBakeComputeShader;
    /// <summary>
    /// Must be set before RebuildFrameResources runs, because CreateWireFramePipeline dereferences
    /// it with the null-forgiving operator.
    /// </summary>
    private IRenderPassInfo? _offscreenPass;

    /// <summary>
    /// Everything one resolution level owns: its targets, graphics pipelines, OIT and blur compute
    /// wrappers, and the pool for its downscaled-depth descriptor set.
    /// </summary>
    public class ExhaustRenderingPass
    {
        public int2 _resolution;
        /// <summary>
        /// Dispatch size over _resolution, shared by that level's depth-downscale, OIT, blur and
        /// upscale dispatches.
        /// </summary>
        public int2 _threadGroups;
        public RenderImage _colorTarget;
        public RenderImage _oitTarget;
        public RenderImage _plumeDepthTarget;
        public RenderImage _refractionUVTarget;
        public RenderImage _mainDepth;
        public RenderImage _blurTarget;
        public RenderImage _downscaledDepth;
        public VkPipeline[] _renderingPipelines = null!;
        public VkPipeline _depthInitializationPipeline;
        public VkPipeline _refractionPipeline;
        public ComputePipelineWrapper? _oitComputePipeline;
        public ComputePipelineWrapper? _blurComputePipeline;
        public VkDescriptorSet _downscaledDepthDescriptorSet;
        public DescriptorPoolEx? _downscaledDepthDescriptorPool;

        /// <summary>
        /// Releases all targets, pipelines and the pool of one level. It dereferences both compute
        /// wrappers and the pool without checks, so it expects the level to have been fully built.
        /// </summary>
        public void Destroy(Core.Renderer renderer)
        {
            _colorTarget.Dispose();
            _oitTarget.Dispose();
            _plumeDepthTarget.Dispose();
            _refractionUVTarget.Dispose();
            _mainDepth.Dispose();
            _blurTarget.Dispose();
            _downscaledDepth.Dispose();

            foreach (VkPipeline renderingPipeline in _renderingPipelines)
                renderer.Device.DestroyPipeline(renderingPipeline);
            renderer.Device.DestroyPipeline(_depthInitializationPipeline);
            renderer.Device.DestroyPipeline(_refractionPipeline);
            _blurComputePipeline!.Destroy(renderer.Device);
            _oitComputePipeline!.Destroy(renderer.Device);
            renderer.Device.DestroyDescriptorPool((VkDescriptorPool)_downscaledDepthDescriptorPool!);
        }
    }

    /// <summary>
    /// Quarter of the surface in each axis, truncated. For example, 1920×1080 gives 480×270.
    /// </summary>
    private int2 _prePassResolution;
    private RenderImage _prePassTarget;
    private ExhaustRenderingPass[] _renderingPasses = null!;
    /// <summary>
    /// Entry i binds level i's colour, plume-depth and refraction-UV targets together with level
    /// i+1's blur, depth and refraction data, so only RENDERING_PASSES − 1 entries are built.
    /// </summary>
    private ComputePipelineWrapper?[] _upscalingPasses = null!;
    /// <summary>
    /// Entry 0 binds the main depth image. Each later entry binds the previous level's downscaled
    /// depth, which makes the entries a chain that must run in level order.
    /// </summary>
    private ComputePipelineWrapper?[] _depthDownscalingPasses = null!;
    private ComputePipelineWrapper? _composeWrapper;
    /// <summary>
    /// Supplied by RebuildFrameResources. _blurMipGenerator builds its pyramid, and the screen copy
    /// writes mip 0 of it.
    /// </summary>
    private RenderTarget _colorCopyTarget = null!;
    /// <summary>
    /// Thread groups over the full surface for PerformScreenCopy.
    /// </summary>
    private int2 _screenCopyThreadGroups;
    private VkPipeline _screenCopyPipeline;
    private VkPipelineLayout _screenCopyPipelineLayout;
    private DescriptorSetLayoutEx? _screenCopyDescriptorSetLayout;
    private DescriptorPoolEx? _screenCopyDescriptorPool;
    private VkDescriptorSet _screenCopyDescriptorSet;

    // Mip pyramid over the color copy target.
    private ExhaustBlurMipGenerator _blurMipGenerator = null!;

    private readonly VkPushConstantRange _passPushConstantRange;
    private readonly VkPushConstantRange _upscalePushConstantRange;
    private readonly VkPushConstantRange _blurPushConstantRange;
    private readonly VkPushConstantRange _transientBakePushConstantRange;

    private VolumetricExhaustPassData _passPushConstant;
    private VolumetricExhaustUpscaleData _upscalePushConstant;
    /// <summary>
    /// The high-resolution blur constants are used for level 0 and the low-resolution ones for
    /// every coarser level in PerformDenoisingAndUpscaling.
    /// </summary>
    private VolumetricExhaustBlurData _blurHighResPushConstant;
    private VolumetricExhaustBlurData _blurLowResPushConstant;

    /// <summary>
    /// External targets handed in by RebuildFrameResources. Neither DestroyFrameResources nor
    /// Dispose disposes them.
    /// </summary>
    private RenderTarget _mainImageTarget;
    private RenderTarget _transparenciesColor;
    private RenderTarget _transparenciesTransmittance;

    /// <summary>
    /// Sampled by the transient bake through binding 1 of its descriptor set. Dispose destroys both
    /// the texture and the view.
    /// </summary>
    private SimpleVkTexture _animationLookUpTexture = null!;
    private VkImageView _animationLookUpView;

    /// <summary>
    /// Set by UpdateFrameData from either the debug override or the camera's atmosphere.
    /// AddInstance reads it for modifiers and refraction.
    /// </summary>
    private double _currentAtmosphericPressure;
    /// <summary>
    /// Elapsed seconds wrapped modulo 10000 so the float stays small. For example, 12345.6 s
    /// becomes 2345.6 s.
    /// </summary>
    private float _currentAnimationTime;
    private readonly GpuTextureSystem _textureSystem;

    private readonly NativeList<VkClearValue> _prePassClearValues;
    private readonly NativeList<VkClearValue> _mainClearValues;
    private readonly NativeList<VkClearValue> _refractionClearValues;

    /// <summary>
    /// Editor and debug state used by UpdateTestInstances, UpdateFrameData, AddInstance and
    /// RenderDebugWireFrame.
    /// </summary>
    private VolumetricExhaustTemplate? SelectedTemplate;
    private int _testInstances;
    private float _distanceFromCamera;
    private float _spacing;
    private bool _useDebugAtmPressure;
    private float _debugAtmPressure;
    private bool _useDebugThrottle;
    private float _debugThrottle;
    private float _splineEditorHeight;
    private bool _debugWireFrame;

    /// <summary>
    /// True when the settings allowed zero instances. Every public per-frame method then returns
    /// before touching buffers, which were never allocated.
    /// </summary>
    public bool Disabled => _maxInstanceCount == 0;

    /// <summary>
    /// Return the shadow map used for volumetric shadows.
    /// </summary>
    public CascadedShadowSystem GetShadowRenderer()
    {
        // Program-wide cascaded shadow system. PerformRenderingPasses binds its descriptor set
        // with a dynamic offset in the main passes.
        return Program.GetCSMSystem();
    }

    // Sizes the per-pass resolutions under the current upscaling setting and
    // (re)creates every render target and target-bound descriptor resource for them.
    private unsafe void CreateRenderTargets()
    {
        // One-shot command buffer used only to move the two new images into their initial layout.
        CommandBuffer uploadCommandBuffer = _renderer.Device.AllocateCommandBuffer(new VkCommandBufferAllocateInfo
        {
            CommandPool = _renderer.GraphicsAndComputeCommandPool,
            Level = VkCommandBufferLevel.Primary
        });

        int width = _renderer.Extent.Width;
        int height = _renderer.Extent.Height;

        // Integer division truncates. For example, 1366×768 gives 341×192.
        _prePassResolution = new int2(width / 4, height / 4);
        _prePassTarget = RenderImage.CreateColorStorage(_renderer, "Volumetric Exhaust Pre Pass", new VkExtent2D(_prePassResolution.X, _prePassResolution.Y), PrePassFormat, 1, 1);

        // The LUT size does not depend on the surface, but the LUT is still recreated on every
        // rebuild.
        _transientLutTarget = RenderImage.CreateColorStorage(_renderer, "Volumetric Exhaust Transient LUT", new VkExtent2D(TRANSIENT_LUT_WIDTH, TRANSIENT_LUT_HEIGHT), VkFormat.R16G16B16A16Sfloat, 1, 1);

        // Transition the new targets up-front so later passes find them in a known layout.
        uploadCommandBuffer.Begin();
        BarrierBatch uploadBarriers = new(stackalloc VkImageMemoryBarrier2[2]);
        uploadBarriers.Add(_prePassTarget, ImageBarrierInfo.Presets.SampledReadVfc);
        uploadBarriers.Add(_transientLutTarget, ImageBarrierInfo.Presets.SampledReadVfc);
        uploadBarriers.SubmitAndFlush(uploadCommandBuffer);
        uploadCommandBuffer.End();

        // Blocks the CPU on a fence with an unbounded wait until the transitions finish. The
        // command buffer can then be freed at once, and later passes see the final layouts. The
        // stall happens only during a rebuild.
        VkFenceCreateInfo fenceInfo = new();
        VkFence fence = _renderer.Device.CreateFence(ref fenceInfo);
        _renderer.Graphics.Submit([], [], [uploadCommandBuffer], [], fence);
        _renderer.Device.WaitForFence(fence, -1);
        _renderer.Device.DestroyFence(fence);
        _renderer.Device.FreeCommandBuffers(_renderer.GraphicsAndComputeCommandPool, [uploadCommandBuffer]);
        // The setting's numeric value picks the level-0 size: 16 quarters both axes, 8 halves the
        // width and quarters the height, 4 halves both, 2 halves only the width, and any other
        // value keeps the full surface. For example, 1920×1080 with 4 gives 960×540.
        switch ((int)GameSettings.Current.Graphics.ExhaustUpscaling)
        {
            case 16:
                width /= 4;
                height /= 4;
                break;
            case 8:
                width /= 2;
                height /= 4;
                break;
            case 4:
                width /= 2;
                height /= 2;
                break;
            case 2:
                width /= 2;
                break;
        }

        // Each level is half the previous one. For example, 960×540 gives levels of 960×540,
        // 480×270 and 240×135.
        for (int i = 0; i < RENDERING_PASSES; i++)
        {
            _renderingPasses[i] = CreateRenderingPass(new int2(width, height));
            width /= 2;
            height /= 2;
        }

        // Builds the depth pyramid. Level 0 binds the main depth image and each later level binds
        // the previous level's downscaled depth, so PerformDepthDownscaling must dispatch them
        // from level 0 upward.
        for (int i = 0; i < RENDERING_PASSES; i++)
        {
            if (i == 0)
            {
                _depthDownscalingPasses[i] = new ComputePipelineWrapper(
                    [_renderingPasses[i]._downscaledDepth],
                    [_mainImageTarget.DepthImage],
                    [],
                    [],
                    _downscaleDepthComputeShader,
                    [],
                    [],
                    _frameCount,
                    _renderer,
                    "VolumetricExhaustRenderer._depthDownscalingPass",
                    _pointClampSampler,
                    _linearClampSampler,
                    VkShaderStageFlags.Compute);
            }
            else
            {
                int depthOperand = i - 1;
                _depthDownscalingPasses[i] = new ComputePipelineWrapper(
                    [_renderingPasses[i]._downscaledDepth],
                    [],
                    [],
                    [_renderingPasses[depthOperand]._downscaledDepth],
                    _downscaleDepthComputeShader,
                    [],
                    [],
                    _frameCount,
                    _renderer,
                    "VolumetricExhaustRenderer._depthDownscalingPass",
                    _pointClampSampler,
                    _linearClampSampler,
                    VkShaderStageFlags.Compute);
            }
        }

        // Wrapper i binds level i's colour, plume-depth and refraction-UV targets (the outputs
        // AddComputeOutputBarriers fences afterwards), plus level i+1's blur target, the pre-pass
        // target, both levels' downscaled depth and level i+1's plume depth and refraction UV.
        for (int i = 0; i < RENDERING_PASSES - 1; i++)
        {
            int colorResolutionIdx = i + 1;
            _upscalingPasses[i] = new ComputePipelineWrapper(
                [_renderingPasses[i]._colorTarget, _renderingPasses[i]._plumeDepthTarget, _renderingPasses[i]._refractionUVTarget],
                [],
                [_renderingPasses[colorResolutionIdx]._blurTarget, _prePassTarget],
                [_renderingPasses[colorResolutionIdx]._downscaledDepth, _renderingPasses[i]._downscaledDepth, _renderingPasses[colorResolutionIdx]._plumeDepthTarget, _renderingPasses[colorResolutionIdx]._refractionUVTarget],
                _upscaleComputeShader,
                [],
                [_upscalePushConstantRange], // push data
                _frameCount,
                _renderer,
                "VolumetricExhaustRenderer._upscalingPassWrapper",
                _pointClampSampler,
                _linearClampSampler,
                VkShaderStageFlags.Compute);
        }

        int surfaceWidth = _renderer.Extent.Width;
        int surfaceHeight = _renderer.Extent.Height;
        // 1 when the configured sample count is anything other than one, else 0. It is fed as
        // specialization constant 0 to the screen-copy and compose shaders.
        int useSelfShadowing = GameSettings.GetSampleCount() != VkSampleCountFlags.Count1 ? 1 : 0;
        var selfShadowingConstant = new VkSpecializationMapEntry
        {
            ConstantID = 0,
            Offset = default,
            Size = ByteSize.Of<int>()
        };
        // Points at stack locals, so every pipeline built from it must be created before this
        // method returns.
        var specInfo = new VkSpecializationInfo
        {
            MapEntryCount = 1,
            MapEntries = &selfShadowingConstant,
            DataSize = ByteSize.Of<int>(),
            Data = &useSelfShadowing
        };

        // Rebuilt before the screen-copy descriptors are written, because they bind this
        // generator's mip-0 storage view.
        _blurMipGenerator.RebuildResources(_colorCopyTarget, _pointClampSampler, _linearClampSampler);

        Utils.BindingCounts screenCopyReq = new()
        {
            StorageImages = 1, // target
            ImageSamplers = 3 // transparent color, transmittance, main color
        };
        _screenCopyDescriptorSetLayout = Utils.BuildDescriptorSetLayout(_renderer, "VolumetricExhaustRenderer.ScreenCopyLayout", screenCopyReq, VkShaderStageFlags.Compute);
        _screenCopyPipelineLayout = _renderer.Device.CreatePipelineLayout(
            setLayouts: [GlobalShaderBindings.DescriptorSetLayout, _screenCopyDescriptorSetLayout]);
        _screenCopyPipeline = ComputePipelineWrapper.BuildPipeline(_screenCopyPipelineLayout, _copyScreenColorComputeShader, _renderer, specInfo);
        _screenCopyDescriptorPool = Utils.CreateDescriptorPool(_renderer, [screenCopyReq]);
        _screenCopyDescriptorSet = DescriptorPoolExExtensions.AllocateDescriptorSet(_renderer.Device, _screenCopyDescriptorPool, _screenCopyDescriptorSetLayout);

        // Binding order is one storage image (the mip-0 view in General layout) and then three
        // sampled images: transparencies colour and transmittance, both point-sampled in General
        // layout, and main colour, linear-sampled and read-only.
        Utils.WriteDescriptorSets(_screenCopyDescriptorSet,
            [
                new VkDescriptorImageInfo {ImageView = _blurMipGenerator.GetMip0StorageView(), ImageLayout = VkImageLayout.General, Sampler = _pointClampSampler },
            ],
            [
                new VkDescriptorImageInfo {ImageView = _transparenciesColor.ColorImage.ImageView, ImageLayout = VkImageLayout.General, Sampler = _pointClampSampler },
                new VkDescriptorImageInfo {ImageView = _transparenciesTransmittance.ColorImage.ImageView, ImageLayout = VkImageLayout.General, Sampler = _pointClampSampler },
                new VkDescriptorImageInfo {ImageView = _mainImageTarget.ColorImage.ImageView, ImageLayout = VkImageLayout.ShaderReadOnlyOptimal, Sampler = _linearClampSampler },
            ],
            [], [], [], _renderer);
        _screenCopyThreadGroups = Utils.GetComputeThreadGroups(new int2(surfaceWidth, surfaceHeight), BLUR_COMPUTE_THREAD_GROUP_SIZE);

        // Compose binds only level 0's blur, depth, plume-depth and refraction-UV images, so
        // coarser levels reach the screen only after PerformDenoisingAndUpscaling folds them into
        // level 0.
        _composeWrapper = new ComputePipelineWrapper([
            _mainImageTarget.ColorImage,
            _transparenciesColor.ColorImage,
            _transparenciesTransmittance.ColorImage ],
            [_mainImageTarget.DepthImage],
            [_renderingPasses[0]._blurTarget, _colorCopyTarget.ColorImage],
            [ _renderingPasses[0]._downscaledDepth, _renderingPasses[0]._plumeDepthTarget, _renderingPasses[0]._refractionUVTarget],
            _composeComputeShader,
            [],
            [],
            _frameCount,
            _renderer,
            "VolumetricExhaustRenderer._composeWrapper",
            _pointClampSampler,
            _linearClampSampler,
            default,
            default,
            default,
            specInfo);

        // Set 0 of the bake layout is the instance set and set 1 holds the LUT storage image plus
        // the animation lookup sampler. A push-constant range carries the frame offset and time.
        Utils.BindingCounts transientBakeReq = new()
        {
            StorageImages = 1,
            ImageSamplers = 1,
        };
        _transientBakeDescriptorSetLayout = Utils.BuildDescriptorSetLayout(_renderer, "VolumetricExhaustRenderer.TransientBakeLayout", transientBakeReq, VkShaderStageFlags.Compute);
        _transientBakePipelineLayout = _renderer.Device.CreatePipelineLayout(
            setLayouts: [_instanceDescriptorSetLayout, _transientBakeDescriptorSetLayout],
            pushConstantRanges: [_transientBakePushConstantRange]);
        _transientBakePipeline = ComputePipelineWrapper.BuildPipeline(_transientBakePipelineLayout, _transientBakeComputeShader, _renderer);
        _transientBakeDescriptorPool = Utils.CreateDescriptorPool(_renderer, [transientBakeReq]);
        _transientBakeDescriptorSet = DescriptorPoolExExtensions.AllocateDescriptorSet(_renderer.Device, _transientBakeDescriptorPool, _transientBakeDescriptorSetLayout);
        // The LUT is bound in General layout for storage writes. BakeTransientLuts moves it into
        // that state before each dispatch.
        Utils.WriteDescriptorSets(_transientBakeDescriptorSet, stackalloc VkDescriptorImageInfo[]
        {
            new VkDescriptorImageInfo { ImageView = _transientLutTarget.ImageView, ImageLayout = VkImageLayout.General, Sampler = _pointClampSampler },
        }, stackalloc VkDescriptorImageInfo[1] {
            new VkDescriptorImageInfo { ImageView = _animationLookUpView, ImageLayout = VkImageLayout.ShaderReadOnlyOptimal, Sampler = _linearClampSampler },
        }, [], [], [], _renderer);
    }

    /// <summary>
    /// A single per-vertex float3 attribute, matching the position stream that RenderDebugWireFrame
    /// binds at slot 0 from the bounding-box mesh.
    /// </summary>
    protected VertexInput MakeVertexInput() =>
        new VertexInput(3, 12)
            .AddAttributeBinding<float3>(
                0,
                0,
                VkVertexInputRate.Vertex);

    // Releases every frame-dependent device resource so they can be rebuilt.
    private void DestroyFrameResources()
    {
        // When the instance buffer is absent nothing was built, as on the first rebuild or after a
        // rebuild that left the renderer disabled.
        if (_instanceBuffer is null)
            return;

        // Each mapping is released before its buffer is disposed, and both fields are nulled.
        _instanceMemory?.Unmap();
        _instanceMemory = null;
        _instanceBuffer?.Dispose();
        _instanceBuffer = null;

        _templateMemory?.Unmap();
        _templateMemory = null;
        _templateBuffer?.Dispose();
        _templateBuffer = null;

        // The null checks allow release of arrays whose levels or wrappers were never filled.
        foreach (ExhaustRenderingPass renderingPass in _renderingPasses)
        {
            if (renderingPass is null)
                continue;
            renderingPass.Destroy(_renderer);
        }

        foreach (ComputePipelineWrapper? upscalingPass in _upscalingPasses)
        {
            if (upscalingPass is null)
                continue;
            upscalingPass.Destroy(_renderer.Device);
        }

        foreach (ComputePipelineWrapper? depthDownscalingPass in _depthDownscalingPasses)
        {
            if (depthDownscalingPass is null)
                continue;
            depthDownscalingPass.Destroy(_renderer.Device);
        }

        _composeWrapper?.Destroy(_renderer.Device);
        if (_screenCopyPipeline.IsNotNull())
            _renderer.Device.DestroyPipeline(_screenCopyPipeline);
        if (_screenCopyPipelineLayout.IsNotNull())
            _renderer.Device.DestroyPipelineLayout(_screenCopyPipelineLayout);
        if (_screenCopyDescriptorSetLayout is not null)
            _renderer.Device.DestroyDescriptorSetLayout((VkDescriptorSetLayout)_screenCopyDescriptorSetLayout);
        if (_screenCopyDescriptorPool is not null)
            _renderer.Device.DestroyDescriptorPool((VkDescriptorPool)_screenCopyDescriptorPool);

        // Handles are reset so a second call finds nothing left to destroy.
        _screenCopyPipeline = default;
        _screenCopyPipelineLayout = default;
        _screenCopyDescriptorSetLayout = null;
        _screenCopyDescriptorPool = null;

        if (_transientBakePipeline.IsNotNull())
            _renderer.Device.DestroyPipeline(_transientBakePipeline);
        if (_transientBakePipelineLayout.IsNotNull())
            _renderer.Device.DestroyPipelineLayout(_transientBakePipelineLayout);
        if (_transientBakeDescriptorSetLayout is not null)
            _renderer.Device.DestroyDescriptorSetLayout((VkDescriptorSetLayout)_transientBakeDescriptorSetLayout);
        if (_transientBakeDescriptorPool is not null)
            _renderer.Device.DestroyDescriptorPool((VkDescriptorPool)_transientBakeDescriptorPool);

        _transientBakePipeline = default;
        _transientBakePipelineLayout = default;
        _transientBakeDescriptorSetLayout = null;
        _transientBakeDescriptorPool = null;

        // The long-lived layouts, samplers and animation texture are kept here. Only Dispose
        // releases them.
        _transientLutTarget?.Dispose();
        _blurMipGenerator?.Dispose();
        _prePassTarget?.Dispose();

        if (_prePassPipeline.IsNotNull())
            _renderer.Device.DestroyPipeline(_prePassPipeline);
        if (_descriptorPool is not null)
            _renderer.Device.DestroyDescriptorPool((VkDescriptorPool)_descriptorPool);
        if (_wireFramePipeline.IsNotNull())
            _renderer.Device.DestroyPipeline(_wireFramePipeline);

        _prePassPipeline = default;
        _descriptorPool = null;
        _wireFramePipeline = default;
    }

    public void Dispose()
    {
        // Frame resources go first, so no pipeline outlives the pipeline layouts and descriptor
        // set layouts destroyed below.
        DestroyFrameResources();

        _renderer.Device.DestroyDescriptorSetLayout((VkDescriptorSetLayout)_sharedDescriptorSetLayout!);
        _renderer.Device.DestroyDescriptorSetLayout((VkDescriptorSetLayout)_instanceDescriptorSetLayout!);
        _renderer.Device.DestroyDescriptorSetLayout((VkDescriptorSetLayout)_downscaledDepthDescriptorSetLayout!);
        _renderer.Device.DestroyPipelineLayout(_mainPassPipelineLayout);
        _renderer.Device.DestroyPipelineLayout(_prePassPipelineLayout);

        _renderer.Device.DestroySampler(_linearRepeatSampler);
        _renderer.Device.DestroySampler(_linearClampSampler);
        _renderer.Device.DestroySampler(_pointClampSampler);

        _animationLookUpTexture.Dispose();
        _renderer.Device.DestroyImageView(_animationLookUpView);
    }

    /// <summary>
    /// Call before AddInstance for a frame to set frame data.
    /// </summary>
    public void UpdateFrameData()
    {
        // Must run once per frame before any AddInstance call. AddInstance fills rows from index 0
        // again, takes LUT slices from 0, and reads the pressure chosen here.
        if (Disabled)
            return;

        _instanceCount = 0;
        _hasRefractionInstances = false;
        _transientSliceCount = 0;
        _currentAnimationTime = (float)(Universe.GetElapsedSeconds() % 10000.0);

        _currentAtmosphericPressure = 0.0;
        if (_useDebugAtmPressure)
        {
            _currentAtmosphericPressure = _debugAtmPressure;
        }
        else
        {
            // Without the debug override, pressure comes from the atmosphere at the camera's
            // position.
            _currentAtmosphericPressure = PhysicalAtmosphereReference.GetAtmosphericPressure(_camera);
        }
    }

    public void AddInstance(ExhaustInstance inInstance, int inFeaturePermutation)
    {
        // Once _maxInstanceCount rows are filled, further instances are dropped without notice for
        // the rest of the frame.
        if (Disabled || _instanceCount >= _maxInstanceCount)
            return;

        int instanceIndex = _instanceCount;
        _instances![instanceIndex] = inInstance;
        // Stored as a byte. GetFeaturePermutation produces only 0 to 3.
        _instanceFeaturePermutations![instanceIndex] = (byte)inFeaturePermutation;
        _instanceCount++;
    }

    private static int GetFeaturePermutation(VolumetricExhaustTemplate? template)
    {
        // A missing template or quality block gives permutation 0, with both features off.
        if (template?.Quality is null)
            return 0;

        int permutation = 0;
        // Any positive self-shadow sample count sets bit 1.
        if ((int)(double)template.Quality.SelfShadowSampleCount > 0)
            permutation |= SELF_SHADOWING_PERMUTATION_BIT;
        // Vessel shadows need both the template flag and the global graphics setting. When both
        // features are on, the result is 3.
        if (template.Quality.VolumetricVesselShadows && GameSettings.Current.Graphics.VesselShadowsOnVolumetricExhausts)
            permutation |= VESSEL_SHADOWS_PERMUTATION_BIT;
        return permutation;
    }

    // Approximate inverse of the Prandtl-Meyer function.
    private float ApproximatePrandtlMeyerInverse(float gamma, float angle)
    {
        // With gamma 1.4, (2.4/0.4) = 6 and its square root is 2.449. The result is 6 / (π/2·1.449
        // − angle), so an angle of 0.5 gives about 3.38. Gamma at or below 1 yields NaN.
        float gammaValue = MathF.Sqrt((gamma + 1) / (gamma - 1));
        return gammaValue * gammaValue / (MathF.PI / 2f * (gammaValue - 1) - angle);
    }

    // Approximates the mach disk radius.
    private float GetMachDiskRadius(float npr, float shockCellLength, float nozzleRadius)
    {
        // Zero for npr at or below 3.9. For example, npr 7.9 gives 0.36·√4·r = 0.72·r.
        return 0.36f * MathF.Sqrt(MathF.Max(npr - 3.9f, 0f)) * nozzleRadius;
    }

    // Approximates the distance between mach disks in an underexpanded nozzle.
    private float GetShockCellLengthUnderexpanded(float nozzleRadius, float fullyExpandedMach)
    {
        float diameter = nozzleRadius * 2.0f;
        // Fully expanded Mach below 1 makes the square root NaN. For example, radius 0.5 and Mach
        // 2 give 1.3065·1·√3 ≈ 2.263.
        return 1.3065f * diameter * MathF.Sqrt(fullyExpandedMach * fullyExpandedMach - 1f);
    }

    // Approximates the distance between mach disks in an generalized nozzle.
    private float GetShockCellLengthGeneralized(float expandedRadius, float fullyExpandedMach)
    {
        float diameter = expandedRadius * 2.0f;
        // Same relation as the underexpanded form, but scaled by the expanded radius. AddInstance
        // calls this one.
        return 1.3065f * diameter * MathF.Sqrt(fullyExpandedMach * fullyExpandedMach - 1f);
    }

    public void AddInstance(float3 emitterPosition, float3 axis, VolumetricExhaustInstance volumetricExhaustInstance, float throttle)
    {
        if (Disabled)
            return;

        // Build base shader instance from constant template params
        ExhaustInstance instance = volumetricExhaustInstance.ShaderData;

        // UPDATE MODIFIERS
        PlumeData lastPlumeData = volumetricExhaustInstance.LastPlumeData;
        // The debug throttle replaces the caller's throttle when enabled. The pressure comes from
        // UpdateFrameData.
        volumetricExhaustInstance.UpdateModifiers((float)_currentAtmosphericPressure, _useDebugThrottle ? _debugThrottle : throttle);

        // NOZZLE PROPERTIES
        instance.nozzleRadius = lastPlumeData.NozzleExitRadius;
        instance.corePhysicalDensity = lastPlumeData.Density;
        instance.exhaustSpeed = lastPlumeData.ApparentExhaustVelocity;
        // The 1e-5 floor keeps the reciprocal finite. Zero velocity yields 1e5 instead of
        // infinity.
        instance.invExhaustSpeed = 1.0f / MathF.Max(lastPlumeData.ApparentExhaustVelocity, 1e-5f);
        instance.coreMachAngle = lastPlumeData.MachAngle;
        instance.gamma = lastPlumeData.Gas.Gamma;
        instance.coreStartMach = ApproximatePrandtlMeyerInverse(lastPlumeData.Gas.Gamma, lastPlumeData.MachAngle);
        // coreLength = wR·r0·(wP·ln(1+NPR) + wJ·ln(1+J) + wM·M). For example, wR = 2, r0 = 0.5, wP
        // = wM = 1, NPR = 1, J = 0 and M = 3 give 1·(0.693 + 3) ≈ 3.69. Below it may be shortened
        // to the density-threshold length.
        instance.coreLength = (float)volumetricExhaustInstance.Template.LengthWeights.RadiusWeight.Value *
            lastPlumeData.NozzleExitRadius *
            ((float)volumetricExhaustInstance.Template.LengthWeights.NozzlePressureWeight.Value * float.LogP1(lastPlumeData.NozzlePressureRatio) +
            (float)volumetricExhaustInstance.Template.LengthWeights.JetExpansionWeight.Value * float.LogP1(lastPlumeData.JetExpansionRatio) +
            (float)volumetricExhaustInstance.Template.LengthWeights.ExitMachNumberWeight.Value * lastPlumeData.MachNumber);

        // Visual-only cone shrink: vacuumInterp = sqrt(1 - clamp(1 - (expansionRatio / pressureFactor)^(1/3), 0, 1))
        float vacuumBlend = lastPlumeData.Exhaust.Pressure / 0.0001f;
        // For example, J/vacuumBlend = 0.125 gives cbrt 0.5, so vacuumInterp = √0.5 ≈ 0.707. A
        // ratio of 1 or more gives vacuumInterp = 1, which makes ComputePlumeCurveCoeff return 0.
        float vacuumInterp = MathF.Sqrt(1f - Math.Clamp(1f - MathF.Cbrt(lastPlumeData.JetExpansionRatio / vacuumBlend), 0f, 1f));
        float expansionSlope = MathF.Tan(lastPlumeData.ExpansionAngle);
        instance.coreExpansionSlope = expansionSlope;
        instance.curveCoeff = ComputePlumeCurveCoeff(lastPlumeData.NozzleExitRadius, lastPlumeData.ExpansionRadius, expansionSlope, vacuumInterp);

        // Plume Terminates at a density threshold
        bool isConstantSlope = instance.curveCoeff == 0f;
        float densityThresholdRatio = lastPlumeData.DensityThreshold / lastPlumeData.Density;
        float plumeLengthForDensity = ComputePlumeLengthForDensity(densityThresholdRatio, lastPlumeData.NozzleExitRadius, expansionSlope, instance.curveCoeff);
        // An unreachable threshold returns +∞, which leaves the weighted length unchanged.
        instance.coreLength = Math.Min(instance.coreLength, plumeLengthForDensity);
        if (isConstantSlope)
        {
            instance.coreExpansionLength = instance.coreLength;
        }
        else
        {
            // For an inward-curving profile this is where dr/dx = s + 2c·√x reaches zero, the
            // widest point, capped at the core length.
            instance.coreExpansionLength = ComputePlumeExpansionLength(expansionSlope, instance.curveCoeff);
            instance.coreExpansionLength = Math.Min(instance.coreLength, instance.coreExpansionLength);
        }
        // For example, r0 = 0.5, s = 0.5 and c = −0.25 give an expansion length of 0.25/0.25 = 1
        // and a radius of −(1/3) + 0.5 + 0.5 ≈ 0.667.
        instance.coreExpansionRadius = ComputePlumeRadius(instance.coreExpansionLength, lastPlumeData.NozzleExitRadius, expansionSlope, instance.curveCoeff);

        // Default to the most-expanded-point geometry.
        instance.visualExpansionRadius = instance.coreExpansionRadius;
        instance.visualExpansionLength = instance.coreExpansionLength;

        // When the density threshold is reached before the most-expanded point, end the visual shape there instead.
        if (expansionSlope > 0f && lastPlumeData.ExpansionRadius > lastPlumeData.NozzleExitRadius)
        {
            float densityCrossingRadius = (float)ComputePlumeRadiusForDensity(lastPlumeData.NozzleExitRadius, expansionSlope, instance.curveCoeff, lastPlumeData.MachAngle, lastPlumeData.Gas.Gamma, densityThresholdRatio, instance.coreExpansionLength);
            // The 0.01 margin ignores crossings that would shrink the visual radius only slightly.
            if (densityCrossingRadius + 0.01 < instance.coreExpansionRadius)
            {
                instance.visualExpansionRadius = densityCrossingRadius;
                // Converts the crossing radius back to a distance along the axis with the
                // quadratic inverse.
                instance.visualExpansionLength = ComputeExpansionLengthLowerBoundUnchecked(densityCrossingRadius, lastPlumeData.NozzleExitRadius, expansionSlope, instance.curveCoeff);
            }
        }

        // Axis-aligned bounding radius: the larger of the nozzle radius and the visual radius,
        // before the nozzle-radius inset below.
        float bboxLengthConservative = MathF.Max(lastPlumeData.NozzleExitRadius, instance.visualExpansionRadius);
        float curveCoefficientValue = (4f / 3f) * instance.curveCoeff;
        float bboxStartRadius, bboxMiddleRadius;
        // For c ≥ 0 the straight span from the nozzle radius to the visual radius bounds the
        // profile. Since (4/3)c > 0 exactly when c > 0, only c < 0 reaches the else branch.
        if (curveCoefficientValue > 0f || isConstantSlope)
        {
            bboxStartRadius = instance.nozzleRadius;
            bboxMiddleRadius = instance.visualExpansionRadius;
        }
        else
        {
            // Bbox spanning the cone wall from nozzle exit to the visual expansion point.
            float halfLength = instance.visualExpansionLength * 0.5f;
            // For example, L = 1, c = −0.25 (k = −1/3), r0 = 0.5 and s = 0.5 give h = 0.5, start ≈
            // 0.5 + 0.059 = 0.559 and middle ≈ 0.559 + (0.5 − 0.354) = 0.705.
            bboxStartRadius = instance.nozzleRadius - 0.5f * curveCoefficientValue * halfLength * MathF.Sqrt(halfLength);
            bboxMiddleRadius = bboxStartRadius + instance.visualExpansionLength * (instance.coreExpansionSlope + 1.5f * curveCoefficientValue * MathF.Sqrt(halfLength));
        }
        // The middle radius is kept at or above the start radius, and the visual radius is raised
        // to at least the start.
        bboxMiddleRadius = MathF.Max(bboxMiddleRadius, bboxStartRadius);
        instance.visualExpansionRadius = MathF.Max(instance.visualExpansionRadius, bboxStartRadius);
        // Inset the bbox by the nozzle radius.
        instance.visualExpansionRadius += (instance.nozzleRadius);
        // The middle gains the nozzle radius scaled by expansion length over core length. For
        // example, 0.5·1/4 = 0.125.
        bboxMiddleRadius += (instance.nozzleRadius * instance.coreExpansionLength / instance.coreLength);
        // Both bounding radii and the visual radius grow with the transient expansion multiplier.
        // Lengths are not scaled.
        instance.boundingShapeStartRadius = bboxStartRadius * volumetricExhaustInstance.TransientExpansionMultiplier;
        instance.boundingShapeMiddleRadius = bboxMiddleRadius * volumetricExhaustInstance.TransientExpansionMultiplier;

        // SAFE LENGTH ASSIGNMENT
        instance.axisAndBoundingRadius = new float4(axis, bboxLengthConservative * volumetricExhaustInstance.TransientExpansionMultiplier);
        instance.visualExpansionRadius *= volumetricExhaustInstance.TransientExpansionMultiplier;
        instance.volumeTopAndLength = new float4(emitterPosition, instance.coreLength);
        // Animation length times exhaust velocity. It falls back to 1.0 when the template or
        // transient is missing, because the null-conditional chain then yields null.
        instance.startupSequencePhysicalLength = (float)(volumetricExhaustInstance.Template?.StartupTransient?.AnimationData.TotalPhysicalLength * lastPlumeData.ApparentExhaustVelocity ?? 1.0);
        instance.shutdownSequencePhysicalLength = (float)(volumetricExhaustInstance.Template?.ShutdownTransient?.AnimationData.TotalPhysicalLength * lastPlumeData.ApparentExhaustVelocity ?? 1.0);

        // SHOCK DISK VISIBILITY
        instance.shockCellLength = GetShockCellLengthGeneralized(lastPlumeData.ExpansionRadius, lastPlumeData.FullyExpandedMach);
        // (0.5γ/(1 + 0.5(γ−1)Md²))·(Mj² − Md²). For example, γ = 1.4, Md = 3 and Mj = 3.5 give
        // (0.7/2.8)·3.25 ≈ 0.81. Overexpanded jets give negative values, so visibility takes the
        // absolute value.
        float currentFramePressureRatio = (0.5f * lastPlumeData.Gas.Gamma / (1.0f + 0.5f * (lastPlumeData.Gas.Gamma - 1f) * lastPlumeData.DesignMach * lastPlumeData.DesignMach)) * (lastPlumeData.FullyExpandedMach * lastPlumeData.FullyExpandedMach - lastPlumeData.DesignMach * lastPlumeData.DesignMach);
        instance.shockCellVisibility = float.Clamp(float.Abs(currentFramePressureRatio), 0f, 1f);
        instance.shockCellAtmosphereVisibility = 1f;

        // Fade shock cells out at very high pressure ratios.
        if (currentFramePressureRatio > 25f)
        {
            instance.shockCellVisibility = 1f - float.Clamp((currentFramePressureRatio / 25f) - 1f, 0f, 1f);
            instance.shockCellAtmosphereVisibility = instance.shockCellVisibility;
        }

        float approximatedStandoff = (float)(double)volumetricExhaustInstance.Template.Emission.Flow.MachDiamonds.MiddleRadius;
        // The template's standoff is divided by the square root of the area ratio. For example, an
        // area ratio of 4 halves it.
        instance.machDiamondStartRadius = approximatedStandoff / MathF.Sqrt(lastPlumeData.MachDiskAreaRatio);

        // Nozzle bell length from throat to exit, assuming a 15 degree cone half angle.
        float throatToExitDelta = (lastPlumeData.NozzleExitRadius - lastPlumeData.ThroatRadius) / NozzleConeHalfAngleTan;
        instance.nozzleThroatRadius = lastPlumeData.ThroatRadius;
        // For example, exit 0.5 and throat 0.2 give 0.3/0.268 ≈ 1.12. The 1e-3 floor caps the
        // inverse at 1000.
        instance.nozzleBellInvLength = 1.0f / MathF.Max(throatToExitDelta, 1e-3f);

        // Throat-to-exit density ratio.
        instance.nozzleThroatDensityRatio = lastPlumeData.ThroatDensity / MathF.Max(lastPlumeData.Density, 1e-9f);

        // Scale refraction by ambient pressure and exhaust temperature.
        float refractionPressure = float.Clamp((float)_currentAtmosphericPressure / REFRACTION_PRESSURE_THRESHOLD, 0f, 1f);
        float refractionTemperature = float.Clamp(lastPlumeData.ExhaustTemperature / REFRACTION_TEMPERATURE_SCALE, 0f, 1f);
        // For example, pressure 0.005 and temperature 3000 K scale intensity by 0.5 × 1.
        instance.refractionIntensity *= refractionPressure * refractionTemperature;

        // Slices are handed out in call order from 0. Past the limit, or without an active
        // transient, the row keeps the slice value it already had.
        if (volumetricExhaustInstance.HasActiveTransient && _transientSliceCount < MAX_TRANSIENT_SLICES)
        {
            instance.transientLutSlice = _transientSliceCount;
            _transientSliceCount++;
        }

        // Checked after scaling, so plumes in vacuum or cold plumes do not trigger the refraction
        // draws.
        if (instance.refractionIntensity > 1e-4f)
            _hasRefractionInstances = true;

        AddInstance(instance, GetFeaturePermutation(volumetricExhaustInstance.Template));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ComputePlumeCurveCoeff(float nozzleRadius, float expansionRadius, float expansionSlope, float vacuumInterp)
    {
        // Full vacuum blend means a straight cone, with no curvature.
        if (vacuumInterp >= 1f) { return 0f; }
        float deltaR = expansionRadius - nozzleRadius;
        if (deltaR == 0f) { return 0f; }
        // The square root takes |slope|. For a narrowing plume ΔR is negated so the same formula
        // applies.
        float signMultiplier = MathF.Sqrt(MathF.Abs(expansionSlope));
        if (deltaR < 0f)
        {
            deltaR = -deltaR;
        }
        // c = −(1−v)·√|s|·s / (2√3·√ΔR). For example, s = 0.5, ΔR = 0.25 and v = 0 give c ≈
        // −0.204. The widest point is then s²/(4c²) = 1.5, where r = 0.75 = r0 + ΔR.
        float expansionFactor = -float.Clamp(1f - vacuumInterp, 0f, 1f) * signMultiplier * expansionSlope / (2f * MathF.Sqrt(3f) * MathF.Sqrt(deltaR));
        // Coefficients that MathEx.IsNearlyZero accepts at 1e-3 become exactly 0, so the callers'
        // == 0 tests take the constant-slope path.
        return MathEx.IsNearlyZero(expansionFactor, 1e-3f) ? 0f : expansionFactor;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ComputePlumeRadius(float x, float nozzleRadius, float expansionSlope, float curveCoeff)
    {
        // For example, x = 1, r0 = 0.5, s = 0.5 and c = −0.25 give −0.333 + 0.5 + 0.5 ≈ 0.667.
        return (curveCoeff * (4f / 3f) * MathF.Sqrt(x) * x) + (expansionSlope * x) + nozzleRadius;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ComputePlumeExpansionLength(float expansionSlope, float curveCoeff)
    {
        // Zero of dr/dx = s + 2c√x, giving x = s²/(4c²). With c = 0 this divides by zero, so
        // callers take the constant-slope branch first.
        return (expansionSlope * expansionSlope) / (4f * curveCoeff * curveCoeff);
    }

    /// <summary>
    /// Solves the cubic inversion of the plume density profile for the first physical root distance.
    /// Returns positive infinity when the density threshold is unreachable.
    /// </summary>
    public static float ComputePlumeLengthForDensity(float targetDensityRatio, float nozzleRadius, float expansionSlope, float curveCoeff)
    {
        // A non-positive ratio or radius yields length 0. A ratio above 1 is never reached.
        if (targetDensityRatio <= 0f || nozzleRadius <= 0f) return 0f;
        if (targetDensityRatio > 1f) return float.PositiveInfinity;
        // A non-expanding or outward-curving profile never thins to the threshold under this
        // model.
        if (expansionSlope <= 0f || curveCoeff > 0f) return float.PositiveInfinity;

        // Constant-slope fast path: x = r0(sqrt(2/Je) - 1) / s.
        if (curveCoeff == 0f)
            return ComputeVacuumPlumeLengthForDensity(targetDensityRatio, nozzleRadius, expansionSlope);

        float expansionSlopeCubed = expansionSlope * expansionSlope * expansionSlope;
        float curveCoeffSquared = curveCoeff * curveCoeff;

        // Radius at the widest point, r0 + s³/(12c²). The density model is ratio = 2(r0/r)², so
        // the saddle ratio is the lowest density the profile reaches.
        float coneLengthFactor = nozzleRadius + (expansionSlopeCubed / (12f * curveCoeffSquared));
        float saddleDensityRatio = (2.0f * nozzleRadius * nozzleRadius) / (coneLengthFactor * coneLengthFactor);

        float exactPlumeLength = float.PositiveInfinity;
        // A target below the saddle ratio would need a radius larger than the widest point, so it
        // is unreachable.
        if (targetDensityRatio < saddleDensityRatio)
        {
            return float.PositiveInfinity;
        }
        else if (MathEx.IsApprox(targetDensityRatio, saddleDensityRatio, 1e-6f))
        {
            return ComputePlumeExpansionLength(expansionSlope, curveCoeff);
        }

        // Trigonometric solution of the cubic in t = √x. The three candidates are the roots, and
        // the smallest positive one is the first crossing. For example, r0 = 0.5, s = 0.5, c =
        // −0.204 and ratio 1 give roots of about 1.50, −0.56 and 0.90, so x = 0.90² ≈ 0.82.
        for (int rootIndex = 0; rootIndex < 3; rootIndex++)
        {
            float tanOffsetModulus = expansionSlope / curveCoeff;
            float cosPreMultiplier = (24f * curveCoeffSquared * nozzleRadius) / expansionSlopeCubed;
            float densityTermOffset = MathF.Sqrt(2f / targetDensityRatio) - 1f;

            float acosArgument = 1f - (cosPreMultiplier * densityTermOffset);
            float acosValue = (float)MathEx.SafeAcos(acosArgument);

            float tanOffset = -(tanOffsetModulus / 2f) * MathF.Cos((acosValue + (2f * MathF.PI * rootIndex)) / 3.0f) - (tanOffsetModulus / 4.0f);
            if (tanOffset > 0f)
            {
                exactPlumeLength = MathF.Min(exactPlumeLength, tanOffset);
            }
        }
        // The root is in √x space, so it is squared. If no root was positive, +∞ squared stays +∞.
        return exactPlumeLength * exactPlumeLength;
    }

    // Constant-slope (curveCoeff==0) plume-length inverse: root = nozzleRadius/s * (sqrt(2/Je) - 1).
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ComputeVacuumPlumeLengthForDensity(float targetDensityRatio, float nozzleRadius, float expansionSlope)
    {
        if (targetDensityRatio <= 0f || nozzleRadius <= 0f || expansionSlope <= 0f) return 0f;
        // With the model ratio = 2(r0/r)², solving r0 + s·x = r0·√(2/J) for x. For example, r0 =
        // 0.5, s = 0.5 and J = 0.5 give x = 1·(2 − 1) = 1.
        return (nozzleRadius / expansionSlope) * (MathF.Sqrt(2.0f / targetDensityRatio) - 1f);
    }

    // Largest radius bounded by the density threshold, capped at the endpoint radius (curveCoeff >= 0) or the saddle radius.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ComputePlumeRadiusForDensity(float nozzleRadius, float expansionSlope, float curveCoeff, float machAngle, float gamma, float targetDensityRatio, float maxExpansionLength)
    {
        float r0 = nozzleRadius, s = expansionSlope, rhoT = targetDensityRatio;

        float expansionSlopeCubed = s * s * s;
        float curveCoeffSquared = curveCoeff * curveCoeff;
        float gammaPlusOne = gamma + 1f;
        float gammaM1 = gamma - 1f;
        float gammaRatio = gammaPlusOne / gammaM1;
        float sqrtGammaRatio = MathF.Sqrt(gammaRatio);
        float pmStagnationAngle = MathF.PI / 2 * (sqrtGammaRatio - 1);              // nu_t (rad)
        float d = pmStagnationAngle - machAngle;                                    // isentropic run (rad)
        float n = gammaRatio - 1f;
        float beta = 0.5f * gammaM1;
        float m0 = n / d;                                                           // rational ODE origin slope
        float expansionLength;
        // The cap is a radius: the straight-line endpoint radius for c ≥ 0, otherwise the radius
        // at the widest point.
        if (curveCoeff >= 0f)
        {
            expansionLength = r0 + s * maxExpansionLength; // endpoint radius
        }
        else
        {
            expansionLength = r0 + expansionSlopeCubed / (12f * curveCoeffSquared); // radius at the saddle
        }

        float floor = r0;
        // The boundary is sampled at both ends of h ∈ [0, 1]. Any non-finite value or value above
        // the cap returns the cap directly.
        float outerPeak = ComputeBoundaryRadius(1f, r0, s, gammaM1, rhoT, m0, n, d, beta);
        if (!float.IsFinite(outerPeak) || outerPeak > expansionLength) return expansionLength;
        float saddlePeak = ComputeBoundaryRadius(0f, r0, s, gammaM1, rhoT, m0, n, d, beta);
        if (!float.IsFinite(saddlePeak) || saddlePeak > expansionLength) return expansionLength;
        floor = MathF.Max(floor, MathF.Max(saddlePeak, outerPeak));
        // Maximises the boundary radius over h by minimising its negation. Non-finite samples map
        // to +∞ so the search moves away from them.
        float marchedPeak = (float)MathEx.BrentMin(
            h => { float v = ComputeBoundaryRadius((float)h, r0, s, gammaM1, rhoT, m0, n, d, beta); if (!float.IsFinite(v)) return double.PositiveInfinity; return -v; },
            0, 1, 0.01f, 50);
        if (float.IsFinite(marchedPeak))
        {
            // The optimiser's h is clamped back into [0, 1] and re-evaluated. The result is never
            // below r0 or either endpoint sample.
            marchedPeak = Math.Clamp(marchedPeak, 0f, 1f);
            float candidate = ComputeBoundaryRadius(marchedPeak, r0, s, gammaM1, rhoT, m0, n, d, beta);
            if (!float.IsFinite(candidate) || candidate > expansionLength) return expansionLength;
            floor = MathF.Max(floor, candidate);
        }
        return floor;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static float ComputeBoundaryRadius(float h, float r0, float s, float gammaM1, float rhoT,
                         float m0, float n, float d, float beta)
    {
        float yac = ComputeBoundaryDensityRatio(h, s, gammaM1, m0, n, d, beta);
        // At h = 1 the result reduces to r0·√(yac/rhoT). At h = 0 it is r0, except that √C is
        // still evaluated, so C < 0 gives NaN even though its weight is zero.
        float deltaC = 2f * r0*r0*yac/rhoT;
        float C = (1f + h*h) * deltaC - (1f - h) * (1f - h) * r0 * r0;
        float shockTerm = MathF.Sqrt(C);
        float rNum = (1f-h)*r0 + h*shockTerm;
        float rDen = 1f + h*h;
        return rNum/rDen;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static float ComputeBoundaryDensityRatio(float h, float s, float gammaM1, float m0, float n, float d, float beta)
    {
        float machAngleCeiling = ComputeBoundaryMachTerm(h, s, n, d);
        // At h = 0 the Mach term equals m0, so the ratio is exactly 1. A larger h lowers the ratio
        // while the Mach term grows.
        float rhoNum = 1f + beta*m0*m0, rhoDenom = 1f + beta*machAngleCeiling*machAngleCeiling;
        return MathF.Pow(rhoNum/rhoDenom, 1f/gammaM1);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static float ComputeBoundaryMachTerm(float h, float s, float n, float d)
    {
        // Becomes infinite when atan(s·h) reaches d, and changes sign beyond that point.
        float denominator = (d - MathF.Atan(s * h));
        return n / denominator;
    }

    /// <summary>
    /// Inverse of <see cref="ComputePlumeRadius"/>: solves r(x) = radius for x >= 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ComputeExpansionLengthLowerBoundUnchecked(float radius, float nozzleRadius, float expansionSlope, float curveCoeff)
    {
        // A slope of essentially zero returns 0 regardless of the radius.
        if (MathEx.IsNearlyZero(expansionSlope, 1.1920929e-07f)) return 0f; // No expansion

        float coneLength = radius - nozzleRadius;

        if (curveCoeff == 0f)
        {
            return coneLength / expansionSlope;
        }

        float slopeSquared = expansionSlope * expansionSlope;
        float curveCoefficientSquared = curveCoeff * curveCoeff;
        // Smaller root of (k/2)x² − s·x + ΔR = 0 with k = 16c²/(3s). Only c² enters the result.
        // For example, s = 0.5, c = −0.204 and ΔR = 0.207 give x ≈ 0.55. If s² < 2kΔR the result
        // is NaN.
        float cubicCoefficient = (16.0f * curveCoefficientSquared) / (3.0f * expansionSlope);
        float sqrtTerm = MathF.Sqrt(slopeSquared - 2.0f * cubicCoefficient * coneLength);
        return (expansionSlope - sqrtTerm) / cubicCoefficient;
    }

    // Buffer that receive all the templates instances.
    private void CreateInstanceBuffer()
    {
        // The CPU arrays hold one frame. The GPU buffer holds _frameCount blocks; for example, 64
        // instances and 3 frames give 192 rows.
        _instances = new ExhaustInstance[_maxInstanceCount];
        _instanceFeaturePermutations = new byte[_maxInstanceCount];
        _instanceBuffer = _renderer.Allocator.CreateBuffer(
            new BufferEx.CreateInfo
            {
                Name = "VolumetricExhaustRenderer._instanceBuffer",
                BufferUsage = VkBufferUsageFlags.StorageBuffer,
                BufferSize = ByteSize.Of<ExhaustInstance>(_maxInstanceCount * _frameCount),
                AllocRequiredProperties = VkMemoryPropertyFlags.HostCoherent | VkMemoryPropertyFlags.HostVisible
            });
        // Host-coherent memory stays mapped for the buffer's lifetime, so writes need no explicit
        // flush.
        _instanceMemory = _instanceBuffer.Value.Map();
        CreateTemplateBuffer();
    }

    // Fixed-size array of template rows, indexed by ExhaustInstance::exhaustTemplateIndex.
    private void CreateTemplateBuffer()
    {
        ByteSize templateSize = ByteSize.Of<ExhaustTemplateData>();
        ByteSize bufferSize = ByteSize.Of<ExhaustTemplateData>(MAX_TEMPLATE_SLOTS);

        // 128 rows must fit in 16384 bytes, which limits ExhaustTemplateData to 128 bytes per row.
        if ((long)bufferSize.Bytes > MIN_SPEC_UNIFORM_BUFFER_RANGE)
            throw new InvalidOperationException(
                $"The volumetric exhaust template buffer ({bufferSize.Bytes} bytes) exceeds the minimum-spec Vulkan uniform buffer range ({MIN_SPEC_UNIFORM_BUFFER_RANGE} bytes), reduce MAX_TEMPLATE_SLOTS");

        // Always MAX_TEMPLATE_SLOTS, since the buffer is exactly that many rows.
        int buffersPerFrame = (int)(bufferSize.Bytes / templateSize.Bytes);
        int templateCount = VolumetricExhaustTemplate.References.GetList().Count;
        // Every template needs a row in each frame in flight. For example, 40 templates × 3 frames
        // = 120 fits, but 43 × 3 = 129 throws.
        if (templateCount * _frameCount > buffersPerFrame)
            throw new InvalidOperationException(
                $"{templateCount} volumetric exhaust templates x {_frameCount} frames in flight exceed the {buffersPerFrame} slots the template uniform buffer can hold");

        _templateBuffer = _renderer.Allocator.CreateBuffer(
            new BufferEx.CreateInfo
            {
                Name = "VolumetricExhaustRenderer._templateBuffer",
                BufferUsage = VkBufferUsageFlags.UniformBuffer,
                BufferSize = bufferSize,
                AllocRequiredProperties = VkMemoryPropertyFlags.HostCoherent | VkMemoryPropertyFlags.HostVisible
            });
        _templateMemory = _templateBuffer.Value.Map();
    }

    private void TransitionIntermediateTargets(CommandBuffer inCommandBuffer, ImageBarrierInfo inState)
    {
        // Five images per level plus the pre-pass gives 16 barriers. Main depth and downscaled
        // depth are transitioned elsewhere.
        BarrierBatch barriers = new(stackalloc VkImageMemoryBarrier2[RENDERING_PASSES * 5 + 1]);
        foreach (ExhaustRenderingPass pass in _renderingPasses)
        {
            barriers.Add(pass._colorTarget, inState);
            barriers.Add(pass._oitTarget, inState);
            barriers.Add(pass._plumeDepthTarget, inState);
            barriers.Add(pass._refractionUVTarget, inState);
            barriers.Add(pass._blurTarget, inState);
        }
        barriers.Add(_prePassTarget, inState);
        barriers.SubmitAndFlush(inCommandBuffer);
    }

    /// <summary>
    /// Draws every live instance's bounding box as a wireframe for debugging.
    /// </summary>
    public void RenderDebugWireFrame(CommandBuffer inCommandBuffer, Viewport inViewport, int inFrameIndex)
    {
        if (Disabled || !_debugWireFrame || _instanceCount <= 0)
        {
            return;
        }

        using GpuRegion _ = inCommandBuffer.TagRegion(Profiler.GpuTag.ExhaustVolumeBounds);

        // Uses the pre-pass layout: set 0 is the global bindings at this viewport's dynamic offset
        // and set 1 is the instance rows.
        inCommandBuffer.BindDescriptorSets(
            VkPipelineBindPoint.Graphics,
            _prePassPipelineLayout,
            0,
            [GlobalShaderBindings.DescriptorSet, _instanceDescriptorSet],
            [(ByteSize32)GlobalShaderBindings.DynamicOffset(inViewport.Index)]);
        inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _wireFramePipeline);
        _boundingBoxMesh.DeviceMesh.BindIndices(inCommandBuffer);
        _boundingBoxMesh.DeviceMesh.BindVertexStream(inCommandBuffer, MeshAttribute.Position, 0);
        // One instanced draw of the box mesh. firstInstance is this frame's block offset, so
        // instance IDs index the rows written for inFrameIndex.
        inCommandBuffer.DrawIndexed(_boundingBoxMesh.DeviceMesh.IndexCount, _instanceCount, 0, 0, inFrameIndex * _maxInstanceCount);
    }

    private void BakeTransientLuts(CommandBuffer inCommandBuffer, int inFrameIndex)
    {
        if (_transientSliceCount == 0)
            return;

        using GpuRegion _ = inCommandBuffer.TagRegion(Profiler.GpuTag.ExhaustTransientLutBake);

        BarrierBatch batch = new(stackalloc VkImageMemoryBarrier2[1]);
        // Moves the LUT to a storage read/write state before the compute writes.
        batch.Add(_transientLutTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
        batch.SubmitAndFlush(inCommandBuffer);

        _transientBakePushConstant.FrameInstanceOffset = inFrameIndex * _maxInstanceCount;
        _transientBakePushConstant.AnimationTime = _currentAnimationTime;

        inCommandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _transientBakePipeline);

        inCommandBuffer.BindDescriptorSets(
            VkPipelineBindPoint.Compute,
            _transientBakePipelineLayout,
            0,
            [_instanceDescriptorSet, _transientBakeDescriptorSet],
            []);
        inCommandBuffer.PushConstants(_transientBakePipelineLayout, VkShaderStageFlags.Compute, ByteSize.Zero, _transientBakePushConstant);

        // One workgroup per instance row, including rows without a transient slice.
        inCommandBuffer.Dispatch(_instanceCount, 1, 1);

        // Returns the LUT to the sampled-read state that CreateRenderTargets first put it in.
        batch.Add(_transientLutTarget, ImageBarrierInfo.Presets.SampledReadVfc);
        batch.SubmitAndFlush(inCommandBuffer);
    }

    private void PerformScreenCopy(CommandBuffer inCommandBuffer, Viewport inViewport)
    {
        using GpuRegion _ = inCommandBuffer.TagRegion(Profiler.GpuTag.ExhaustScreenColorCopy);

        BarrierBatch preBlur = new(stackalloc VkImageMemoryBarrier2[1]);
        // Mip 0 of the colour copy is written by the copy shader as a storage image.
        preBlur.Add(_colorCopyTarget.ColorImage, ImageBarrierInfo.Presets.StorageReadWriteFc);
        preBlur.SubmitAndFlush(inCommandBuffer);

        BarrierBatch preCopy = new(stackalloc VkImageMemoryBarrier2[2]);
        preCopy.Add(_transparenciesColor.ColorImage, ImageBarrierInfo.Presets.StorageReadC);
        preCopy.Add(_transparenciesTransmittance.ColorImage, ImageBarrierInfo.Presets.StorageReadC);
        preCopy.SubmitAndFlush(inCommandBuffer);

        inCommandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _screenCopyPipeline);

        inCommandBuffer.BindDescriptorSets(
            VkPipelineBindPoint.Compute,
            _screenCopyPipelineLayout,
            0,
            [GlobalShaderBindings.DescriptorSet, _screenCopyDescriptorSet],
            [(ByteSize32)GlobalShaderBindings.DynamicOffset(inViewport.Index)]);

        // Covers the full surface in tiles of BLUR_COMPUTE_THREAD_GROUP_SIZE.
        inCommandBuffer.Dispatch(_screenCopyThreadGroups.X, _screenCopyThreadGroups.Y, 1);
    }

    private void AddFinalResultToScreen(CommandBuffer inCommandBuffer, Viewport inViewport)
    {
        using GpuRegion _ = inCommandBuffer.TagRegion(Profiler.GpuTag.ExhaustCompose);

        BarrierBatch barriers = new(stackalloc VkImageMemoryBarrier2[3]);
        // Compose writes into the viewport's offscreen colour image, which is returned to sampled
        // read after the dispatch.
        barriers.Add(inViewport.OffscreenTarget.ColorImage, ImageBarrierInfo.Presets.StorageWriteC);
        barriers.Add(_transparenciesColor.ColorImage, ImageBarrierInfo.Presets.StorageWriteC, 0, true);
        barriers.Add(_transparenciesTransmittance.ColorImage, ImageBarrierInfo.Presets.StorageWriteC, 0, true);
        barriers.SubmitAndFlush(inCommandBuffer);

        _composeWrapper!.BindPipeline(inCommandBuffer, inViewport.Index);

        int width = _renderer.Extent.Width;
        int height = _renderer.Extent.Height;
        // Full-surface tiling, the same size as the screen copy.
        int2 threadGroups = Utils.GetComputeThreadGroups(new int2(width, height), BLUR_COMPUTE_THREAD_GROUP_SIZE);
        inCommandBuffer.Dispatch(threadGroups.X, threadGroups.Y, 1);

        barriers.Add(inViewport.OffscreenTarget.ColorImage, ImageBarrierInfo.Presets.SampledReadF);
        barriers.SubmitAndFlush(inCommandBuffer);
    }

    /// <summary>
    /// Takes the highest level whose threshold the instance count meets, stopping at the first
    /// miss. For example, 5 instances give 0, 20 give 1 and 100 give 2.
    /// </summary>
    private int FindMaxPassToRender()
    {
        int maxPassToRender = 0;
        for (int i = 1; i < _renderingPasses.Length; i++)
        {
            if (_instanceCount < GetMinInstanceThresholdForRenderingPass(i))
            {
                break;
            }
            else
            {
                maxPassToRender = i;
            }
        }

        return maxPassToRender;
    }

    private void PerformDepthDownscaling(CommandBuffer inCommandBuffer, Viewport inViewport, int maxPassToRender)
    {
        using var _ = inCommandBuffer.TagRegion(Profiler.GpuTag.ExhaustDepthDownscale);

        BarrierBatch barriers = new(stackalloc VkImageMemoryBarrier2[RENDERING_PASSES]);
        // Runs sequentially with barriers around each dispatch, because level i reads what level
        // i−1 just wrote.
        for (int pass = 0; pass <= maxPassToRender; pass++)
        {
            barriers.Add(_renderingPasses[pass]._downscaledDepth, ImageBarrierInfo.Presets.StorageReadWriteC);
            barriers.SubmitAndFlush(inCommandBuffer);

            _depthDownscalingPasses[pass]!.BindPipeline(inCommandBuffer, inViewport.Index);
            inCommandBuffer.Dispatch(_renderingPasses[pass]._threadGroups.X, _renderingPasses[pass]._threadGroups.Y, 1);
            barriers.Add(_renderingPasses[pass]._downscaledDepth, ImageBarrierInfo.Presets.StorageReadWriteC);
            barriers.SubmitAndFlush(inCommandBuffer);
        }
        // Afterwards every used level is moved to sampled read for the raymarching passes.
        for (int pass = 0; pass <= maxPassToRender; pass++)
            barriers.Add(_renderingPasses[pass]._downscaledDepth, ImageBarrierInfo.Presets.SampledReadF);
        barriers.SubmitAndFlush(inCommandBuffer);
    }

    /// <summary>
    /// Compute the instance count limit for the given pass.
    /// </summary>
    private int GetMinInstanceThresholdForRenderingPass(int pass)
    {
        // Level 0 has no lower bound. Level 1 returns 10 − 1 = 9 and level 2 returns 40 − 1 = 39.
        if (pass == 0)
            return 0;

        return MaxPassPerPixelInstances[pass - 1] - 1;
    }

    /// <summary>
    /// Render main volumetric exhaust plume geometry for each resolution pass, including refraction when needed.
    /// </summary>
    private void PerformRenderingPasses(CommandBuffer inCommandBuffer, Viewport inViewport, int inFrameIndex, int maxPassToRender, bool useUpscaling)
    {
        using var _ = inCommandBuffer.TagRegion(Profiler.GpuTag.ExhaustRaymarching);

        int viewportIndex = inViewport.Index;
        CascadedShadowSystem shadowSystem = GetShadowRenderer();

        // Lowest render pass is stored separately and applied before downscaled passes in an additional pass.
        if (useUpscaling)
        {
            // Quarter-resolution pre-pass: a single R8 target, no depth target, and the pair (0,
            // 0) with multiplier 0.
            PerformRenderingPass(
                inCommandBuffer,
                inFrameIndex,
                _prePassResolution,
                [_prePassTarget],
                null,
                _prePassClearValues,
                [_prePassPipeline],
                _prePassPipelineLayout,
                [GlobalShaderBindings.DescriptorSet, _instanceDescriptorSet],
                [(ByteSize32)GlobalShaderBindings.DynamicOffset(viewportIndex)],
                float2.Zero,
                0f,
                false,
                _prePassPipeline);

            // Coarse levels are drawn from the highest down to 1. For example, level 1 gets the
            // pair (9, 40) and level 2 gets (39, int.MaxValue).
            for (int pass = maxPassToRender; pass >= 1; pass--)
            {
                ExhaustRenderingPass renderingPass = _renderingPasses[pass];
                int instanceCountLowerBound = GetMinInstanceThresholdForRenderingPass(pass);
                int instanceCountUpperBound = MaxPassPerPixelInstances[pass];
                PerformRenderingPass(
                    inCommandBuffer,
                    inFrameIndex,
                    renderingPass._resolution,
                    [renderingPass._colorTarget, renderingPass._oitTarget, renderingPass._plumeDepthTarget],
                    renderingPass._mainDepth,
                    _mainClearValues,
                    renderingPass._renderingPipelines,
                    _mainPassPipelineLayout,
                    [GlobalShaderBindings.DescriptorSet, _instanceDescriptorSet, _sharedDescriptorSet, renderingPass._downscaledDepthDescriptorSet, _textureSystem.DescriptorSet, shadowSystem.DescriptorSet],
                    [(ByteSize32)GlobalShaderBindings.DynamicOffset(viewportIndex), (ByteSize32)shadowSystem.DescriptorDynamicOffset!.Value],
                    new float2(instanceCountLowerBound, instanceCountUpperBound),
                    LOW_RESOLUTION_SAMPLE_COUNT_MULTIPLIER,
                    true,
                    renderingPass._depthInitializationPipeline);

                // Refraction draws reuse the level's resolution and descriptor sets but write only
                // the refraction-UV target.
                if (_hasRefractionInstances)
                {
                    PerformRenderingPass(
                        inCommandBuffer,
                        inFrameIndex,
                        renderingPass._resolution,
                        [renderingPass._refractionUVTarget],
                        null,
                        _refractionClearValues,
                        [renderingPass._refractionPipeline],
                        _mainPassPipelineLayout,
                        [GlobalShaderBindings.DescriptorSet, _instanceDescriptorSet, _sharedDescriptorSet, renderingPass._downscaledDepthDescriptorSet, _textureSystem.DescriptorSet, shadowSystem.DescriptorSet],
                        [(ByteSize32)GlobalShaderBindings.DynamicOffset(viewportIndex), (ByteSize32)shadowSystem.DescriptorDynamicOffset!.Value],
                        new float2(instanceCountLowerBound, instanceCountUpperBound),
                        LOW_RESOLUTION_SAMPLE_COUNT_MULTIPLIER,
                        false,
                        renderingPass._depthInitializationPipeline);
                }
            }
        }

        ExhaustRenderingPass pass0 = _renderingPasses[0];
        // Level 0 always renders with the pair (0, 10) and the full sample multiplier.
        PerformRenderingPass(
            inCommandBuffer,
            inFrameIndex,
            pass0._resolution,
            [pass0._colorTarget, pass0._oitTarget, pass0._plumeDepthTarget], // Outputs
            pass0._mainDepth,
            _mainClearValues, // Input clear values
            pass0._renderingPipelines, // Pipelines
            _mainPassPipelineLayout, // PipelineLayout
            [GlobalShaderBindings.DescriptorSet, _instanceDescriptorSet, _sharedDescriptorSet, pass0._downscaledDepthDescriptorSet, _textureSystem.DescriptorSet, shadowSystem.DescriptorSet],
            [(ByteSize32)GlobalShaderBindings.DynamicOffset(viewportIndex), (ByteSize32)shadowSystem.DescriptorDynamicOffset!.Value], // DescriptorOffsets
            new float2(0, MaxPassPerPixelInstances[0]),
            HIGH_RESOLUTION_SAMPLE_COUNT_MULTIPLIER,
            useUpscaling,
            pass0._depthInitializationPipeline);

        if (_hasRefractionInstances)
        {
            PerformRenderingPass(
                inCommandBuffer,
                inFrameIndex,
                pass0._resolution,
                [pass0._refractionUVTarget], // Outputs
                null,
                _refractionClearValues, // Input clear values
                [pass0._refractionPipeline], // Pipelines
                _mainPassPipelineLayout, // PipelineLayout
                [GlobalShaderBindings.DescriptorSet, _instanceDescriptorSet, _sharedDescriptorSet, pass0._downscaledDepthDescriptorSet, _textureSystem.DescriptorSet, shadowSystem.DescriptorSet],
                [(ByteSize32)GlobalShaderBindings.DynamicOffset(viewportIndex), (ByteSize32)shadowSystem.DescriptorDynamicOffset!.Value], // DescriptorOffsets
                new float2(0, MaxPassPerPixelInstances[0]),
                HIGH_RESOLUTION_SAMPLE_COUNT_MULTIPLIER,
                false,
                pass0._depthInitializationPipeline);
        }

        // Every intermediate image then moves to storage read/write for the compute stages that
        // follow.
        TransitionIntermediateTargets(inCommandBuffer, ImageBarrierInfo.Presets.StorageReadWriteC);
    }

    private void ApplyOrderIndependentTransparencyNormalization(CommandBuffer inCommandBuffer, Viewport inViewport, int maxPassToRender, bool useUpscaling)
    {
        using var _ = inCommandBuffer.TagRegion(Profiler.GpuTag.ExhaustOit);

        int viewportIndex = inViewport.Index;
        BarrierBatch oitBarriers = new(stackalloc VkImageMemoryBarrier2[RENDERING_PASSES]);
        // From coarse to fine. Each level's OIT dispatch is followed by barriers on its colour,
        // plume-depth and refraction-UV targets.
        for (int pass = maxPassToRender; pass >= 0; pass--)
        {
            _renderingPasses[pass]._oitComputePipeline!.BindPipeline(inCommandBuffer, viewportIndex);
            inCommandBuffer.Dispatch(_renderingPasses[pass]._threadGroups.X, _renderingPasses[pass]._threadGroups.Y, 1);
            AddComputeOutputBarriers(ref oitBarriers, _renderingPasses[pass]);
            oitBarriers.SubmitAndFlush(inCommandBuffer);
        }
    }

    private void PerformDenoisingAndUpscaling(CommandBuffer inCommandBuffer, Viewport inViewport, int maxPassToRender, bool useUpscaling)
    {
        using var _ = inCommandBuffer.TagRegion(Profiler.GpuTag.ExhaustUpscaling);

        int viewportIndex = inViewport.Index;
        // Capacity 3 covers the downscaled-depth barriers for up to three levels and the three
        // output barriers per upscale.
        BarrierBatch batch = new(stackalloc VkImageMemoryBarrier2[3]);
        for (int pass = 0; pass <= maxPassToRender; pass++)
            batch.Add(_renderingPasses[pass]._downscaledDepth, ImageBarrierInfo.Presets.StorageReadWriteC);
        batch.SubmitAndFlush(inCommandBuffer);

        if (useUpscaling)
        {
            // From coarse to fine. Each level is blurred and then upscaled into the next finer
            // level, so that level reads a result that has already folded in every coarser level.
            for (int pass = maxPassToRender; pass >= 1; pass--)
            {
                int instanceCountLowerBound = GetMinInstanceThresholdForRenderingPass(pass);

                _renderingPasses[pass]._blurComputePipeline!.BindPipeline(inCommandBuffer, viewportIndex, default, default, _blurLowResPushConstant);
                inCommandBuffer.Dispatch(_renderingPasses[pass]._threadGroups.X, _renderingPasses[pass]._threadGroups.Y, 1);
                batch.Add(_renderingPasses[pass]._blurTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
                batch.SubmitAndFlush(inCommandBuffer);

                int upscalingPass = pass - 1;
                // For example, upscaling from level 1 passes threshold 9 and from level 2 passes
                // 39.
                _upscalePushConstant.InstanceCountThreshold = instanceCountLowerBound;

                _upscalingPasses[upscalingPass]!.BindPipeline(inCommandBuffer, viewportIndex, default, default, _upscalePushConstant);
                inCommandBuffer.Dispatch(_renderingPasses[upscalingPass]._threadGroups.X, _renderingPasses[upscalingPass]._threadGroups.Y, 1);
                AddComputeOutputBarriers(ref batch, _renderingPasses[upscalingPass]);
                batch.SubmitAndFlush(inCommandBuffer);
            }
        }

        // Level 0 is always blurred last with the high-resolution constants. Compose reads the
        // result.
        _renderingPasses[0]._blurComputePipeline!.BindPipeline(inCommandBuffer, viewportIndex, default, default, _blurHighResPushConstant);
        inCommandBuffer.Dispatch(_renderingPasses[0]._threadGroups.X, _renderingPasses[0]._threadGroups.Y, 1);
        batch.Add(_renderingPasses[0]._blurTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
        batch.SubmitAndFlush(inCommandBuffer);
    }

    // Barriers for the compute outputs of a rendering pass.
    private static void AddComputeOutputBarriers(ref BarrierBatch inBarriers, ExhaustRenderingPass inPass)
    {
        inBarriers.Add(inPass._colorTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
        inBarriers.Add(inPass._plumeDepthTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
        inBarriers.Add(inPass._refractionUVTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
    }

    public void RebuildFrameResources(RenderTarget mainTarget, RenderTarget transparenciesColor, RenderTarget transparenciesTransmittance, RenderTarget colorCopyTarget)
    {
        // The external targets are stored before creation starts, because CreateRenderTargets
        // binds them into the compute wrappers and descriptor sets.
        _mainImageTarget = mainTarget;
        _transparenciesColor = transparenciesColor;
        _transparenciesTransmittance = transparenciesTransmittance;
        _colorCopyTarget = colorCopyTarget;

        DestroyFrameResources();

        _maxInstanceCount = GameSettings.Current.Graphics.MaxVolumetricExhausts;

        // With zero instances nothing is recreated, and the renderer stays disabled until a later
        // rebuild.
        if (Disabled)
            return;

        // Order matters. CreateRenderTargets sets _prePassResolution, which CreatePrePassPipeline
        // bakes into its viewport.
        CreateInstanceBuffer();
        CreateRenderTargets();
        CreateDescriptorSets();
        CreatePrePassPipeline();
        CreateWireFramePipeline();
    }

    private unsafe void CreatePrePassPipeline()
    {
        ShaderStages pipelineShaders = RenderTechnique.CreateShaderStages(_renderer.Device, [ModLibrary.Get<ShaderReference>("VolumetricExhaustVert"), ModLibrary.Get<ShaderReference>("VolumetricExhaustPrePassFrag")], []);

        Span<VkFormat> format = stackalloc VkFormat[] { PrePassFormat };
        // Front faces are culled, so only the far side of each bounding mesh rasterizes. It draws
        // with no depth test and additive alpha blending into one R8 attachment, with no depth
        // format.
        _prePassPipeline = CreatePipeline(VkPrimitiveTopology.TriangleList, VkCullModeFlags.Front, VkFrontFace.CounterClockwise, VkPolygonMode.Fill, RenderingPresets.ReverseZDepthStencil.NoDepthTest, Utils.BlendAlphaAdditive, pipelineShaders, _prePassPipelineLayout, format, default, _prePassResolution.X, _prePassResolution.Y);
    }

    private void CreateWireFramePipeline()
    {
        ShaderStages pipelineShaders = RenderTechnique.CreateShaderStages(_renderer.Device, [ModLibrary.Get<ShaderReference>("VolumetricExhaustVert"), ModLibrary.Get<ShaderReference>("VolumetricExhaustBboxFrag")], []);
        // Uses the offscreen pass description rather than dynamic-rendering formats.
        _wireFramePipeline = CreateDebugPipeline(pipelineShaders, _prePassPipelineLayout, _offscreenPass!);
    }

    protected unsafe VkPipeline CreatePipeline(VkPrimitiveTopology inTopology, VkCullModeFlags inCullMode, VkFrontFace inFrontFace, VkPolygonMode inPolygonMode, PtrOwner<VkPipelineDepthStencilStateCreateInfo> inDepthStencilState, PtrOwner<VkPipelineColorBlendStateCreateInfo> inColorBlendState, ShaderStages inshaders, VkPipelineLayout layout, ReadOnlySpan<VkFormat> inColorFormats, VkFormat inDepthFormat, int width, int height)
    {
        VkPipelineInputAssemblyStateCreateInfo inputAssemblyState = new() { Topology = inTopology };
        VkPipelineRasterizationStateCreateInfo rasterizationState = new() { CullMode = inCullMode, FrontFace = inFrontFace, PolygonMode = inPolygonMode, LineWidth = 1f };
        VkPipelineMultisampleStateCreateInfo multisampleState = new() { RasterizationSamples = VkSampleCountFlags.Count1 };

        VkPipelineVertexInputStateCreateInfo* vertexInputState = (VkPipelineVertexInputStateCreateInfo*)Presets.VertexInput.None.Ptr;
        VertexInput vertexInput = MakeVertexInput();
        if (vertexInput is not null)
            vertexInputState = vertexInput;

        // Viewport and scissor are fixed at width × height with no dynamic state, so the pipeline
        // must be rebuilt whenever that size changes.
        VkViewport viewport = new() { X = 0f, Y = 0f, Width = width, Height = height, MinDepth = 0f, MaxDepth = 1f };
        VkRect2D scissor = new() { Offset = new VkOffset2D(0, 0), Extent = new VkExtent2D(width, height) };

        // viewport and scissor are stack locals referenced by pointer, so the pipeline is created
        // before they leave scope.
        PtrOwner<VkPipelineViewportStateCreateInfo> viewportState = new(new VkPipelineViewportStateCreateInfo { ViewportCount = 1, Viewports = &viewport, ScissorCount = 1, Scissors = &scissor });

        var pipelineInfo = new VkGraphicsPipelineCreateInfo
        {
            Layout = layout,
            StageCount = inshaders.Count,
            Stages = inshaders,
            ViewportState = viewportState,
            VertexInputState = vertexInputState,
            InputAssemblyState = &inputAssemblyState,
            RasterizationState = &rasterizationState,
            DepthStencilState = inDepthStencilState,
            ColorBlendState = inColorBlendState,
            MultisampleState = &multisampleState,
        };

        // The pinned format pointer and the chained rendering info are valid only inside this
        // fixed block, so creation happens here. An empty span pins to a null pointer with a count
        // of 0.
        fixed (VkFormat* colorFormatsPtr = &inColorFormats.GetPinnableReference())
        {
            var pipelineRenderingCreateInfo = new VkPipelineRenderingCreateInfo
            {
                ColorAttachmentCount = inColorFormats.Length,
                ColorAttachmentFormats = colorFormatsPtr,
                DepthAttachmentFormat = inDepthFormat,
                StencilAttachmentFormat = VkFormat.Undefined,
                ViewMask = 0,
            };
            pipelineInfo.Next = &pipelineRenderingCreateInfo;
            // Dynamic rendering: no render pass object, with attachment formats taken from the
            // chained structure.
            pipelineInfo.RenderPass = VkRenderPass.NullHandle;

            return _renderer.Device.CreateGraphicsPipeline(new VkPipelineCache(), pipelineInfo);
        }
    }

    protected unsafe VkPipeline CreateDebugPipeline(ShaderStages inshaders, VkPipelineLayout layout, IRenderPassInfo renderPassInfo)
    {
        VkPipelineVertexInputStateCreateInfo* vertexInputState = (VkPipelineVertexInputStateCreateInfo*)Presets.VertexInput.None.Ptr;
        VertexInput vertexInput = MakeVertexInput();
        if (vertexInput is not null)
            vertexInputState = vertexInput;

        // Takes viewport and scissor from the renderer's dynamic state, draws lines with no
        // culling, tests and writes reverse-Z depth, and disables blending.
        VkGraphicsPipelineCreateInfo pipelineInfo = new()
        {
            Layout = layout,
            StageCount = inshaders.Count,
            Stages = inshaders,
            DynamicState = _renderer.DynamicStateInfo,
            ViewportState = _renderer.ViewportState,
            VertexInputState = vertexInputState,
            InputAssemblyState = Presets.InputAssembly.TriangleList,
            RasterizationState = Presets.Rasterization.Line.CullNone,
            DepthStencilState = RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
            ColorBlendState = Presets.BlendState.BlendNone,
        };
        renderPassInfo.SetupGraphicsPipeline(ref pipelineInfo);

        return _renderer.Device.CreateGraphicsPipeline(new VkPipelineCache(), pipelineInfo);
    }

    private static readonly ImageBarrierInfo DepthAttachmentState = new(VkImageLayout.DepthAttachmentOptimal, VkAccessFlags2.DepthStencilAttachmentRead | VkAccessFlags2.DepthStencilAttachmentWrite, VkPipelineStageFlags2.EarlyFragmentTests);


    private static (int, int) FindTestInstancesGridDimensions(int n)
    {
        // For example, n = 10 starts at 4 × 3 = 12, which fits. n = 7 starts at 3 × 2 = 6 and adds
        // a row, giving 3 × 3. n = 0 gives 0 × 0.
        int cols = (int)Math.Ceiling(Math.Sqrt(n));
        int rows = (int)Math.Floor(Math.Sqrt(n));

        while (cols * rows < n)
        {
            if (cols <= rows)
                cols++;
            else
                rows++;
        }

        return (cols, rows);
    }

    // Minimal LCG-based random float in [0, 1)
    private float RandomFloat(uint seed)
    {
        // One linear-congruential step. The low 24 bits divided by 2^24 land in [0, 1). For
        // example, seed 0 yields low bits 7271263, or about 0.433.
        uint v = seed * 1664525u + 1013904223u;
        return (float)(v & 0xFFFFFF) / 16777216f;
    }

    public void UpdateTestInstances(int inFrameIndex)
    {
        if (Disabled || SelectedTemplate == null) return;
        DistanceReference centerDistance = new(_distanceFromCamera, DistanceUnit.Meters);
        float heightMin = 1f;
        // Cells are 2 m, so neighbours sit 4·_spacing metres apart.
        float cellSize = heightMin * 2f;
        (int cols, int rows) = FindTestInstancesGridDimensions(_testInstances);

        // The grid is centred _distanceFromCamera metres along the camera's forward vector.
        double3 centerPosition = (double)centerDistance * _camera.GetForwardEcl();
        double gridSpacing = _spacing * 2d * cellSize;
        for (int i = 0; i < _testInstances; i++)
        {
            int col = i % cols;
            int row = i / cols;
            // Integer division offsets the grid by whole cells. For example, with cols = 4 and
            // rows = 3, i = 5 gives col 1, row 1 and the offset (−1, 0)·gridSpacing.
            double2 localOffset = new double2(col - cols / 2, row - rows / 2) * gridSpacing;

            // The offset is added on the x and y axes of the position, not in the camera's frame.
            double3 instancePosition = centerPosition + new double3(localOffset, 0d);

            ExhaustInstance instance = default;
            VolumetricExhaustInstance.SetShaderDataFromTemplate(SelectedTemplate, ref instance);
            // Each test plume starts from the template's shader data with a fixed length of 10,
            // skipping the geometry derivation of the physics-driven AddInstance.
            instance.volumeTopAndLength = new float4(float3.Pack(ref instancePosition, default), 10f);

            // Fixed pulse timing and scroll values, so every test plume differs only in position
            // and random value.
            instance.pulseStartupStartTimes = new float4(1.0f, 0f, 0f, 0f);
            instance.pulseShutdownStartTimes = new float4(0f);
            instance.pulseStartupScrolls = new float4(1.0E+9f);
            instance.pulseShutdownScrolls = new float4(-1.0E+9f);

            // Seeded by index, so each grid slot keeps the same random value from frame to frame.
            float rand = RandomFloat((uint)i);
            instance.instanceRandomValue = rand;

            // Always uses the debug throttle, whether or not the debug-throttle toggle is on.
            VolumetricExhaustInstance.UpdateModifiers(SelectedTemplate, ref instance, (float)_currentAtmosphericPressure, _debugThrottle);
            // Goes through the capacity check, so test instances beyond _maxInstanceCount are
            // dropped like any other.
            AddInstance(instance, GetFeaturePermutation(SelectedTemplate));
        }
    }
}
