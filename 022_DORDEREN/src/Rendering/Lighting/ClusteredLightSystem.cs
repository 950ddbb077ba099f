/*
 * Builds per-frame light lists for the clustered path of the main viewport and short forward light
 * lists for every viewport, then evaluates lighting into two irradiance images.
 * CreateLightInstance collects lights. UpdateRenderResources ranks them by influence, registers
 * shadow casters with the shadow map, sorts the accepted lights by view depth and uploads four
 * blocks (settings, light data, shadow data, z-bin ranges) into one transient buffer.
 * DispatchComputePasses reduces pre-pass depth into fine tiles, culls lights into coarse and fine
 * tile bitfields, resolves those into compact light lists and runs the light pre pass, whose
 * irradiance images lit passes sample through DescriptorSet. Rebuild reallocates the extent-sized
 * buffers and images, and the ImGui methods display counts, buffer sizes and timers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Collections;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.Numerics;
using DORDEREN.Rendering.Lighting.ShaderStructs;
using DORDEREN.Rendering.Lighting.Rendering.ShaderStructs;
using RenderCore;
using RenderCore.Pipelines;
using RenderCore.Systems;
using static DORDEREN.Rendering.Utils;
using static Ellatix.VulkanApi.Abstractions.CommandBufferExtensions;
using static Ellatix.VulkanApi.Abstractions.DescriptorPoolExExtensions;
using static Ellatix.VulkanApi.Abstractions.DeviceExtensions;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN.Rendering.Lighting;

/// <summary>
/// Owns every GPU resource of the clustered path: the per-frame transient buffer, the extent-sized
/// cluster buffers, seven compute pipelines, the irradiance and dummy images, two descriptor sets
/// and the shadow map. Dispose releases them all, and Rebuild replaces the ones that depend on the
/// extent or the shadow settings.
/// </summary>
public class ClusteredLightSystem : ILightSystem, IDisposable, IDescriptorSetWrapper, IDescriptorSetLayoutWrapper, IRebuildable
{
    /// <summary>
    /// Index into one viewport's forward collection plus the influence it was ranked by;
    /// WriteForwardLights keeps these in descending influence order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct ForwardLightCandidate(int Index, float Influence);

    /// <summary>
    /// Influence sort entry: inverted influence bits in the high part of the key, a hashed index
    /// tie-break in the low 16 bits.
    /// </summary>
    private struct LightSortInstance : IRadixSortable
    {
        /// <summary>
        /// Only the low 48 bits are used: 32 bits of inverted influence shifted up by 16, then the
        /// 16-bit tie-break.
        /// </summary>
        public ulong RadixKey { get; }
        public readonly int Index;

        public LightSortInstance(int inIndex, float inInfluence)
        {
            Index = inIndex;

            // Descending influence sort (stable tie-break via big-jump perturbation on index)
            // So unsorted elements can be sorted through the radix sorter without temporary allocation.
            var depthBits = BitConverter.SingleToUInt32Bits(MathF.Max(inInfluence, 0.0f));
            // Non-negative floats keep their order as raw bits, so subtracting from uint.MaxValue
            // reverses it. 2.0f (0x40000000) ends up with a smaller key than 1.0f (0x3F800000),
            // which puts stronger lights first in ascending key order. Negative influence is
            // clamped to 0 first, so it sorts with the weakest.
            var invertedDepth = uint.MaxValue - depthBits;
            // The index times a fixed constant, truncated to 16 bits, separates equal influences
            // without needing a second sort key.
            var perturbed = (ulong)unchecked((uint)inIndex * 0x9E3779B1u);
            var tiebreak = perturbed & 0xFFFFul;
            RadixKey = ((ulong)invertedDepth << 16) | tiebreak;
        }
    }

    /// <summary>
    /// Per-light view space depth entry. Depth is centre distance not min, matching the per-pixel cook calc.
    /// </summary>
    private struct LightDepthSortInstance : IRadixSortable
    {
        /// <summary>
        /// Same 48-bit layout as LightSortInstance: 32 bits of ordered depth above a 16-bit index
        /// tie-break.
        /// </summary>
        public ulong RadixKey { get; }
        public readonly int Index;
        /// <summary>
        /// Kept beside the key so BuildZBinRanges can work out each light's depth extent after
        /// sorting without going back to the light list.
        /// </summary>
        public readonly float ViewZ;
        public readonly float Range;

        public LightDepthSortInstance(int inIndex, float inViewZ, float inRange)
        {
            Index = inIndex;
            ViewZ = inViewZ;
            Range = inRange;
            var bits = BitConverter.SingleToUInt32Bits(inViewZ);
            // Maps float bits onto unsigned order. Negative values have every bit flipped and
            // positive values get the sign bit set, so -2.0f becomes 0x3FFFFFFF, -1.0f becomes
            // 0x407FFFFF and 1.0f becomes 0xBF800000. Ascending keys therefore mean ascending
            // ViewZ, and lights behind the camera come first.
            var depthKey = (bits & 0x8000_0000u) != 0 ? unchecked(~bits) : bits | 0x8000_0000u;
            var perturbed = (ulong)unchecked((uint)inIndex * 0x9E3779B1u);
            var tiebreak = perturbed & 0xFFFFul;
            RadixKey = ((ulong)depthKey << 16) | tiebreak;
        }
    }

    /// <summary>
    /// Per z-bin span of GPU light indices. BuildZBinRanges marks an untouched bin with Min =
    /// uint.MaxValue and Max = 0.
    /// </summary>
    private struct ZBinRange
    {
        public uint MinLightIndex;
        public uint MaxLightIndex;
    }

    #region Constants

    /// <summary>
    /// Maximum number of lights packed for the clustered path each frame.
    /// </summary>
    private const int MAX_LIGHT_COUNT = 1024;

    /// <summary>
    /// Coarse tile edge in pixels.
    /// </summary>
    private const int COARSE_TILE_SIZE = 256;

    /// <summary>
    /// Fine tile edge in pixels.
    /// </summary>
    private const int FINE_TILE_SIZE = 32;

    /// <summary>
    /// Number of log spaced depth slices per tile.
    /// </summary>
    private const int Z_BIN_COUNT = 24;

    /// <summary>
    /// Default cluster world depth range expressed as a ratio of Near: Far = Near * this.
    /// Bins are log spaced between these.
    /// </summary>
    private const float DEFAULT_CLUSTER_RANGE_RATIO = 1024.0f;

    /// <summary>
    /// Ceiling on bitfield storage words per cluster. 16 => 1024 lights.
    /// </summary>
    private const int MAX_BITFIELD_WORDS_PER_CLUSTER = 16;

    /// <summary>
    /// Upper bound on uint cells the bitfield data section may
    /// occupy. Must be at least MAX_BITFIELD_WORDS_PER_CLUSTER * 2 because each light word
    /// consumes two uints. Reserving a 32-uint data block means the bitfield array stride
    /// is 33, an odd stride.
    /// </summary>
    private const int MAX_BF_DATA_UINTS = 32;

    /// <summary>
    /// Bitfield storage stride constant: data plus one trailing uint.
    /// </summary>
    private const int MAX_BF_STORAGE_STRIDE = MAX_BF_DATA_UINTS + 1;

    /// <summary>
    /// Lights covered by one bitfield word (two uints).
    /// </summary>
    private const int LIGHTS_PER_BITFIELD_WORD = 64;

    /// <summary>
    /// Cap on the number of shadow casting lights per-frame.
    /// </summary>
    private const int MAX_SHADOW_SLOTS = 64;

    /// <summary>
    /// Capacity of the shared post cull resolve light index pool. Sized to absorb heavy outliers.
    /// </summary>
    private const int FINE_RESOLVE_POOL_SIZE = 1024 * 1024;

    /// <summary>
    /// Coarse candidate pool entries reserved per coarse cluster.
    /// </summary>
    private const int COARSE_CANDIDATES_PER_CLUSTER = 128;

    #endregion

    private readonly RenderCore.IGlobalRenderSystem _renderSystem;
    /// <summary>
    /// Scratch space for WriteForwardLights. Sixteen entries are enough because maxLights there is
    /// clamped to at most 16 in forward mode and equals GROUND_FORWARD_LIGHT_LIMIT (8) otherwise.
    /// </summary>
    private readonly ForwardLightCandidate[] _forwardCandidates = new ForwardLightCandidate[16];
    /// <summary>
    /// Host copy of the eval counters, indexed by the EVAL_STAT_* constants. It is refreshed from
    /// the mapped readback at the start of DispatchComputePasses only while ShowEvalStats is set,
    /// so it keeps its last values when collection is off.
    /// </summary>
    private readonly uint[] _evalStats = new uint[EVAL_STAT_COUNT];
    /// <summary>
    /// Phase timers listed in DrawImGuiCpuTimes. The update timer brackets all of
    /// UpdateRenderResources, and the sort, pack and upload timers bracket sub-steps inside it, so
    /// their rows nest inside the update row.
    /// </summary>
    private readonly CpuPhaseTimer _timerUpdate = new(60);
    private readonly CpuPhaseTimer _timerSort = new(60);
    private readonly CpuPhaseTimer _timerPack = new(60);
    private readonly CpuPhaseTimer _timerUpload = new(60);
    private readonly CpuPhaseTimer _timerShadowRender = new(60);
    private readonly CpuPhaseTimer _timerDispatch = new(60);
    /// <summary>
    /// Supplies the point-clamp sampler and bindless texture set used by the pipelines, and is
    /// handed to every LightSystemShadowMap this class creates.
    /// </summary>
    private readonly GpuTextureSystem _textureSystem;
    /// <summary>
    /// One entry per z bin. BuildZBinRanges rebuilds it on every pack, and UpdateRenderResources
    /// uploads it as the fourth transient block for the bitfield resolve pass.
    /// </summary>
    private readonly ZBinRange[] _zBinRanges = new ZBinRange[Z_BIN_COUNT];

    /// <summary>
    /// Gets the shader-side light list.
    /// </summary>
    public Span<Light> Lights => _lightCollection.AsSpan();

    /// <summary>
    /// Light evaluation budget for forward viewports: the per-fragment light count is this divided by the
    /// viewport's pixel count.
    /// </summary>
    private const int FORWARD_LIGHT_EVAL_BUDGET = 2_000_000;

    /// <summary>
    /// Floor for cosInner - cosOuter in PackForwardLight, so a spot with equal inner and outer
    /// angles gets a large finite scale instead of dividing by zero.
    /// </summary>
    private const float SPOT_DENOM_EPSILON = 1e-4f;

    /// <summary>
    /// Per-viewport cap on the forward collection. CreateLightInstance drops lights past it in
    /// arrival order, before any influence ranking happens.
    /// </summary>
    private const int MAX_FORWARD_CANDIDATES = 256;

    /// <summary>
    /// Light count WriteForwardLights uses for viewports whose light mode is neither None nor
    /// Forward.
    /// </summary>
    private const int GROUND_FORWARD_LIGHT_LIMIT = 8;

    /// <summary>
    /// Lights submitted for the main viewport in submission order, capped at MAX_LIGHT_COUNT and
    /// exposed through Lights. PackLightsAndShadows sets each accepted light's ShadowIndex through
    /// that span.
    /// </summary>
    private readonly NativeList<Light> _lightCollection;
    /// <summary>
    /// One list per viewport, indexed by Viewport.Index, each holding up to MAX_FORWARD_CANDIDATES
    /// lights for the uniform-buffer forward path.
    /// </summary>
    private readonly NativeList<Light>[] _forwardLightCollections;
    /// <summary>
    /// Counts of point and spot lights accepted into the clustered collection. They are reset in
    /// ClearLights and only displayed in the overview.
    /// </summary>
    private int _pointLightCount;
    private int _spotLightCount;

    /// <summary>
    /// Lights that are shadow casting this frame. The shadow atlas rasterisation loop iterates the first
    /// <see cref="_shadowCastingLightCount"/> entries.
    /// </summary>
    Light[] _shadowCastingLights;
    /// <summary>
    /// Reset in SortAndPackLights and advanced once for each light that received a valid shadow
    /// index. ShadowMap.PrepareFrame and ShadowMap.Render both read exactly this prefix.
    /// </summary>
    int _shadowCastingLightCount = 0;

    /// <summary>
    /// Persistent transient buffer shared by settings, light data, shadow data and z-bin ranges.
    /// </summary>
    private readonly TransientVkBuffer _transientBuffer;

    /// <summary>
    /// Persisted across frames and uploaded each frame.
    /// </summary>
    ClusteredLightSystemSettings _settings;

    /// <summary>
    /// Dynamic offset into the shared transient buffer for the settings of this frame.
    /// </summary>
    public ByteSize SettingsDynamicOffset { get; private set; }

    /// <summary>
    /// Dynamic offset into the shared transient buffer for packed light variables of this frame.
    /// </summary>
    public ByteSize LightDataDynamicOffset { get; private set; }

    /// <summary>
    /// Dynamic Offset for shadow data array for this frame.
    /// </summary>
    public ByteSize ShadowDataDynamicOffset { get; private set; }

    /// <summary>
    /// Dynamic Offset for Z-bin range array for this frame.
    /// </summary>
    public ByteSize ZBinRangeDynamicOffset { get; private set; }

    /// <summary>
    /// GPU light records in ascending view-depth order, so index i here is entry i of
    /// _acceptedLights and is the index stored in the z-bin ranges. Its count sets the bitfield
    /// size and the LightCount push constants, and an empty list triggers the early no-light path
    /// in DispatchComputePasses.
    /// </summary>
    private readonly NativeList<LightShaderData> _shaderLightData;
    /// <summary>
    /// Indexed by the ShadowIndex the shadow map returns, and always at least one element long so
    /// the shadow block uploaded each frame is never empty.
    /// </summary>
    private LightShadowData[] _shadowData;

    /// <summary>
    /// Bytes one frame uses in the transient buffer: the four blocks, each rounded up to the
    /// storage offset alignment. The buffer holds one stride per frame in flight.
    /// </summary>
    private readonly ByteSize _frameStride;
    /// <summary>
    /// Copied from the render context once. It sizes the transient buffer and both sets of readback
    /// buffers, and readback slots are chosen as frame index modulo this count.
    /// </summary>
    private readonly int _framesInFlight;

    // Per fine tile depth bounds and z masks.
    private BufferEx _tileDepthBuffer;
    /// <summary>
    /// One uint per fine tile, written by the depth downsample pass and read by the coarse and fine
    /// raster passes. _tileDepthBuffer beside it holds two floats per fine tile.
    /// </summary>
    private BufferEx _tileZMaskBuffer;

    // Bitfield #1: Coarse Culling, one entry per coarse tile
    private BufferEx _coarseTileMaskBuffer;

    // Bitfield #2: Fine Culling, one entry per fine tile
    private BufferEx _fineTileMaskBuffer;

    // Persistent compact light lists #1: post Coarse Culling resolve light lists.
    private BufferEx _coarseListBuffer;

    // Persistent compact light lists #2: post Fine Culling resolve light lists.
    private BufferEx _fineListBuffer;

    // Indirect dispatch arguments for the fine raster and fine resolve passes, followed by the fine resolve worklist.
    private BufferEx _fineDispatchBuffer;

    // Offsets into _fineDispatchBuffer for the fine resolve dispatch arguments and worklist.
    private int _fineResolveDispatchOffset;
    /// <summary>
    /// Layout of _fineDispatchBuffer in uints: [0..2] are the fine raster dispatch X, Y, Z, then
    /// _builtFineTiles uints follow, then the fine resolve dispatch X, Y, Z at 3 + tiles, then the
    /// resolve worklist. At 1920x1080 there are 60x34 = 2040 fine tiles, so the two offsets are
    /// 2043 and 2046.
    /// </summary>
    private int _fineResolveListOffset;

    // Captured when the cluster buffers are built, rebuilt when the extent changes.
    private int _builtCoarseClusters;
    /// <summary>
    /// Sizes the cluster buffers were allocated for, taken from the renderer extent in
    /// CreateClusterBuffers. The per-frame tile counts are recomputed separately in
    /// UpdateRenderResources, and _builtFineTiles and _builtFineClusters are also passed to the
    /// compaction pass as its limits.
    /// </summary>
    private int _builtFineClusters;
    private int _builtFineTiles;
    private int _builtCoarseTiles;
    /// <summary>
    /// Coarse candidate pool length in uints: COARSE_CANDIDATES_PER_CLUSTER per coarse cluster, so
    /// 960 clusters give 122880 entries.
    /// </summary>
    private int _builtCoarsePoolSize;

    // Settings the shadow resources were built with, compared to decide whether to rebuild them.
    private bool _builtShadowsEnabled;
    /// <summary>
    /// Compared against the live settings in RebuildShadowResources to decide between no work, a
    /// slot rebuild or a full atlas replacement.
    /// </summary>
    private ushort _builtShadowMapSize;
    private int _builtShadowSlots;

    // One per frame in flight, so the host reads an earlier submit's value while the GPU writes the current one.
    private readonly BufferEx[] _fineDispatchReadbackBuffers;
    /// <summary>
    /// Mapped once in the constructor and unmapped in Dispose. The memory is host visible and
    /// coherent, so reading it needs no explicit invalidate.
    /// </summary>
    private readonly MappedMemory[] _fineDispatchReadbackMapped;
    /// <summary>
    /// Fine raster X group count copied back from an earlier submit. DrawImGuiOverview shows it as
    /// the active fine tile count and as a percentage of all fine tiles.
    /// </summary>
    private uint _activeFineRasterTiles;

    /// <summary>
    /// Slots of the eval stats buffer, in the order DrawImGuiEvalStats reads them; the buffer and
    /// its readbacks are sized by EVAL_STAT_COUNT.
    /// </summary>
    private const int EVAL_STAT_COUNT = 5;
    private const int EVAL_STAT_LIT_PIXELS = 0;
    private const int EVAL_STAT_EVAL_SUM = 1;
    private const int EVAL_STAT_EVAL_MAX = 2;
    private const int EVAL_STAT_COARSE_FALLBACK = 3;
    private const int EVAL_STAT_TRUNCATED = 4;

    /// <summary>
    /// Enables the screen space per pixel eval stat gathering pass, off by default since it adds a full screen
    /// pass and a readback every frame.
    /// </summary>
    public static bool ShowEvalStats = false;

    /// <summary>
    /// Device-local counters that DispatchEvalStats zeroes, has the stats shader fill, and copies
    /// into the readback buffer for the current frame slot.
    /// </summary>
    private BufferEx _evalStatsBuffer;
    private readonly BufferEx[] _evalStatsReadbackBuffers;
    private readonly MappedMemory[] _evalStatsReadbackMapped;

    /// <summary>
    /// Tile and cluster counts for the current camera framebuffer, set in UpdateRenderResources.
    /// They are used for push constants, dispatch sizes and the sizes of the per-frame clears.
    /// </summary>
    private uint _coarseTilesX, _coarseTilesY, _coarseTotalClusters;
    private uint _fineTilesX, _fineTilesY, _fineTotalClusters;
    /// <summary>
    /// Log depth mapping from ComputeClusterDepthPartition: bin = floor(log2(z) * _logZScale +
    /// _logZBias), covering _clusterNear to _clusterFar. The lit range fields are the nearest and
    /// farthest light extents gathered by BuildSortedLightList.
    /// </summary>
    private float _logZScale, _logZBias, _clusterNear, _clusterFar, _litRangeNear, _litRangeFar;
    /// <summary>
    /// Bitfield layout for the current light count, from ComputeBitfieldGeometry: words of 64
    /// lights, two uints per word, and a stride of data plus one uint per tile entry.
    /// </summary>
    private int _bfWords, _bfDataUints, _bfStorageStride;

    // GPU passes
    private readonly SimpleComputePipeline _depthDownsamplePipeline;
    /// <summary>
    /// Listed in dispatch order after the depth downsample: coarse raster, fine compaction, fine
    /// raster, bitfield resolve (dispatched twice), light pre pass, then the optional eval stats
    /// pass.
    /// </summary>
    private readonly SimpleComputePipeline _coarseRasterPipeline;
    private readonly SimpleComputePipeline _fineRasterCompactPipeline;
    private readonly SimpleComputePipeline _fineRasterPipeline;
    private readonly SimpleComputePipeline _bitfieldResolvePipeline;
    private readonly SimpleComputePipeline _lightPrePassPipeline;
    private readonly SimpleComputePipeline _evalStatsPipeline;

    // Must match the local size in LightPrePass
    private const int LIGHT_PRE_PASS_LOCAL_SIZE_X = 16;
    /// <summary>
    /// The pre pass and the eval stats pass both use these to size their dispatch. 1920x1080 gives
    /// 120 x 135 workgroups.
    /// </summary>
    private const int LIGHT_PRE_PASS_LOCAL_SIZE_Y = 8;

    // Must be a float format (not UNORM) or HDR clamps at 1.0.
    private const VkFormat IRRADIANCE_FORMAT = VkFormat.B10G11R11UfloatPack32;
    /// <summary>
    /// Full-extent outputs of the light pre pass. They are written as storage images in the General
    /// layout, then moved to a sampled layout for lit fragment passes.
    /// </summary>
    private RenderImage _diffuseIrradianceImage;
    private RenderImage _specularIrradianceImage;
    /// <summary>
    /// Set once a no-light frame has cleared the images, and reset whenever the pre pass writes
    /// them or Rebuild recreates them. A run of empty frames therefore clears them only once.
    /// </summary>
    private bool _irradianceCleared;

    // These begin as NULL and is guarded with idempotent create methods so the irradiance debug panes can create them on demand
    private ImTextureRef _imguiDiffuseIrradiance;
    private ImTextureRef _imguiSpecularIrradiance;
    /// <summary>
    /// 1x1 image bound at both bindings of SecondaryDescriptorSet. EnsureDummyIrradianceCleared
    /// must record its clear before any pass samples it.
    /// </summary>
    private RenderImage _dummyIrradianceImage; // used to prevent vulkan validation producing UNDEFINED image layout vio

    /// <summary>
    /// Influence-keyed entries that the radix sorter sorts in place, so no second list is
    /// allocated.
    /// </summary>
    private readonly NativeList<LightSortInstance> _sortedLightInstances;
    private readonly RadixSorter<LightSortInstance> _sorter;
    /// <summary>
    /// Lights accepted this frame with view depth and range, sorted in place by view depth. After
    /// that sort its order is the GPU light order and the basis of the z-bin indices.
    /// </summary>
    private readonly NativeList<LightDepthSortInstance> _acceptedLights;
    private readonly RadixSorter<LightDepthSortInstance> _depthSorter;

    #region Descriptor Shared

    // The shared descriptor set with the irradiance images for the lit passes.
    public DescriptorSetLayoutEx DescriptorSetLayout { get; init; }
    /// <summary>
    /// Points at the live irradiance images, diffuse at binding 0 and specular at binding 1.
    /// BindDescriptorSet and the IDescriptorSetWrapper members hand it to graphics passes.
    /// </summary>
    public VkDescriptorSet DescriptorSet { get; init; }

    /// <summary>
    /// Set for secondary cmd buffers: both bindings point at the dummy irradiance image so it's safe to bind.
    /// </summary>
    public VkDescriptorSet SecondaryDescriptorSet { get; private set; }

    /// <summary>
    /// Same layout as the main set.
    /// </summary>
    public VkDescriptorSetLayout SecondaryDescriptorSetLayout => (VkDescriptorSetLayout)DescriptorSetLayout;

    #endregion

    #region Shadow Map 

    /// <summary>
    /// RebuildShadowResources replaces this instance outright when the enabled flag or map size
    /// changes, and registered casters are moved to the new one.
    /// </summary>
    public LightSystemShadowMap ShadowMap { get; private set; }

    /// <summary>
    /// Read from game settings on every access, so it can differ from what the shadow resources
    /// were built with until RebuildShadowResources runs.
    /// </summary>
    public static bool EnableShadows => GameSettings.GetLightSystemShadows();

    /// <summary>
    /// Also read live. It goes into the settings block each frame and into CreateLightData, so
    /// toggling it needs no rebuild.
    /// </summary>
    public static bool HardShadowsOnly => GameSettings.GetLightSystemHardShadowsOnly();

    /// <summary>
    /// Pipeline layout for binding light systems to build depth map cube maps.
    /// </summary>
    public VkDescriptorSetLayout GetShadowDescriptorSetLayout() => (VkDescriptorSetLayout)ShadowMap.DepthPassSetLayout;

    public void CreateShadowPipeline(out VkPipeline outPipeline, VkPipelineLayout inLayout, Span<VkPipelineShaderStageCreateInfo> inShaderStages, VertexInput inVertexInput) =>
        ShadowMap.CreatePipeline(out outPipeline, inLayout, inShaderStages, inVertexInput);

    public IRenderPassInfo GetShadowAtlasRenderPassInfo() => ShadowMap.ShadowAtlasRenderPassInfo;

    /// <summary>
    /// Registration goes to whichever ShadowMap is current; RebuildShadowResources carries every
    /// registered provider over when it replaces the map.
    /// </summary>
    public void RegisterShadowCasterProvider(IShadowCasterProvider inProvider) => ShadowMap.RegisterShadowCasterProvider(inProvider);

    public void UnregisterShadowCasterProvider(IShadowCasterProvider inProvider) => ShadowMap.UnregisterShadowCasterProvider(inProvider);

    #endregion

    /// <summary>
    /// Maximum number of lights in the clustered collection.
    /// </summary>
    public int MaxLights => MAX_LIGHT_COUNT;

    /// <summary>
    /// Number of lights that will cast shadows.
    /// </summary>
    public int MaxShadowCasters { get; private set; }

    public ClusteredLightSystemSettings Settings => _settings;

    /// <summary>
    /// Sizes shadow storage from the settings, allocates the light lists, transient buffer, cluster
    /// buffers and readbacks, then builds each compute pipeline. The binding indices given here
    /// must match the ones each shader declares. The lit-pass descriptor sets are created last,
    /// because they need the irradiance and dummy images.
    /// </summary>
    public ClusteredLightSystem(RenderCore.IGlobalRenderSystem inRenderSystem, GpuTextureSystem inTextureSystem, int inSamplerHandle)
    {
        _renderSystem = inRenderSystem;
        _textureSystem = inTextureSystem;
        _framesInFlight = _renderSystem.DeviceContext.RenderContext.FramesInFlight;
        var device = _renderSystem.DeviceContext.Device;
        var allocator = _renderSystem.DeviceContext.Allocator;

        // Slots are capped at MAX_SHADOW_SLOTS and forced to 0 when shadows are off, so 100
        // requested slots become 64. The arrays still get one element and the map a size of 1, so
        // every shadow resource exists even when disabled.
        MaxShadowCasters = EnableShadows
            ? int.Min(GameSettings.GetLightSystemShadowSlots(), MAX_SHADOW_SLOTS)
            : 0;
        var shadowArrayLength = (uint)Math.Max(MaxShadowCasters, 1);
        var shadowMapSize = EnableShadows ? GameSettings.GetLightSystemShadowMapSize() : (ushort)1;

        _shadowData = new LightShadowData[shadowArrayLength];
        ShadowMap = new LightSystemShadowMap(_renderSystem, _textureSystem, shadowArrayLength, shadowMapSize);
        // Recorded so RebuildShadowResources can tell later whether any shadow setting changed.
        _builtShadowsEnabled = EnableShadows;
        _builtShadowMapSize = shadowMapSize;
        _builtShadowSlots = MaxShadowCasters;
        
        // Bias holds the default constant, normal and slope bias in X, Y and Z, which
        // DrawImGuiSettings lets the user edit. The per-frame fields are filled in
        // UpdateRenderResources.
        _settings = new ClusteredLightSystemSettings
        {
            ZBinCount = Z_BIN_COUNT,
            AtlasSize = ShadowMap.AtlasSize,
            AtlasTexelSize = 1f / ShadowMap.AtlasSize,
            Bias = new float4(0.005f, 0.01f, 0.01f, 0f),

            // Bindless sampler and atlas texture handles.
            SamplerHandle = inSamplerHandle,
            TextureHandle = ShadowMap.TextureHandle
        };

        _lightCollection = new NativeList<Light>(MAX_LIGHT_COUNT);
        // Program.ViewportCount fixes the number of forward lists, so every Viewport.Index passed
        // in later must be below it.
        _forwardLightCollections = new NativeList<Light>[Program.ViewportCount];
        for (var i = 0; i < _forwardLightCollections.Length; i++)
            _forwardLightCollections[i] = new NativeList<Light>(MAX_FORWARD_CANDIDATES);
        _sorter = new RadixSorter<LightSortInstance>();
        _sortedLightInstances = new NativeList<LightSortInstance>(MAX_LIGHT_COUNT);
        _depthSorter = new RadixSorter<LightDepthSortInstance>();
        _acceptedLights = new NativeList<LightDepthSortInstance>(MAX_LIGHT_COUNT);
        _shaderLightData = new NativeList<LightShaderData>(MAX_LIGHT_COUNT);

        // Sized like _shadowData; PackLightsAndShadows appends one entry for each shadow index it
        // stores.
        _shadowCastingLights = new Light[_shadowData.Length];
        
        // Initial bitfield geometry, before any lights are packed.
        ComputeBitfieldGeometry();

        // Each block's offset must respect the minimum storage buffer offset alignment.
        var alignment = Utils.MinStorageBufferOffsetAlignment;
        // Each block is reserved at its maximum contents, such as all lights or all shadow slots,
        // not at this frame's count. The same strides are the ranges of the dynamic storage
        // bindings below.
        var settingsStride = ByteSize.Of<ClusteredLightSystemSettings>().AlignTo(alignment);
        var lightStride = ByteSize.Of<LightShaderData>(MAX_LIGHT_COUNT).AlignTo(alignment);
        var shadowStride = ByteSize.Of<LightShadowData>(MAX_SHADOW_SLOTS).AlignTo(alignment);
        var zBinStride = ByteSize.Of<ZBinRange>(Z_BIN_COUNT).AlignTo(alignment);
        _frameStride = settingsStride + lightStride + shadowStride + zBinStride;
        // One stride per frame in flight; UpdateRenderResources resets the region for the frame
        // index before writing into it.
        _transientBuffer = new TransientVkBuffer(
            _renderSystem.DeviceContext,
            _frameStride * _framesInFlight,
            alignment,
            allocator,
            VkBufferUsageFlags.StorageBuffer);

        // The cluster buffers must exist before the pipelines below bind them.
        CreateClusterBuffers(Program.GetRenderer().Extent);

        _fineDispatchReadbackBuffers = new BufferEx[_framesInFlight];
        _fineDispatchReadbackMapped = new MappedMemory[_framesInFlight];
        for (var frame = 0; frame < _framesInFlight; frame++)
        {
            // Holds one uint per frame: the fine raster X group count copied from the start of
            // _fineDispatchBuffer.
            _fineDispatchReadbackBuffers[frame] = allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = $"ClusteredLightSystem.FineDispatchReadback[{frame}]",
                BufferSize = ByteSize.Of<uint>(1),
                BufferUsage = VkBufferUsageFlags.TransferDst,
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
            });
            _fineDispatchReadbackMapped[frame] = _fineDispatchReadbackBuffers[frame].Map();
        }

        // TransferDst allows the FillBuffer reset, and TransferSrc allows the copy into the
        // readback buffers.
        _evalStatsBuffer = allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "ClusteredLightSystem.EvalStats",
            BufferSize = ByteSize.Of<uint>(EVAL_STAT_COUNT),
            BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.TransferDst | VkBufferUsageFlags.TransferSrc,
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
        });

        _evalStatsReadbackBuffers = new BufferEx[_framesInFlight];
        _evalStatsReadbackMapped = new MappedMemory[_framesInFlight];
        for (var frame = 0; frame < _framesInFlight; frame++)
        {
            _evalStatsReadbackBuffers[frame] = allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = $"ClusteredLightSystem.EvalStatsReadback[{frame}]",
                BufferSize = ByteSize.Of<uint>(EVAL_STAT_COUNT),
                BufferUsage = VkBufferUsageFlags.TransferDst,
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
            });
            _evalStatsReadbackMapped[frame] = _evalStatsReadbackBuffers[frame].Map();
        }

        // Pass zero samples the opaque pre-pass depth and writes per-fine-tile depth bounds and z
        // masks at bindings 1 and 2.
        _depthDownsamplePipeline = new SimpleComputePipeline(device);
        Utils.SetShaderFromMod(_depthDownsamplePipeline, device, "LightDepthDownsample");
        _depthDownsamplePipeline.SetPushConstant<DepthDownsamplePushConstants>(VkShaderStageFlags.Compute);
        _depthDownsamplePipeline.SetTextureSrc(0, Program.Instance.PrePassRenderer.OpaquePrePassData.DepthTextureForSampling, _textureSystem.SamplerPointClamp, VkDescriptorType.CombinedImageSampler,
                                               VkImageLayout.DepthStencilReadOnlyOptimal);
        _depthDownsamplePipeline.SetBuffer<float>(1, _tileDepthBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _depthDownsamplePipeline.SetBuffer<uint>(2, _tileZMaskBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _depthDownsamplePipeline.CreateLayoutsAndSets(_renderSystem.Globals.DescriptorPool);
        _depthDownsamplePipeline.RecreatePipeline(_renderSystem.DeviceContext.RenderContext);

        _coarseRasterPipeline = new SimpleComputePipeline(device);
        Utils.SetShaderFromMod(_coarseRasterPipeline, device, "LightCoarseCluster");
        _coarseRasterPipeline.SetPushConstant<CoarseRasterPushConstants>(VkShaderStageFlags.Compute);
        // Set 1 is the global shader set; it is bound with the viewport's dynamic offset at
        // dispatch time.
        _coarseRasterPipeline.ExternalSets = new VkDescriptorSetLayout[] { (VkDescriptorSetLayout)GlobalShaderBindings.DescriptorSetLayout };
        // Binding 0 is a dynamic storage buffer over the light block. Its range is lightStride,
        // and LightDataDynamicOffset is supplied as the offset when the set is bound.
        _coarseRasterPipeline.SetTransientBuffer(0, _transientBuffer, lightStride, VkDescriptorType.StorageBufferDynamic);
        _coarseRasterPipeline.SetBuffer<uint>(1, _coarseTileMaskBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _coarseRasterPipeline.SetBuffer<float>(2, _tileDepthBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _coarseRasterPipeline.SetBuffer<uint>(3, _tileZMaskBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _coarseRasterPipeline.CreateLayoutsAndSets(_renderSystem.Globals.DescriptorPool);
        _coarseRasterPipeline.RecreatePipeline(_renderSystem.DeviceContext.RenderContext);

        // Compaction reads the coarse masks and tile depth and writes the indirect arguments and
        // fine masks. With no light data or global set bound, its dispatch needs no dynamic
        // offsets.
        _fineRasterCompactPipeline = new SimpleComputePipeline(device);
        Utils.SetShaderFromMod(_fineRasterCompactPipeline, device, "LightFineClusterCompact");
        _fineRasterCompactPipeline.SetPushConstant<FineRasterCompactPushConstants>(VkShaderStageFlags.Compute);

        // No light list and no global set needed for this pass.
        _fineRasterCompactPipeline.SetBuffer<uint>(0, _coarseTileMaskBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _fineRasterCompactPipeline.SetBuffer<uint>(1, _fineDispatchBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _fineRasterCompactPipeline.SetBuffer<float>(2, _tileDepthBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _fineRasterCompactPipeline.SetBuffer<uint>(3, _fineTileMaskBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _fineRasterCompactPipeline.CreateLayoutsAndSets(_renderSystem.Globals.DescriptorPool);
        _fineRasterCompactPipeline.RecreatePipeline(_renderSystem.DeviceContext.RenderContext);

        // Fine raster reads the coarse masks, writes the fine masks and reads the compacted tile
        // list from _fineDispatchBuffer; it is dispatched indirectly from offset 0 of that buffer.
        _fineRasterPipeline = new SimpleComputePipeline(device);
        Utils.SetShaderFromMod(_fineRasterPipeline, device, "LightFineCluster");
        _fineRasterPipeline.SetPushConstant<FineRasterPushConstants>(VkShaderStageFlags.Compute);
        _fineRasterPipeline.ExternalSets = new VkDescriptorSetLayout[] { (VkDescriptorSetLayout)GlobalShaderBindings.DescriptorSetLayout };
        _fineRasterPipeline.SetTransientBuffer(0, _transientBuffer, lightStride, VkDescriptorType.StorageBufferDynamic);
        _fineRasterPipeline.SetBuffer<uint>(1, _coarseTileMaskBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _fineRasterPipeline.SetBuffer<uint>(2, _fineTileMaskBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _fineRasterPipeline.SetBuffer<float>(3, _tileDepthBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _fineRasterPipeline.SetBuffer<uint>(4, _fineDispatchBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _fineRasterPipeline.SetBuffer<uint>(5, _tileZMaskBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _fineRasterPipeline.CreateLayoutsAndSets(_renderSystem.Globals.DescriptorPool);
        _fineRasterPipeline.RecreatePipeline(_renderSystem.DeviceContext.RenderContext);

        // Runs twice per frame, once for coarse and once for fine clusters, selected by the
        // ResolveFine push constant. It turns both bitfields into the compact lists, and binding 5
        // reads the z-bin ranges through a dynamic offset.
        _bitfieldResolvePipeline = new SimpleComputePipeline(device);
        Utils.SetShaderFromMod(_bitfieldResolvePipeline, device, "LightBitfieldResolve");
        _bitfieldResolvePipeline.SetPushConstant<BitfieldResolvePushConstants>(VkShaderStageFlags.Compute);
        _bitfieldResolvePipeline.SetBuffer<uint>(0, _coarseTileMaskBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _bitfieldResolvePipeline.SetBuffer<uint>(1, _fineTileMaskBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _bitfieldResolvePipeline.SetBuffer<uint>(2, _coarseListBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _bitfieldResolvePipeline.SetBuffer<uint>(3, _fineListBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _bitfieldResolvePipeline.SetBuffer<uint>(4, _fineDispatchBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _bitfieldResolvePipeline.SetTransientBuffer(5, _transientBuffer, zBinStride, VkDescriptorType.StorageBufferDynamic);
        _bitfieldResolvePipeline.CreateLayoutsAndSets(_renderSystem.Globals.DescriptorPool);
        _bitfieldResolvePipeline.RecreatePipeline(_renderSystem.DeviceContext.RenderContext);
        
        // Only logs when the format can't be written as a storage image; construction carries on
        // regardless.
        VerifyIrradianceFormatSupport();
        CreateLightPrePassImages();
        
        _lightPrePassPipeline = new SimpleComputePipeline(device);
        Utils.SetShaderFromMod(_lightPrePassPipeline, device, "LightPrePass");
        // Set 1 is the global set and set 2 the bindless texture set, matching the three sets
        // bound before the pre pass dispatch.
        _lightPrePassPipeline.ExternalSets = new VkDescriptorSetLayout[] { (VkDescriptorSetLayout)GlobalShaderBindings.DescriptorSetLayout, _textureSystem.Layout };

        // Pre pass depth and normal inputs
        _lightPrePassPipeline.SetTextureSrc(0, Program.Instance.PrePassRenderer.OpaquePrePassData.DepthTextureForSampling, _textureSystem.SamplerPointClamp, 
                                            VkDescriptorType.CombinedImageSampler, VkImageLayout.DepthStencilReadOnlyOptimal);
        _lightPrePassPipeline.SetTextureSrc(1, Program.Instance.PrePassRenderer.OpaquePrePassData.NormalTextureForSampling, _textureSystem.SamplerPointClamp, 
                                            VkDescriptorType.CombinedImageSampler, VkImageLayout.ShaderReadOnlyOptimal);

        // Three dynamic blocks at bindings 2 to 4. Their offsets must be bound in binding order
        // (settings, light data, shadow data), as DispatchComputePasses does.
        _lightPrePassPipeline.SetTransientBuffer(2, _transientBuffer, settingsStride, VkDescriptorType.StorageBufferDynamic);
        _lightPrePassPipeline.SetTransientBuffer(3, _transientBuffer, lightStride, VkDescriptorType.StorageBufferDynamic);
        _lightPrePassPipeline.SetTransientBuffer(4, _transientBuffer, shadowStride, VkDescriptorType.StorageBufferDynamic);
        _lightPrePassPipeline.SetBuffer<uint>(5, _coarseListBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _lightPrePassPipeline.SetBuffer<uint>(6, _fineListBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        
        // Irradiance outputs are written as storage images in the general layout.
        _lightPrePassPipeline.SetTexture(7, _diffuseIrradianceImage.ImageView, default, VkDescriptorType.StorageImage, VkImageLayout.General);
        _lightPrePassPipeline.SetTexture(8, _specularIrradianceImage.ImageView, default, VkDescriptorType.StorageImage, VkImageLayout.General);
        _lightPrePassPipeline.CreateLayoutsAndSets(_renderSystem.Globals.DescriptorPool);
        _lightPrePassPipeline.RecreatePipeline(_renderSystem.DeviceContext.RenderContext);

        // Shares the depth input, the settings block and both light lists with the pre pass, and
        // accumulates counters into _evalStatsBuffer at binding 4.
        _evalStatsPipeline = new SimpleComputePipeline(device);
        Utils.SetShaderFromMod(_evalStatsPipeline, device, "LightEvalStats");
        _evalStatsPipeline.SetTextureSrc(0, Program.Instance.PrePassRenderer.OpaquePrePassData.DepthTextureForSampling, _textureSystem.SamplerPointClamp,
                                         VkDescriptorType.CombinedImageSampler, VkImageLayout.DepthStencilReadOnlyOptimal);
        _evalStatsPipeline.SetTransientBuffer(1, _transientBuffer, settingsStride, VkDescriptorType.StorageBufferDynamic);
        _evalStatsPipeline.SetBuffer<uint>(2, _coarseListBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _evalStatsPipeline.SetBuffer<uint>(3, _fineListBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _evalStatsPipeline.SetBuffer<uint>(4, _evalStatsBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _evalStatsPipeline.CreateLayoutsAndSets(_renderSystem.Globals.DescriptorPool);
        _evalStatsPipeline.RecreatePipeline(_renderSystem.DeviceContext.RenderContext);

        // Diffuse and specular irradiance, sampled in fragment shaders.
        Span<VkDescriptorSetLayoutBinding> bindings = stackalloc VkDescriptorSetLayoutBinding[2];
        // Both bindings are combined image samplers for the fragment stage: 0 is diffuse and 1 is
        // specular, matching UpdateLightPrePassSamplingDescriptors.
        for (var i = 0; i < 2; i++)
            bindings[i] = new VkDescriptorSetLayoutBinding
            {
                Binding = i,
                DescriptorType = VkDescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                StageFlags = VkShaderStageFlags.Fragment,
            };

        DescriptorSetLayout = device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo { Bindings = bindings });
        DescriptorSet = device.AllocateDescriptorSet(_renderSystem.Globals.DescriptorPool, DescriptorSetLayout);
        // The irradiance images were created above, so the main set can be written now.
        UpdateLightPrePassSamplingDescriptors();

        // The dummy image must exist before the secondary set is written. Creating it records no
        // clear; EnsureDummyIrradianceCleared does that later on a command buffer.
        CreateDummyIrradianceImages();
        
        // Allocated with the same layout as the main set, which is why
        // SecondaryDescriptorSetLayout returns that layout.
        SecondaryDescriptorSet = device.AllocateDescriptorSet(_renderSystem.Globals.DescriptorPool, DescriptorSetLayout);
        UpdateSecondaryDescriptorSet();
    }

    #region Cluster build resources

    /// <summary>
    /// Number of tiles and aggregate cluster counts for the given extent, used for sizing the cluster buffers.
    /// </summary>
    private static void ComputeClusterBudget(
        VkExtent2D inExtent,
        out int outCoarseClusters, out int outFineClusters, out int outFineTiles, out int outCoarseTiles)
    {
        // Ceiling division, so partial edge tiles count. At 1920x1080 this gives 8x5 coarse tiles
        // and 60x34 fine tiles.
        var coarseTilesX = (inExtent.Width + COARSE_TILE_SIZE - 1) / COARSE_TILE_SIZE;
        var coarseTilesY = (inExtent.Height + COARSE_TILE_SIZE - 1) / COARSE_TILE_SIZE;
        var fineTilesX = (inExtent.Width + FINE_TILE_SIZE - 1) / FINE_TILE_SIZE;
        var fineTilesY = (inExtent.Height + FINE_TILE_SIZE - 1) / FINE_TILE_SIZE;

        // Every tile has Z_BIN_COUNT depth slices: 40 coarse tiles give 960 clusters and 2040 fine
        // tiles give 48960.
        outCoarseClusters = coarseTilesX * coarseTilesY * Z_BIN_COUNT;
        outFineClusters = fineTilesX * fineTilesY * Z_BIN_COUNT;

        // Tile mask entries are per tile.
        outFineTiles = fineTilesX * fineTilesY;
        outCoarseTiles = coarseTilesX * coarseTilesY;
    }

    /// <summary>
    /// Allocates all buffers needed by the cluster compute passes at the specified extent.
    /// </summary>
    private void CreateClusterBuffers(VkExtent2D inExtent)
    {
        var device = _renderSystem.DeviceContext.Device;
        var allocator = _renderSystem.DeviceContext.Allocator;
        // Stores the budget in the _built* fields, which size the buffers here and later bound the
        // compaction and resolve passes.
        ComputeClusterBudget(inExtent, out _builtCoarseClusters, out _builtFineClusters, out _builtFineTiles, out _builtCoarseTiles);

        _builtCoarsePoolSize = _builtCoarseClusters * COARSE_CANDIDATES_PER_CLUSTER;
        // Skips the three fine raster arguments plus one uint per fine tile; the resolve worklist
        // starts after the three resolve arguments.
        _fineResolveDispatchOffset = (3 + _builtFineTiles);
        _fineResolveListOffset = _fineResolveDispatchOffset + (3);

        // Storage buffer is never persistently mapped like the transient buffer is.
        _tileDepthBuffer = CreateDeviceBuffer(allocator, device, ByteSize.Of<float>(_builtFineTiles * 2), "ClusteredLightSystem.TileDepth"u8);
        _tileZMaskBuffer = CreateDeviceBuffer(allocator, device, ByteSize.Of<uint>(_builtFineTiles), "ClusteredLightSystem.TileZMask"u8);
        // Both mask buffers reserve the largest stride (33 uints) per tile, so any light count up
        // to MAX_LIGHT_COUNT fits without reallocating.
        _coarseTileMaskBuffer = CreateDeviceBuffer(allocator, device, ByteSize.Of<uint>(_builtCoarseTiles * MAX_BF_STORAGE_STRIDE), "ClusteredLightSystem.CoarseTileMask"u8);
        _fineTileMaskBuffer = CreateDeviceBuffer(allocator, device, ByteSize.Of<uint>(_builtFineTiles * MAX_BF_STORAGE_STRIDE), "ClusteredLightSystem.FineTileMask"u8);
        // Four header uints per cluster, one shared counter, then the candidate pool. At 960
        // coarse clusters that is 3840 + 1 + 122880 uints.
        _coarseListBuffer = CreateDeviceBuffer(allocator, device, ByteSize.Of<uint>(_builtCoarseClusters * 4 + 1 + _builtCoarsePoolSize), "ClusteredLightSystem.CoarseList"u8);
        // Same header layout as the coarse list, followed by a fixed pool of
        // FINE_RESOLVE_POOL_SIZE indices shared by all fine clusters.
        _fineListBuffer = CreateDeviceBuffer(allocator, device, ByteSize.Of<uint>(_builtFineClusters * 4 + 1 + FINE_RESOLVE_POOL_SIZE), "ClusteredLightSystem.FineList"u8);
        
        // Needs IndirectBuffer for the two indirect dispatches, TransferDst for the argument fills
        // and TransferSrc for the readback copy.
        _fineDispatchBuffer = allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "ClusteredLightSystem.FineDispatch",
            BufferSize = ByteSize.Of<uint>(_fineResolveListOffset + _builtFineClusters),
            BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.IndirectBuffer | VkBufferUsageFlags.TransferDst | VkBufferUsageFlags.TransferSrc,
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
        });
    }

    /// <summary>
    /// Destroys and recreates all cluster buffers for a new extent, then rebinds them.
    /// </summary>
    private void ResizeClusterBuffers(VkExtent2D inExtent)
    {
        // Every extent-sized buffer is released before it is reallocated. Passes that still hold
        // descriptors to the old buffers must be rebound, which RebindClusterBuffers and Rebuild
        // do.
        _tileDepthBuffer.Dispose();
        _tileZMaskBuffer.Dispose();
        _coarseTileMaskBuffer.Dispose();
        _fineTileMaskBuffer.Dispose();
        _coarseListBuffer.Dispose();
        _fineListBuffer.Dispose();
        _fineDispatchBuffer.Dispose();

        // Allocation has to come first so the rebinding below picks up the new handles.
        CreateClusterBuffers(inExtent);
        RebindClusterBuffers();
    }

    /// <summary>
    /// Points the pipeline bindings at the newly created buffers after a resize.
    /// </summary>
    private void RebindClusterBuffers()
    {
        // Only the buffer bindings change here. Rebuild then recreates the descriptor sets so the
        // bound handles take effect.
        _depthDownsamplePipeline.SetBuffer<float>(1, _tileDepthBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _depthDownsamplePipeline.SetBuffer<uint>(2, _tileZMaskBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _coarseRasterPipeline.SetBuffer<uint>(1, _coarseTileMaskBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _coarseRasterPipeline.SetBuffer<float>(2, _tileDepthBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _coarseRasterPipeline.SetBuffer<uint>(3, _tileZMaskBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _fineRasterCompactPipeline.SetBuffer<uint>(0, _coarseTileMaskBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _fineRasterCompactPipeline.SetBuffer<uint>(1, _fineDispatchBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _fineRasterCompactPipeline.SetBuffer<float>(2, _tileDepthBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _fineRasterCompactPipeline.SetBuffer<uint>(3, _fineTileMaskBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _fineRasterPipeline.SetBuffer<uint>(1, _coarseTileMaskBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _fineRasterPipeline.SetBuffer<uint>(2, _fineTileMaskBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _fineRasterPipeline.SetBuffer<float>(3, _tileDepthBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _fineRasterPipeline.SetBuffer<uint>(4, _fineDispatchBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _fineRasterPipeline.SetBuffer<uint>(5, _tileZMaskBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _bitfieldResolvePipeline.SetBuffer<uint>(0, _coarseTileMaskBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _bitfieldResolvePipeline.SetBuffer<uint>(1, _fineTileMaskBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _bitfieldResolvePipeline.SetBuffer<uint>(2, _coarseListBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _bitfieldResolvePipeline.SetBuffer<uint>(3, _fineListBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _bitfieldResolvePipeline.SetBuffer<uint>(4, _fineDispatchBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _lightPrePassPipeline.SetBuffer<uint>(5, _coarseListBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _lightPrePassPipeline.SetBuffer<uint>(6, _fineListBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _evalStatsPipeline.SetBuffer<uint>(2, _coarseListBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _evalStatsPipeline.SetBuffer<uint>(3, _fineListBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
    }

    /// <summary>
    /// A single region of device local storage.
    /// </summary>
    public static BufferEx CreateDeviceBuffer(IBufferAllocator inAllocator, Device inDevice, ByteSize inSize, ReadOnlySpan<byte> inName) => 
        inAllocator.CreateBuffer(new BufferEx.CreateInfo
       {
           Name = System.Text.Encoding.UTF8.GetString(inName),
           BufferSize = inSize,
           BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.TransferDst,
           AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
       });

    #endregion

    #region Irradiance

    /// <summary>
    /// Creates the full resolution diffuse and specular irradiance storage images written by the light pre pass.
    /// </summary>
    private void CreateLightPrePassImages()
    {
        // Both images match the renderer extent, the same size Rebuild later passes to
        // RenderImage.Rebuild.
        var renderer = Program.GetRenderer();
        var hdrExtent = renderer.Extent;

        _diffuseIrradianceImage = RenderImage.CreateColorStorage(renderer, "LightPrePass.DiffuseIrradiance",
                                                                 new VkExtent2D(hdrExtent.Width,
                                                                                   hdrExtent.Height),
                                                                 IRRADIANCE_FORMAT);

        _specularIrradianceImage = RenderImage.CreateColorStorage(renderer, "LightPrePass.SpecularIrradiance",
                                                                  new VkExtent2D(hdrExtent.Width,
                                                                                    hdrExtent.Height),
                                                                  IRRADIANCE_FORMAT);
    }

    /// <summary>
    /// Storage writes to the irradiance format need the shader storage image extended formats feature;
    /// logs an error when the device lacks it.
    /// </summary>
    private void VerifyIrradianceFormatSupport()
    {
        // B10G11R11 isn't in the base set of storage image formats, so the extended-formats
        // feature decides whether the pre pass can write it.
        if (!_renderSystem.DeviceContext.GetFeatures().ShaderStorageImageExtendedFormats)
            Log.Error($"ShaderStorageImageExtendedFormats is unsupported, so the light pre-pass cannot write " +
                      $"{IRRADIANCE_FORMAT}. Punctual lighting will be wrong on this device.");
    }

    /// <summary>
    /// Idempotent creation of the ImGui textures for the irradiance debug view.
    /// </summary>
    private void CreateIrradianceImGuiTextures()
    {
        // A texture is added only while its ID is Invalid, so calling this every frame while the
        // debug pane is open registers each image once.
        if (_imguiDiffuseIrradiance._TexID == ImTextureID.Invalid)
            _imguiDiffuseIrradiance = ImGuiBackend.Vulkan.AddTexture(
                Program.LinearClampedSampler,
                _diffuseIrradianceImage.ImageView,
                VkImageLayout.ShaderReadOnlyOptimal);
        if (_imguiSpecularIrradiance._TexID == ImTextureID.Invalid)
            _imguiSpecularIrradiance = ImGuiBackend.Vulkan.AddTexture(
                Program.LinearClampedSampler,
                _specularIrradianceImage.ImageView,
                VkImageLayout.ShaderReadOnlyOptimal);
    }

    private void DestroyIrradianceImGuiTextures()
    {
        // Setting the ID back to Invalid lets CreateIrradianceImGuiTextures re-add the texture for
        // a rebuilt image.
        if (_imguiDiffuseIrradiance._TexID != ImTextureID.Invalid)
        {
            ImGuiBackend.Vulkan.RemoveTexture(_imguiDiffuseIrradiance);
            _imguiDiffuseIrradiance._TexID = ImTextureID.Invalid;
        }

        if (_imguiSpecularIrradiance._TexID != ImTextureID.Invalid)
        {
            ImGuiBackend.Vulkan.RemoveTexture(_imguiSpecularIrradiance);
            _imguiSpecularIrradiance._TexID = ImTextureID.Invalid;
        }
    }

    /// <summary>
    /// Binds the irradiance images for sampling in the shared descriptor set.
    /// </summary>
    private unsafe void UpdateLightPrePassSamplingDescriptors()
    {
        // Writes binding 0 (diffuse) and binding 1 (specular) of the main set; Rebuild calls it
        // again after recreating the images.
        var device = _renderSystem.DeviceContext.Device;
        VkDescriptorImageInfo diffuse = new()
        {
            ImageView = _diffuseIrradianceImage.ImageView,
            Sampler = _textureSystem.SamplerPointClamp,
            ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
        };
        VkDescriptorImageInfo specular = new()
        {
            ImageView = _specularIrradianceImage.ImageView,
            Sampler = _textureSystem.SamplerPointClamp,
            ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
        };
        // The writes point at the stack locals above, which remain valid until
        // UpdateDescriptorSets returns.
        Span<VkWriteDescriptorSet> writes = stackalloc VkWriteDescriptorSet[2];
        writes[0] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.CombinedImageSampler,
            DstBinding = 0,
            DescriptorCount = 1,
            DstSet = DescriptorSet,
            ImageInfo = &diffuse,
            TexelBufferView = null,
            BufferInfo = null,
        };
        writes[1] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.CombinedImageSampler,
            DstBinding = 1,
            DescriptorCount = 1,
            DstSet = DescriptorSet,
            ImageInfo = &specular,
        };
        // Both descriptors are written in one call, so the set never has just one of the new
        // images.
        device.UpdateDescriptorSets(writes);
    }

    /// <summary>
    /// Creates the 1x1 dummy irradiance image bound by the secondary descriptor set.
    /// </summary>
    private void CreateDummyIrradianceImages()
    {
        var renderer = Program.GetRenderer();

        // A 1x1 image in the same format as the real irradiance, so shaders bound to the secondary
        // set see identical descriptor types.
        _dummyIrradianceImage = new RenderImage(new RenderImageCreateInfo
        {
            Name = "LightPrePass.DummyIrradiance",
            Device = renderer.Device,
            Allocator = renderer.Allocator,
            Width = 1,
            Height = 1,
            Format = IRRADIANCE_FORMAT,
            Usage = default
        });
        // A new image starts uncleared, so the next EnsureDummyIrradianceCleared call records the
        // clear.
        _dummyIrradianceCleared = false;
    }

    private bool _dummyIrradianceCleared;

    /// <summary>
    /// Ensures the dummy irradiance image has been transitioned and cleared to deterministic zero values.
    /// Must be called on the main command buffer before any secondary pre pass that binds the dummy descriptor set reads it.
    /// Safe to call repeatedly, only the first call issues gpu commands.
    /// </summary>
    public void EnsureDummyIrradianceCleared(CommandBuffer inCmdBuffer)
    {
        // After the first recorded clear the image stays in its sampled layout, so later calls
        // return without issuing GPU commands.
        if (_dummyIrradianceCleared)
            return;

        ClearIrradianceImage(inCmdBuffer, _dummyIrradianceImage);
        _dummyIrradianceCleared = true;
    }

    /// <summary>
    /// Binds the dummy irradiance image to both bindings, paired with the same sampler used by the main set.
    /// </summary>
    private unsafe void UpdateSecondaryDescriptorSet()
    {
        // Both bindings reference the same dummy image, which keeps the layout identical to the
        // main set while sampling zeros.
        var device = _renderSystem.DeviceContext.Device;
        VkDescriptorImageInfo dummy = new()
        {
            ImageView = _dummyIrradianceImage.ImageView,
            Sampler = _textureSystem.SamplerPointClamp,
            ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
        };
        Span<VkWriteDescriptorSet> writes = stackalloc VkWriteDescriptorSet[2];
        writes[0] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.CombinedImageSampler,
            DstBinding = 0,
            DescriptorCount = 1,
            DstSet = SecondaryDescriptorSet,
            ImageInfo = &dummy,
            TexelBufferView = null,
            BufferInfo = null,
        };
        writes[1] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.CombinedImageSampler,
            DstBinding = 1,
            DescriptorCount = 1,
            DstSet = SecondaryDescriptorSet,
            ImageInfo = &dummy,
            TexelBufferView = null,
            BufferInfo = null,
        };
        device.UpdateDescriptorSets(writes);
    }

    #endregion

    public void BindSecondaryDescriptorSet(CommandBuffer inCmdBuffer, VkPipelineLayout inLayout, int inBinding)
    {
        // Bound at the graphics bind point, like BindDescriptorSet, but with the dummy image set.
        inCmdBuffer.BindDescriptorSet(VkPipelineBindPoint.Graphics, inLayout, inBinding, SecondaryDescriptorSet);
    }

    public void Dispose()
    {
        // Release order: ImGui textures before their images, descriptor sets before their
        // pipelines and pool-backed layouts, and mapped readbacks before their buffers.
        var device = _renderSystem.DeviceContext.Device;
        var descriptorPool = _renderSystem.Globals.DescriptorPool;
        
        // The ImGui backend holds references to the irradiance image views, so those textures are
        // removed before the images are disposed.
        DestroyIrradianceImGuiTextures();
        ShadowMap.Dispose();
        _lightCollection.Dispose();
        foreach (NativeList<Light> forwardLightCollection in _forwardLightCollections) forwardLightCollection.Dispose();
        _sortedLightInstances.Dispose();
        _acceptedLights.Dispose();
        _shaderLightData.Dispose();

        // Each pipeline's descriptor set goes back to the shared pool before the pipeline object
        // is disposed.
        _depthDownsamplePipeline.FreeDescriptorSet(descriptorPool);
        _coarseRasterPipeline.FreeDescriptorSet(descriptorPool);
        _fineRasterCompactPipeline.FreeDescriptorSet(descriptorPool);
        _fineRasterPipeline.FreeDescriptorSet(descriptorPool);
        _bitfieldResolvePipeline.FreeDescriptorSet(descriptorPool);
        _lightPrePassPipeline.FreeDescriptorSet(descriptorPool);
        _evalStatsPipeline.FreeDescriptorSet(descriptorPool);

        _depthDownsamplePipeline.Dispose();
        _coarseRasterPipeline.Dispose();
        _fineRasterCompactPipeline.Dispose();
        _fineRasterPipeline.Dispose();
        _bitfieldResolvePipeline.Dispose();
        _lightPrePassPipeline.Dispose();
        _evalStatsPipeline.Dispose();

        _diffuseIrradianceImage.Dispose();
        _specularIrradianceImage.Dispose();

        // Skipped when the handle is null; both sets come from the global pool and are returned to
        // it here.
        if (DescriptorSet.IsNotNull())
            device.FreeDescriptorSets(descriptorPool, [DescriptorSet]);
        if (SecondaryDescriptorSet.IsNotNull())
            device.FreeDescriptorSets(descriptorPool, [SecondaryDescriptorSet]);
        _dummyIrradianceImage.Dispose();
        DescriptorSetLayout.Dispose();
        _transientBuffer.Dispose();

        _tileDepthBuffer.Dispose();
        _tileZMaskBuffer.Dispose();
        _coarseTileMaskBuffer.Dispose();
        _fineTileMaskBuffer.Dispose();
        _coarseListBuffer.Dispose();
        _fineListBuffer.Dispose();
        _fineDispatchBuffer.Dispose();
        _evalStatsBuffer.Dispose();
        // Every frame slot has both a fine dispatch readback and an eval stats readback; each
        // mapping is disposed before its buffer.
        for (var i = 0; i < _framesInFlight; i++)
        {
            _fineDispatchReadbackMapped[i].Dispose();
            _fineDispatchReadbackBuffers[i].Dispose();
            _evalStatsReadbackMapped[i].Dispose();
            _evalStatsReadbackBuffers[i].Dispose();
        }
    }

    public void Rebuild()
    {
        // Reallocates everything sized by the extent, adjusts shadow resources to the current
        // settings, then rebinds the pre-pass depth and normal inputs and the irradiance outputs.
        var extent = Program.GetRenderer().Extent;
        // Must come first: the descriptor sets recreated at the end pick up the new buffers that
        // RebindClusterBuffers attached.
        ResizeClusterBuffers(extent);
        // Does nothing unless a shadow setting changed since the last build.
        RebuildShadowResources();

        // The ImGui textures reference the old images; they are recreated on demand.
        DestroyIrradianceImGuiTextures();
        // The images are rebuilt in place at the new extent and are not cleared by this.
        _diffuseIrradianceImage.Rebuild(extent.Width, extent.Height);
        _specularIrradianceImage.Rebuild(extent.Width, extent.Height);
        // The rebuilt images hold no cleared content, so the next no-light frame has to clear them
        // again.
        _irradianceCleared = false;

        // The pre-pass depth and normal targets may have been recreated at the new extent, so each
        // pass that samples them is pointed at the current textures.
        _depthDownsamplePipeline.SetTextureSrc(0, Program.Instance.PrePassRenderer.OpaquePrePassData.DepthTextureForSampling, _textureSystem.SamplerPointClamp,
                                               VkDescriptorType.CombinedImageSampler, VkImageLayout.DepthStencilReadOnlyOptimal);
        _lightPrePassPipeline.SetTextureSrc(0, Program.Instance.PrePassRenderer.OpaquePrePassData.DepthTextureForSampling, _textureSystem.SamplerPointClamp,
                                           VkDescriptorType.CombinedImageSampler, VkImageLayout.DepthStencilReadOnlyOptimal);
        _lightPrePassPipeline.SetTextureSrc(1, Program.Instance.PrePassRenderer.OpaquePrePassData.NormalTextureForSampling, _textureSystem.SamplerPointClamp,
                                           VkDescriptorType.CombinedImageSampler, VkImageLayout.ShaderReadOnlyOptimal);

        _lightPrePassPipeline.SetTexture(7, _diffuseIrradianceImage.ImageView, default, VkDescriptorType.StorageImage, VkImageLayout.General);
        _lightPrePassPipeline.SetTexture(8, _specularIrradianceImage.ImageView, default, VkDescriptorType.StorageImage, VkImageLayout.General);
        _evalStatsPipeline.SetTextureSrc(0, Program.Instance.PrePassRenderer.OpaquePrePassData.DepthTextureForSampling, _textureSystem.SamplerPointClamp,
                                        VkDescriptorType.CombinedImageSampler, VkImageLayout.DepthStencilReadOnlyOptimal);

        var renderContext = _renderSystem.DeviceContext.RenderContext;
        var pool = _renderSystem.Globals.DescriptorPool;
        // These three passes also had texture bindings replaced, so both their pipelines and their
        // descriptor sets are recreated.
        _depthDownsamplePipeline.RecreatePipelineAndSets(renderContext, pool);
        _lightPrePassPipeline.RecreatePipelineAndSets(renderContext, pool);
        _evalStatsPipeline.RecreatePipelineAndSets(renderContext, pool);
        // The four buffer-only passes changed just their buffer bindings, so recreating their
        // descriptor sets is enough.
        _coarseRasterPipeline.RecreateDescriptorSet(pool);
        _fineRasterCompactPipeline.RecreateDescriptorSet(pool);
        _fineRasterPipeline.RecreateDescriptorSet(pool);
        _bitfieldResolvePipeline.RecreateDescriptorSet(pool);

        // The main lit-pass set still references the old image views until this rewrite.
        UpdateLightPrePassSamplingDescriptors();
    }

    /// <summary>
    /// Recreate underlying shadow Vulkan resources only when one of the graphics settings
    /// the atlas was built with has changed. Otherwise this is a no-op.
    /// </summary>
    public void RebuildShadowResources()
    {
        // The desired state uses the same rules as the constructor: a map size of 1 and 0 slots
        // when shadows are off, and slots capped at MAX_SHADOW_SLOTS.
        var shadowEnabled = EnableShadows;
        var shadowMapSize = shadowEnabled ? GameSettings.GetLightSystemShadowMapSize() : (ushort)1;
        var shadowSlotCount = shadowEnabled ? int.Min(GameSettings.GetLightSystemShadowSlots(), MAX_SHADOW_SLOTS) : 0;

        // All three settings match what was built, so no resources change.
        if (shadowEnabled == _builtShadowsEnabled
            && shadowMapSize == _builtShadowMapSize
            && shadowSlotCount == _builtShadowSlots)
            return;

        // The atlas only has to be replaced when shadows are toggled or the map size changes; a
        // slot count change alone reuses the atlas.
        var atlasChanged = shadowEnabled != _builtShadowsEnabled || (shadowMapSize != _builtShadowMapSize);
        // Arrays keep at least one element, as in the constructor. Disabled shadows give 0 slots
        // but arrays of length 1.
        var arrayLength = int.Max(shadowSlotCount, 1);

        // Snapshot registered casters to re register them with the rebuilt atlas.
        var casters = ShadowMap.ShadowCasterProviders;

        // A replaced map starts with no providers. Each one is re-registered, and
        // SuperMeshShadowCasterProvider instances first resize their buckets to the new slot
        // count.
        if (atlasChanged)
        {
            ShadowMap.Dispose();
            ShadowMap = new LightSystemShadowMap(_renderSystem, _textureSystem, (uint)arrayLength, shadowMapSize);

            foreach (var caster in casters)
            {
                if (caster is SuperMeshShadowCasterProvider superBucket)
                    superBucket.RebuildBuckets(arrayLength);
                ShadowMap.RegisterShadowCasterProvider(caster);
            }

            // The settings block carries the atlas size, texel size and bindless handle, so they
            // must follow the new map before the next upload.
            _settings.AtlasSize = ShadowMap.AtlasSize;
            _settings.AtlasTexelSize = 1f / ShadowMap.AtlasSize;
            _settings.TextureHandle = ShadowMap.TextureHandle;
        }
        else
        {
            // Same atlas, new slot count: providers resize their buckets and the map rebuilds its
            // slots in place.
            foreach (var caster in casters)
            {
                if(caster is SuperMeshShadowCasterProvider superBucket)
                    superBucket.RebuildBuckets(arrayLength);
            }
            ShadowMap.RebuildSlots((uint)arrayLength);
        }

        // Always sized to at least one slot.
        _shadowData = new LightShadowData[arrayLength];
        // Fresh arrays match the new slot count, and shadow data is refilled on the next pack.
        _shadowCastingLights = new Light[arrayLength];

        // The new state is recorded so the next call compares against it.
        MaxShadowCasters = shadowSlotCount;
        _builtShadowsEnabled = shadowEnabled;
        _builtShadowMapSize = shadowMapSize;
        _builtShadowSlots = shadowSlotCount;
    }

    #region Cluster Building Loop

    /// <summary>
    /// Adds one light for one viewport. Every viewport whose mode isn't None gets it in its forward
    /// list, but only the main viewport in a non-Forward mode also feeds the clustered collection.
    /// </summary>
    public void CreateLightInstance(Light inLight, Viewport inViewport)
    {
        // Lights with a near-zero range are dropped before any list is touched.
        if (MathEx.IsNearlyZero(inLight.Range))  
            return;

        if (inViewport.LightMode == ViewportLightMode.None)
            return;

        // The forward list is filled even for clustered viewports, since WriteForwardLights uses
        // it there with GROUND_FORWARD_LIGHT_LIMIT.
        var forwardLightCollection = _forwardLightCollections[inViewport.Index];
        if ((int)forwardLightCollection.Count < MAX_FORWARD_CANDIDATES)
            forwardLightCollection.Add(inLight);

        // Forward-mode viewports stop here and never reach the clustered collection.
        if (inViewport.LightMode == ViewportLightMode.Forward)
            return;

        // Only the main viewport feeds the clustered path.
        if (!ReferenceEquals(inViewport, Program.MainViewport))
            return;
        // Lights past MaxLights are dropped silently, and the point and spot counters only count
        // accepted lights.
        if ((int)_lightCollection.Count >= MaxLights)
            return;
        _lightCollection.Add(inLight);
        // Only point and spot types are counted; any other type is stored but not counted.
        switch (inLight.Type)
        {
            case ELightType.Point:
                _pointLightCount++;
                break;
            case ELightType.Spot:
                _spotLightCount++;
                break;
        }
    }

    /// <summary>
    /// Empties the clustered and forward collections and the packed light data. Shadow data and
    /// z-bin ranges are left as they are until the next SortAndPackLights rebuilds them.
    /// </summary>
    public void ClearLights()
    {
        _pointLightCount = 0;
        _spotLightCount = 0;
        _shaderLightData.Clear();
        _lightCollection.Clear();
        foreach(NativeList<Light> forwardLightCollection in _forwardLightCollections)
            forwardLightCollection.Clear();
    }

    /// <summary>
    /// Picks up to maxLights of the viewport's forward lights by influence and packs them into the
    /// uniform block in descending influence order. ForwardLightCount tells shaders how many slots
    /// are valid.
    /// </summary>
    public void WriteForwardLights(Viewport inViewport, ref UboLightingData outLightingData)
    {
        if (inViewport.LightMode == ViewportLightMode.None)
        {
            outLightingData.ForwardLightCount = 0;
            return;
        }

        var collection = _forwardLightCollections[inViewport.Index].AsSpan();
        // In Forward mode the budget is split by pixel count: 640x480 gives 2,000,000 / 307,200 =
        // 6 lights, 1920x1080 gives 0 and is clamped to 1, and 256x256 gives 30 and is clamped to
        // 16.
        var maxLights = inViewport.LightMode == ViewportLightMode.Forward
            ? int.Clamp(FORWARD_LIGHT_EVAL_BUDGET / int.Max(inViewport.Width * inViewport.Height, 1), 1, 16)
            : GROUND_FORWARD_LIGHT_LIMIT;

        // Keep the most influential lights, sorted by descending influence.
        var candidateCount = 0;
        for (var i = 0; i < collection.Length; i++)
        {
            ref var light = ref collection[i];
            // The same filters as BuildSortedLightList: no range, no intensity, or a spot with no
            // cone contributes nothing.
            if (light.Range <= 0.0f || light.Intensity <= 0.0f)
                continue;
            if (light.Type == ELightType.Spot && light.OuterAngle <= 0.0f)
                continue;
            // Position is used as relative to the camera, since its length stands for camera
            // distance. The squared distance is floored at 0.01 so a light at the camera doesn't
            // divide by zero.
            var distSq = (float)light.Position.LengthSquared();
            var influence = light.Intensity * light.Range * light.Range / MathF.Max(distSq, 0.01f);
            // Once the list is full, a light that is no stronger than the current weakest one is
            // skipped.
            if (candidateCount == maxLights && influence <= _forwardCandidates[maxLights - 1].Influence)
                continue;
            // Insertion sort into a fixed-size array. Starting at the last slot when full makes
            // the weakest entry the one overwritten. With maxLights 3, influences 5, 2, 8 give [8,
            // 5, 2], and a later 6 shifts 5 down to give [8, 6, 5], evicting 2.
            var slot = int.Min(candidateCount, maxLights - 1);
            while (slot > 0 && _forwardCandidates[slot - 1].Influence < influence)
            {
                _forwardCandidates[slot] = _forwardCandidates[slot - 1];
                slot--;
            }

            _forwardCandidates[slot] = new ForwardLightCandidate(i, influence);
            // The count grows until it reaches maxLights and then stays there while stronger
            // lights replace weaker ones.
            candidateCount = int.Min(candidateCount + 1, maxLights);
        }

        // Slot i gets the i-th strongest light, so the uniform arrays are ordered by descending
        // influence.
        for (var i = 0; i < candidateCount; i++)
            PackForwardLight(collection[_forwardCandidates[i].Index], i, ref outLightingData);
        
        outLightingData.ForwardLightCount = candidateCount;
    }

    /// <summary>
    /// Pre-computes the spot falloff as a scale and offset so the shaders only need a multiply-add and saturate per fragment.
    /// </summary>
    private static void PackForwardLight(in Light inLight, int inSlot, ref UboLightingData outLightingData)
    {
        // Point lights get a scale of 0 and an offset of 1, so the multiply-add gives 1 for any
        // direction; UnitZ just fills the unused direction.
        var isSpot = inLight.Type == ELightType.Spot;
        var direction = isSpot ? float3.Pack(inLight.Direction) : float3.UnitZ;
        var spotScale = 0.0f;
        var spotOffset = 1.0f;
        if (isSpot)
        {
            var cosOuter = MathF.Cos(inLight.OuterAngle);
            var cosInner = MathF.Cos(inLight.InnerAngle);
            // Falloff is saturate(cosAngle * scale + offset) = (cosAngle - cosOuter) / (cosInner -
            // cosOuter). For outer 45° and inner 30°, the difference is 0.866 - 0.707 = 0.159, so
            // scale ≈ 6.29 and offset ≈ -4.45, giving 1 at the inner edge and 0 at the outer edge.
            spotScale = 1.0f / MathF.Max(cosInner - cosOuter, SPOT_DENOM_EPSILON);
            spotOffset = -cosOuter * spotScale;
        }

        // The three float4 arrays share one slot index: position with range, color times intensity
        // with spot offset, and direction with spot scale.
        outLightingData.ForwardLightPositionRange[inSlot] = new float4(float3.Pack(inLight.Position), inLight.Range);
        outLightingData.ForwardLightColorSpotOffset[inSlot] = new float4(inLight.Color * inLight.Intensity, spotOffset);
        outLightingData.ForwardLightDirectionSpotScale[inSlot] = new float4(direction, spotScale);
    }

    public void OnFrame(Viewport inViewport, double inDeltaTime)
    {
        Profiler.MainThread.Begin(Profiler.Tag.ClusteredLightSystemOnFrame);
            // Debug lights are moved each frame, but only clustered viewports add them here.
            LightDebug.MovePointLights(inViewport.GetCamera(), inDeltaTime);

            // Debug lights need clustering, forward lights were already added, so skip.
            if (inViewport.LightMode == ViewportLightMode.Clustered)
                LightDebug.AddToLightSystem(this, inViewport);
        Profiler.MainThread.End();
    }

    /// <summary>
    /// No GPU events here, we only compute the tile grid quantities and build packed arrays on the CPU.
    /// </summary>
    public void UpdateRenderResources(Viewport inViewport, int inFrameIndex)
    {
        // Recomputes tile counts for the camera framebuffer, packs the lights, fills the settings
        // and uploads the four transient blocks for this frame slot. Shadow map slots are reset
        // before packing, because PackLightsAndShadows registers casters again.
        var camera = inViewport.GetCamera();
        ShadowMap.ResetForSwapChain(inFrameIndex);
        _timerUpdate.Start();

        // Number of non-overlapping tiles in each dim
        _coarseTilesX = (uint)((camera.FramebufferSize.X + COARSE_TILE_SIZE - 1) / COARSE_TILE_SIZE);
        // Same ceiling division as ComputeClusterBudget, but from the camera framebuffer size
        // instead of the renderer extent.
        _coarseTilesY = (uint)((camera.FramebufferSize.Y + COARSE_TILE_SIZE - 1) / COARSE_TILE_SIZE);
        _coarseTotalClusters = _coarseTilesX * _coarseTilesY * Z_BIN_COUNT;

        _fineTilesX = (uint)((camera.FramebufferSize.X + FINE_TILE_SIZE - 1) / FINE_TILE_SIZE);
        _fineTilesY = (uint)((camera.FramebufferSize.Y + FINE_TILE_SIZE - 1) / FINE_TILE_SIZE);
        _fineTotalClusters = _fineTilesX * _fineTilesY * Z_BIN_COUNT;

        var zNear = camera.NearPlane;
        var zFar = camera.FarPlane;

        // Must run before the settings are filled, since it produces _logZScale and _logZBias and
        // the light count.
        SortAndPackLights(camera, zNear, zFar);
        
        // These fields go into the settings block that the pre pass and eval stats pass read
        // through the settings dynamic offset.
        _settings.FineTilesX = _fineTilesX;
        _settings.FineTilesY = _fineTilesY;
        _settings.ZBinCount = Z_BIN_COUNT;
        _settings.FineTotalClusters = _fineTotalClusters;
        _settings.ZNear = zNear;
        _settings.ZFar = zFar;
        _settings.LogZScale = _logZScale;
        _settings.LogZBias = _logZBias;
        _settings.CoarseTilesX = _coarseTilesX;
        _settings.CoarseTilesY = _coarseTilesY;
        _settings.CoarseTotalClusters = _coarseTotalClusters;
        _settings.ScreenWidth = (uint)camera.FramebufferSize.X;
        _settings.ScreenHeight = (uint)camera.FramebufferSize.Y;
        _settings.HardShadowsOnly = HardShadowsOnly ? 1u : 0u;

        // Per frame: upload 4 blocks and record their dynamic offsets
        _timerUpload.Start();
        // Resets this frame's region before writing; the four writes below must follow in this
        // order to fill the blocks.
        _transientBuffer.ResetForSwapchain(inFrameIndex, _framesInFlight);
        // Each Write returns the offset of its block. These are published as the *DynamicOffset
        // properties and bound as dynamic offsets in DispatchComputePasses.
        _transientBuffer.Write(in _settings, out var settingsDynamicOffset);
        _transientBuffer.Write(_shaderLightData.AsSpan(), out var lightDynOff);
        _transientBuffer.Write(_shadowData.AsSpan(), out var shadowDynOff);
        _transientBuffer.Write(_zBinRanges.AsSpan(), out var zBinDynOff);
        SettingsDynamicOffset = settingsDynamicOffset;
        LightDataDynamicOffset = lightDynOff;
        ShadowDataDynamicOffset = shadowDynOff;
        ZBinRangeDynamicOffset = zBinDynOff;
        _timerUpload.Stop();
        // Only the shadow-casting prefix collected during packing is passed on to PrepareFrame.
        if (EnableShadows)
            ShadowMap.PrepareFrame(_shadowCastingLights.AsSpan(0, _shadowCastingLightCount), inFrameIndex);
        _timerUpdate.Stop();
    }

    /// <summary>
    /// Builds the influence sorted list, derives the cluster depth range from the lit range, packs lights and shadows
    /// in depth order and fills the z-bin ranges.
    /// </summary>
    public void SortAndPackLights(Camera inCamera, float inZNear, float inZFar)
    {
        // All per-frame outputs are cleared first, because the steps below append to them.
        _shaderLightData.Clear();
        _sortedLightInstances.Clear();
        _acceptedLights.Clear();
        _shadowCastingLightCount = 0;

        // Also gathers the lit depth range that the partition step needs, so it must run first.
        BuildSortedLightList();
        // Has to come before BuildZBinRanges, which maps depths through the scale and bias
        // computed here.
        ComputeClusterDepthPartition(inZNear, inZFar);

        // Radix sort by influence
        _timerSort.Start();
        // After sorting, strongest lights come first, so MAX_LIGHT_COUNT acceptance and shadow
        // slot assignment favour them.
        _sorter.Sort(_sortedLightInstances.AsSpan());
        _timerSort.Stop();

        // Pack (and when shadow casting, build the cube map)
        _timerPack.Start();
        // Fills _acceptedLights and _shaderLightData in view-depth order and registers shadow
        // casters.
        PackLightsAndShadows(inCamera);
        _timerPack.Stop();

        // Reads the packed light count, so it has to follow packing.
        ComputeBitfieldGeometry();
        // Reads the depth-sorted _acceptedLights and the cluster depth mapping.
        BuildZBinRanges();
    }

    /// <summary>
    /// Collects the contributing lights with their influence, and tracks the nearest and farthest lit distance
    /// used to bound the cluster depth range.
    /// </summary>
    public void BuildSortedLightList()
    {
        // Starts from an inverted range (near = MaxValue, far = 0), so if no light passes the
        // filters ComputeClusterDepthPartition falls back to its default range.
        _litRangeNear = float.MaxValue;
        _litRangeFar = 0f;
        for (var i = 0; i < Lights.Length; i++)
        {
            // Taken by reference to avoid copying the light; nothing in this method writes to it.
            ref var light = ref Lights[i];
            if (light.Range <= 0f || light.Intensity <= 0f)
            {
                continue;
            }

            if (light.Type == ELightType.Spot)
            {
                if (light.OuterAngle <= 0f)
                    continue;
            }

            var distSq = (float)light.Position.LengthSquared();
            // Influence is intensity times range squared over the squared distance. A light of
            // intensity 2 and range 10 at distance 20 scores 2 * 100 / 400 = 0.5.
            var influence = light.Intensity * light.Range * light.Range / MathF.Max(distSq, 0.01f);

            // Shadow casters are weighted 1.5x, so they rank above otherwise equal lights and
            // claim shadow slots earlier.
            if ((light.Flags & ELightFlags.CastsShadows) != 0)
                influence *= 1.50f;

            var dist = MathF.Sqrt(distSq);
            // The nearest extent can be negative when the camera is inside a light's range;
            // ComputeClusterDepthPartition clamps it up to the near plane.
            _litRangeNear = MathF.Min(_litRangeNear, dist - light.Range);
            _litRangeFar = MathF.Max(_litRangeFar, dist + light.Range);
            // Stores the index into Lights, not a copy of the light; PackLightsAndShadows resolves
            // it later.
            _sortedLightInstances.Add(new LightSortInstance(i, influence));
        }
    }

    /// <summary>
    /// Chooses the depth span that the Z_BIN_COUNT log bins cover and derives the bin mapping. Both
    /// ends are snapped outward to powers of two and clamped to the camera planes.
    /// </summary>
    private void ComputeClusterDepthPartition(float inZNear, float inZFar)
    {
        var lowerZ = inZNear; 
        var upperZ = inZNear * DEFAULT_CLUSTER_RANGE_RATIO;
        // With no contributing light the range stays at near to near *
        // DEFAULT_CLUSTER_RANGE_RATIO; otherwise it is the lit range clamped into the camera
        // planes.
        if (_litRangeFar > _litRangeNear)
        {
            // Example: near 0.1, far 10000, lit range 3 to 50 gives lowerZ = 3 and upperZ = 50
            // before snapping.
            lowerZ = Math.Max(inZNear, Math.Min(_litRangeNear, inZFar));
            upperZ = Math.Min(inZFar, Math.Max(_litRangeFar, lowerZ));
        }

        // Snapping moves 3 down to 2 and 50 up to 64. Neither end may pass the camera planes.
        lowerZ = Math.Max(float.Exp2(MathF.Floor(MathF.Log2(lowerZ))), inZNear);
        upperZ = Math.Min(float.Exp2(MathF.Ceiling(MathF.Log2(upperZ))), inZFar);
        // Keeps the span at least one doubling wide, so the log2 below is never zero or negative.
        upperZ = Math.Max(upperZ, lowerZ * 2f);

        _clusterNear = lowerZ;
        _clusterFar  = upperZ;
        // With 2 to 64 the span is log2(32) = 5 doublings, so the scale is 24 / 5 = 4.8 bins per
        // doubling and the bias is -log2(2) * 4.8 = -4.8, which maps depth 2 to bin 0 and depth 10
        // to bin 11.
        _logZScale = Z_BIN_COUNT / MathF.Log2(upperZ / lowerZ);
        _logZBias = -MathF.Log2(lowerZ) * _logZScale;
    }

    /// <summary>
    /// Sizes the bitfield to the packed light count: one word per 64 lights, two uints per word, plus one trailing uint,
    /// capped at <see cref="MAX_BITFIELD_WORDS_PER_CLUSTER"/> words.
    /// </summary>
    private void ComputeBitfieldGeometry()
    {
        // Floored at one light, so an empty frame still gets a one-word layout.
        var physicalLightCount = int.Max((int)_shaderLightData.Count, 1);
        // Rounds up to whole 64-light words: 100 lights give 2 words, 4 data uints and a stride of
        // 5, and 1024 lights give the cap of 16 words, 32 uints and a stride of 33.
        _bfWords = Math.Min((physicalLightCount + LIGHTS_PER_BITFIELD_WORD - 1) / LIGHTS_PER_BITFIELD_WORD, MAX_BITFIELD_WORDS_PER_CLUSTER);
        _bfDataUints = _bfWords * 2;
        _bfStorageStride = _bfDataUints + 1;
    }

    /// <summary>
    /// Accepts up to <see cref="MAX_LIGHT_COUNT"/> lights in influence order, registers shadow casters with the atlas,
    /// then sorts the accepted lights by view depth and packs them into GPU light data.
    /// </summary>
    public void PackLightsAndShadows(Camera inCamera)
    {
        // Lights are accepted in influence order and registered for shadows, then the accepted set
        // is re-sorted by view depth, and shader data is built in that depth order.
        var defaultTileSize = ShadowMap.DefaultTileSize;
        var cameraForward = inCamera.GetForwardEcl();

        var instances = _sortedLightInstances.AsSpan();
        // Walks the influence-sorted instances, so any acceptance or shadow-slot limit removes the
        // weakest lights.
        for (int i = 0; i < instances.Length; i++)
        {
            var instance = instances[i];
            // Stops once MAX_LIGHT_COUNT lights have been accepted.
            if ((int)_acceptedLights.Count >= MAX_LIGHT_COUNT)
                break;

            ref var light = ref Lights[instance.Index];
            if (EnableShadows)
            {
                // Atlas tiles are sized by the light's angular extent unless the light sets its own tile size.
                var tileSize = light.ShadowTileSize > 0 ? light.ShadowTileSize : ComputeShadowTileSize(light.Position, light.Range, defaultTileSize);

                // The returned index is written into the light through the Lights span, and
                // DrawLightsImGui later reads it for the shadow-casters-only filter. Only a valid
                // index produces shadow data and a shadow-casting entry.
                light.ShadowIndex = ShadowMap.Register(light, tileSize, out var shadowData);
                if (light.ShadowIndex != Light.INVALID_SHADOW_INDEX)
                {
                    _shadowData[light.ShadowIndex] = shadowData;
                    _shadowCastingLights[_shadowCastingLightCount++] = light;
                }
            }
            else
                light.ShadowIndex = Light.INVALID_SHADOW_INDEX;

            // View depth is the light position projected on the camera forward axis, which is the
            // centre depth stored for the depth sort and the z bins.
            var viewZ = (float)double3.Dot(light.Position, cameraForward);
            _acceptedLights.Add(new LightDepthSortInstance(instance.Index, viewZ, light.Range));
        }

        // After this in-place sort, position i in _acceptedLights and in _shaderLightData refer to
        // the same light.
        _depthSorter.Sort(_acceptedLights.AsSpan());
        var sortedLightData = _acceptedLights.AsSpan();
        for (var i = 0; i < sortedLightData.Length; i++)
        {
            var sortedLight = sortedLightData[i];
            // Shader records are built from the current light state, including the ShadowIndex set
            // above.
            _shaderLightData.Add(Lights[sortedLight.Index].CreateLightData(HardShadowsOnly));
        }
    }

    /// <summary>
    /// Since lights are visited in ascending centre depth, the first light touching a bin sets its
    /// Min, and each later one moves its Max. The span therefore can include lights between them
    /// that don't reach the bin.
    /// </summary>
    private void BuildZBinRanges()
    {
        // Min = uint.MaxValue marks a bin that no light has touched yet.
        for (var i = 0; i < Z_BIN_COUNT; i++)
            _zBinRanges[i] = new ZBinRange { MinLightIndex = uint.MaxValue, MaxLightIndex = 0 };

        var light = _acceptedLights.AsSpan();
        for (var lightIndex = 0; lightIndex < light.Length; lightIndex++)
        {
            var view = light[lightIndex];
            var lightTip = view.ViewZ + view.Range;
            // Lights whose far extent is at or behind the camera are skipped and touch no bin.
            if (lightTip <= 0f) continue;
            // The near extent is clamped to _clusterNear. With the 2 to 64 mapping, a light at
            // depth 10 with range 3 spans depths 7 to 13 and bins 8 to 12.
            var minZBin = DepthToZBin(MathF.Max(view.ViewZ - view.Range, _clusterNear));
            var maxZBin = DepthToZBin(lightTip);
            // The loop covers every bin from the near extent to the far extent inclusive; depths
            // outside the cluster span clamp to bin 0 or 23.
            for (var bin = minZBin; bin <= maxZBin; bin++)
            {
                if (_zBinRanges[bin].MinLightIndex == uint.MaxValue)
                    _zBinRanges[bin].MinLightIndex = (uint)lightIndex;
                _zBinRanges[bin].MaxLightIndex = (uint)lightIndex;
            }
        }
    }

    // Maps a linear view depth to its log spaced z bin.
    private int DepthToZBin(float inLinearZ)
    {
        // Log2 is undefined for zero or negative depth, so those depths go to bin 0.
        if (inLinearZ <= 0f) return 0;
        // Out-of-range results are clamped, so depth 64 with a scale of 4.8 and a bias of -4.8
        // yields 24 and is clamped to 23.
        var bin = (int)MathF.Floor(MathF.Log2(inLinearZ) * _logZScale + _logZBias);
        return Math.Clamp(bin, 0, Z_BIN_COUNT - 1);
    }

    /// <summary>
    /// Targets a resolution matching the light's angular extent: a tiny distant lamp gets a small tile,
    /// snapped to 16 texels and clamped between a quarter of the default tile size and the default tile size.
    /// Callers that supply a per-light tile size bypass this entirely.
    /// </summary>
    public uint ComputeShadowTileSize(double3 inLightPos, float inRange, uint inDefaultTileSize)
    {
        float dist = (float)inLightPos.Length();

        // Angular extent in [0, 1]. Shadow footprint is roughly 2x the angular extent in texels.
        var angularSize = Math.Clamp(inRange / Math.Max(dist, 1e-3f), 0f, 1f);
        // Requested texels are twice the default tile size times the angular extent. A light of
        // range 10 at distance 100 with a 512 default asks for 102.4.
        var requestedTexels = 2f * inDefaultTileSize * angularSize;
        // Snap down to a 16 texel multiple with a floor of 16
        var tileSizeHi = Math.Max((uint)MathF.Max(requestedTexels, 16f) / 16u * 16u, 16u);
        // With a default of 512 the floor is 128, so the 102.4 request, snapped down to 96, ends
        // up as 128. A range of 5 at distance 20 gives 256 and a range reaching the camera gives
        // 512. Math.Clamp requires minTile not to exceed the default, which holds for defaults of
        // 16 or more.
        var minTile = Math.Max(inDefaultTileSize / 4u, 16u);
        return Math.Clamp(tileSizeHi, minTile, inDefaultTileSize);
    }

    #endregion

    /// <summary>
    /// With shadows off nothing is rasterised, but the atlas still has to reach a sampleable
    /// layout.
    /// </summary>
    public void RenderShadowPass(CommandBuffer inCmdBuffer, Viewport inViewport, int inFrameIndex)
    {
        // If GameSettings.GetLightSystemShadows() is false, we still need to transition the atlas to shader read only layout.
        if (!EnableShadows)
        {
            ShadowMap.EnsureReadyForSampling(inCmdBuffer);
            
            return;
        }

        using var region = inCmdBuffer.TagRegion(Profiler.GpuTag.LightShadowAtlas);
        _timerShadowRender.Start();
        // Rasterises only the casters registered during the last pack, for this frame index.
        ShadowMap.Render(inCmdBuffer, _shadowCastingLights.AsSpan(0, _shadowCastingLightCount), inFrameIndex);
        _timerShadowRender.Stop();
    }

    /// <summary>
    /// All compute dispatches reside in a single region tagged with clustered light culling; the shadow atlas is a separate
    /// graphics pass.
    /// </summary>
    public void DispatchComputePasses(CommandBuffer inCmdBuffer, Viewport inViewport, int inFrameIndex)
    {
        // Records the clustered culling chain: clears, depth downsample, coarse raster, fine
        // compaction, indirect fine raster, coarse and fine resolve, and the light pre pass. A
        // memory barrier between each pass makes the previous writes visible. With no packed
        // lights it only clears and records the readback.
        using var region = inCmdBuffer.TagRegion(Profiler.GpuTag.LightCulling);
        _timerDispatch.Start();

        // One memory barrier and up to two image barriers are batched at a time; each
        // SubmitAndFlush records them and empties the batch for reuse.
        var batch = new BarrierBatch(stackalloc VkMemoryBarrier2[1], default(Span<VkBufferMemoryBarrier2>), stackalloc VkImageMemoryBarrier2[2]);

        // The readbacks hold values an earlier submit of this frame slot wrote.
        var readbackSlot = inFrameIndex % _framesInFlight;
        // The mapped value is the one the last call with the same slot copied, so the overview
        // shows a count from an earlier submit.
        var dispatchReadback = _fineDispatchReadbackMapped[readbackSlot].AsSpan<uint>();
        // A count of 0 is shown when the mapping is shorter than one uint.
        _activeFineRasterTiles = dispatchReadback.Length >= 1 ? dispatchReadback[0] : 0;
        if (ShowEvalStats)
        {
            var evalStats = _evalStatsReadbackMapped[readbackSlot].AsSpan<uint>();
            if (evalStats.Length >= EVAL_STAT_COUNT)
                evalStats.Slice(0, EVAL_STAT_COUNT).CopyTo(_evalStats);
        }

        // Clear the list headers and pool counters.
        inCmdBuffer.FillBuffer(_coarseListBuffer.VkBuffer, ByteSize.Zero, ByteSize.Of<uint>((int)_coarseTotalClusters * 4 + 1), 0);
        // Only the header region of each list (four uints per cluster plus the counter) is zeroed,
        // and pool entries are left as they are. The counts come from the current camera tiles.
        inCmdBuffer.FillBuffer(_fineListBuffer.VkBuffer, ByteSize.Zero, ByteSize.Of<uint>((int)_fineTotalClusters * 4 + 1), 0);

        // Masks are cleared only when lights exist, since the passes that read them are skipped on
        // an empty frame. The clear covers tiles times the current stride, not the whole buffer.
        if (!_shaderLightData.IsEmpty)
        {
            var coarseMaskStorageSize = ByteSize.Of<uint>((int)(_coarseTilesX * _coarseTilesY) * _bfStorageStride);
            var fineMaskStorageSize = ByteSize.Of<uint>((int)(_fineTilesX * _fineTilesY) * _bfStorageStride);
            inCmdBuffer.FillBuffer(_coarseTileMaskBuffer.VkBuffer, ByteSize.Zero, coarseMaskStorageSize, 0);
            inCmdBuffer.FillBuffer(_fineTileMaskBuffer.VkBuffer, ByteSize.Zero, fineMaskStorageSize, 0);
        }

        // Indirect dispatch arguments: X = 0, Y = Z = 1 for both the fine raster and fine resolve dispatches.
        inCmdBuffer.FillBuffer(_fineDispatchBuffer.VkBuffer, ByteSize.Zero, ByteSize.Of<uint>(1), 0);
        // FillBuffer writes 32-bit words, so X = 0 and then Y = Z = 1 give an indirect dispatch of
        // zero groups until compaction raises X.
        inCmdBuffer.FillBuffer(_fineDispatchBuffer.VkBuffer, ByteSize.Of<uint>(1), ByteSize.Of<uint>(2), 1);
        // The fine resolve arguments get the same X = 0, Y = Z = 1 reset at their own offset.
        inCmdBuffer.FillBuffer(_fineDispatchBuffer.VkBuffer, ByteSize.Of<uint>(_fineResolveDispatchOffset), ByteSize.Of<uint>(1), 0);
        inCmdBuffer.FillBuffer(_fineDispatchBuffer.VkBuffer, ByteSize.Of<uint>(_fineResolveDispatchOffset + 1), ByteSize.Of<uint>(2), 1);

        // Makes the transfer clears visible to compute and fragment shader reads and writes before
        // any pass uses the buffers.
        var barrier1 = new VkMemoryBarrier2
        {
            SrcStageMask = VkPipelineStageFlags2.Transfer,
            SrcAccessMask = VkAccessFlags2.TransferWrite,
            DstStageMask = VkPipelineStageFlags2.ComputeShader | VkPipelineStageFlags2.FragmentShader,
            DstAccessMask = VkAccessFlags2.ShaderRead | VkAccessFlags2.ShaderWrite,
        };
        batch.Add(barrier1);
        batch.SubmitAndFlush(inCmdBuffer);
        
        // No lights: read back the cleared dispatch counter and clear the irradiance images once.
        if (_shaderLightData.IsEmpty)
        {
            // On an empty frame the zero X count is still copied to this slot's readback, so the
            // overview drops to 0 rather than keeping a stale count.
            var readbackBarrier = new VkMemoryBarrier2
            {
                SrcStageMask = VkPipelineStageFlags2.Transfer,
                SrcAccessMask = VkAccessFlags2.TransferWrite,
                DstStageMask = VkPipelineStageFlags2.Transfer,
                DstAccessMask = VkAccessFlags2.TransferRead,
            };
            batch.Add(readbackBarrier);
            batch.SubmitAndFlush(inCmdBuffer);

            inCmdBuffer.CopyBuffer(_fineDispatchBuffer.VkBuffer,
                                   _fineDispatchReadbackBuffers[inFrameIndex % _framesInFlight].VkBuffer,
                                   new VkBufferCopy { SrcOffset = ByteSize.Zero, DstOffset = ByteSize.Zero, Size = ByteSize.Of<uint>(1) });

            // Orders the copy ahead of the image clears and fragment reads that follow.
            var clearBarrier = new VkMemoryBarrier2
            {
                SrcStageMask = VkPipelineStageFlags2.Transfer,
                SrcAccessMask = VkAccessFlags2.TransferWrite,
                DstStageMask = VkPipelineStageFlags2.Clear | VkPipelineStageFlags2.FragmentShader,
                DstAccessMask = VkAccessFlags2.TransferWrite | VkAccessFlags2.ShaderRead,
            };
            batch.Add(clearBarrier);
            batch.SubmitAndFlush(inCmdBuffer);

            // The irradiance images are cleared only on the first empty frame after they were last
            // written, as tracked by _irradianceCleared.
            if (!_irradianceCleared)
            {
                ClearIrradianceImage(inCmdBuffer, _diffuseIrradianceImage);
                ClearIrradianceImage(inCmdBuffer, _specularIrradianceImage);
                _irradianceCleared = true;
            }

            _timerDispatch.Stop();
            return;
        }

        // Irradiance is written below, so a later empty frame has to clear it again.
        _irradianceCleared = false;

        // Pass zero: reduce the pre pass depth into per fine tile depth bounds and z masks.
        var camera = inViewport.GetCamera();
        // Camera planes and the framebuffer size feed every push constant block below.
        var zNear = camera.NearPlane;
        var zFar = camera.FarPlane;
        var screenWidth = (uint)camera.FramebufferSize.X;
        var screenHeight = (uint)camera.FramebufferSize.Y;
        using (var profiler = inCmdBuffer.TagRegion(Profiler.GpuTag.LightDepthDownsample))
        {
            // One workgroup per fine tile, matching the Dispatch below.
            var depthPc = new DepthDownsamplePushConstants
            {
                FineTilesX = _fineTilesX,
                ScreenWidth = screenWidth,
                ScreenHeight = screenHeight,
                ZNear = zNear,
                ZFar = zFar,
                ZBinCount = Z_BIN_COUNT,
                LogZScale = _logZScale,
                LogZBias = _logZBias,
            };
            inCmdBuffer.BindPipeline(VkPipelineBindPoint.Compute, _depthDownsamplePipeline.Pipeline);
            inCmdBuffer.BindDescriptorSet(VkPipelineBindPoint.Compute, _depthDownsamplePipeline.PipelineLayout, 0, _depthDownsamplePipeline.DescriptorSet);
            inCmdBuffer.PushConstants(_depthDownsamplePipeline.PipelineLayout, VkShaderStageFlags.Compute, ByteSize.Zero, depthPc);
            inCmdBuffer.Dispatch((int)_fineTilesX, (int)_fineTilesY, 1);
        }

        // The coarse raster reads the tile depth and z masks written by the downsample pass.
        var barrier2 = new VkMemoryBarrier2
        {
            SrcStageMask = VkPipelineStageFlags2.ComputeShader,
            SrcAccessMask = VkAccessFlags2.ShaderWrite,
            DstStageMask = VkPipelineStageFlags2.ComputeShader,
            DstAccessMask = VkAccessFlags2.ShaderRead,
        };
        batch.Add(barrier2);
        batch.SubmitAndFlush(inCmdBuffer);

        // First pass: coarse tile culling into the coarse bitfields.
        using (var region1 = inCmdBuffer.TagRegion(Profiler.GpuTag.LightCoarseRaster))
        {
            // Both tile grids and the bitfield geometry are pushed. Only BitfieldWords worth of
            // data is meaningful per tile, even though the buffer reserves 33 uints.
            var coarsePc = new CoarseRasterPushConstants
            {
                LightCount = (uint)_shaderLightData.Count,
                CoarseTilesX = _coarseTilesX, CoarseTilesY = _coarseTilesY,
                ZBinCount = Z_BIN_COUNT,
                ZNear = zNear, ZFar = zFar,
                LogZScale = _logZScale, LogZBias = _logZBias,
                ScreenWidth = screenWidth, ScreenHeight = screenHeight,
                FineTilesX = _fineTilesX, FineTilesY = _fineTilesY,
                BitfieldWords = (uint)_bfWords,
                BitfieldDataUints = (uint)_bfDataUints,
                BitfieldStride = (uint)_bfStorageStride,
            };
            // The light block offset and the global set offset are bound as dynamic offsets in
            // binding order for sets 0 and 1.
            var lightDataOffset = (ByteSize32)LightDataDynamicOffset;
            var globalOffset = (ByteSize32)GlobalShaderBindings.DynamicOffset(inViewport.Index);
            inCmdBuffer.BindPipeline(VkPipelineBindPoint.Compute, _coarseRasterPipeline.Pipeline);
            inCmdBuffer.BindDescriptorSet(VkPipelineBindPoint.Compute, _coarseRasterPipeline.PipelineLayout, 0, _coarseRasterPipeline.DescriptorSet,
                                          new Span<ByteSize32>(ref lightDataOffset));
            inCmdBuffer.BindDescriptorSet(VkPipelineBindPoint.Compute, _coarseRasterPipeline.PipelineLayout, 1, GlobalShaderBindings.DescriptorSet,
                                          new Span<ByteSize32>(ref globalOffset));
            inCmdBuffer.PushConstants(_coarseRasterPipeline.PipelineLayout, VkShaderStageFlags.Compute, ByteSize.Zero, coarsePc);
            // One workgroup per coarse tile.
            inCmdBuffer.Dispatch((int)_coarseTilesX, (int)_coarseTilesY, 1);
        }

        var barrier4 = new VkMemoryBarrier2
        {
            SrcStageMask = VkPipelineStageFlags2.ComputeShader,
            SrcAccessMask = VkAccessFlags2.ShaderWrite,
            DstStageMask = VkPipelineStageFlags2.ComputeShader,
            DstAccessMask = VkAccessFlags2.ShaderRead,
        };
        batch.Add(barrier4);
        batch.SubmitAndFlush(inCmdBuffer);

        // Second pass: compact the fine tiles that need culling into the indirect dispatch arguments.
        using (var region2 = inCmdBuffer.TagRegion(Profiler.GpuTag.LightFineCompact))
        {
            // MaxFineTiles and MaxResolveClusters are the allocated sizes, which bound how many
            // entries compaction may write into the dispatch buffer.
            var fineCompactPc = new FineRasterCompactPushConstants
            {
                CoarseTilesX = _coarseTilesX,
                FineTilesX = _fineTilesX, FineTilesY = _fineTilesY,
                ZBinCount = Z_BIN_COUNT,
                MaxFineTiles = (uint)_builtFineTiles,
                LogZScale = _logZScale, LogZBias = _logZBias,
                BitfieldDataUints = (uint)_bfDataUints,
                BitfieldStride = (uint)_bfStorageStride,
                ResolveListOffset = (uint)_fineResolveListOffset,
                MaxResolveClusters = (uint)_builtFineClusters,
            };
            inCmdBuffer.BindPipeline(VkPipelineBindPoint.Compute, _fineRasterCompactPipeline.Pipeline);
            inCmdBuffer.BindDescriptorSet(VkPipelineBindPoint.Compute, _fineRasterCompactPipeline.PipelineLayout, 0, _fineRasterCompactPipeline.DescriptorSet);
            inCmdBuffer.PushConstants(_fineRasterCompactPipeline.PipelineLayout, VkShaderStageFlags.Compute, ByteSize.Zero, fineCompactPc);
            // Dispatched per coarse tile; each coarse tile compacts its fine tiles into the
            // indirect arguments.
            inCmdBuffer.Dispatch((int)_coarseTilesX, (int)_coarseTilesY, 1);
        }
    
        // DrawIndirect is the stage where indirect dispatch arguments are read, so it appears here
        // with IndirectCommandRead before the fine raster's DispatchIndirect.
        var barrier6 = new VkMemoryBarrier2
        {
            SrcStageMask = VkPipelineStageFlags2.ComputeShader,
            SrcAccessMask = VkAccessFlags2.ShaderWrite,
            DstStageMask = VkPipelineStageFlags2.ComputeShader | VkPipelineStageFlags2.DrawIndirect,
            DstAccessMask = VkAccessFlags2.ShaderRead | VkAccessFlags2.IndirectCommandRead,
        };
        batch.Add(barrier6);
        batch.SubmitAndFlush(inCmdBuffer);

        // Third pass: fine tile culling, dispatched indirectly over the compacted tiles.
        using (var region3 = inCmdBuffer.TagRegion(Profiler.GpuTag.LightFineRaster))
        {
            var fineRasterPc = new FineRasterPushConstants
            {
                LightCount = (uint)_shaderLightData.Count,
                CoarseTilesX = _coarseTilesX,
                FineTilesX = _fineTilesX, FineTilesY = _fineTilesY,
                ZBinCount = Z_BIN_COUNT,
                ZNear = zNear, ZFar = zFar,
                LogZScale = _logZScale, LogZBias = _logZBias,
                ScreenWidth = screenWidth, ScreenHeight = screenHeight,
                BitfieldWords = (uint)_bfWords,
                BitfieldDataUints = (uint)_bfDataUints,
                BitfieldStride = (uint)_bfStorageStride,
            };
            var lightDataOffset = (ByteSize32)LightDataDynamicOffset;
            var globalOffset = (ByteSize32)GlobalShaderBindings.DynamicOffset(inViewport.Index);
            inCmdBuffer.BindPipeline(VkPipelineBindPoint.Compute, _fineRasterPipeline.Pipeline);
            inCmdBuffer.BindDescriptorSet(VkPipelineBindPoint.Compute, _fineRasterPipeline.PipelineLayout, 0, _fineRasterPipeline.DescriptorSet,
                                          new Span<ByteSize32>(ref lightDataOffset));
            inCmdBuffer.BindDescriptorSet(VkPipelineBindPoint.Compute, _fineRasterPipeline.PipelineLayout, 1, GlobalShaderBindings.DescriptorSet,
                                          new Span<ByteSize32>(ref globalOffset));
            inCmdBuffer.PushConstants(_fineRasterPipeline.PipelineLayout, VkShaderStageFlags.Compute, ByteSize.Zero, fineRasterPc);
            // Group count comes from the X that compaction wrote at offset 0, so fine tiles left
            // out by compaction get no work.
            inCmdBuffer.DispatchIndirect(_fineDispatchBuffer.VkBuffer, ByteSize.Zero);
        }

        // The same barrier shape covers the fine masks and the resolve arguments, whose indirect
        // read follows.
        var barrier7 = new VkMemoryBarrier2
        {
            SrcStageMask = VkPipelineStageFlags2.ComputeShader,
            SrcAccessMask = VkAccessFlags2.ShaderWrite,
            DstStageMask = VkPipelineStageFlags2.ComputeShader | VkPipelineStageFlags2.DrawIndirect,
            DstAccessMask = VkAccessFlags2.ShaderRead | VkAccessFlags2.IndirectCommandRead,
        };
        batch.Add(barrier7);
        batch.SubmitAndFlush(inCmdBuffer);

        // Fourth pass: resolve the coarse and fine bitfields into compact light lists.
        using (var region4 = inCmdBuffer.TagRegion(Profiler.GpuTag.LightBitfieldResolve))
        {
            // ResolveFine 0 selects the coarse resolve; the same block is pushed again for the
            // fine resolve.
            var resolvePc = new BitfieldResolvePushConstants
            {
                CoarseTotalClusters = _coarseTotalClusters,
                FineTotalClusters = _fineTotalClusters,
                BitfieldWords = (uint)_bfWords,
                MaxLights = (uint)_shaderLightData.Count,
                BitfieldDataUints = (uint)_bfDataUints,
                BitfieldStride = (uint)_bfStorageStride,
                CoarsePoolSize = (uint)_builtCoarsePoolSize,
                FinePoolSize = FINE_RESOLVE_POOL_SIZE,
                ZBinCount = Z_BIN_COUNT,
                ResolveListOffset = (uint)_fineResolveListOffset,
                ResolveFine = 0u,
            };
            var zBinOffset = (ByteSize32)ZBinRangeDynamicOffset;
            inCmdBuffer.BindPipeline(VkPipelineBindPoint.Compute, _bitfieldResolvePipeline.Pipeline);
            inCmdBuffer.BindDescriptorSet(VkPipelineBindPoint.Compute, _bitfieldResolvePipeline.PipelineLayout, 0, _bitfieldResolvePipeline.DescriptorSet,
                                          new Span<ByteSize32>(ref zBinOffset));
            inCmdBuffer.PushConstants(_bitfieldResolvePipeline.PipelineLayout, VkShaderStageFlags.Compute, ByteSize.Zero, resolvePc);
            // The coarse resolve runs one workgroup per coarse cluster.
            inCmdBuffer.Dispatch((int)_coarseTotalClusters, 1, 1);

            // Flip the same push constants to the fine resolve and indirect-dispatch its worklist
            resolvePc.ResolveFine = 1u;
            // Only ResolveFine changes, so the same pipeline, descriptor set and z-bin offset stay
            // bound for the second dispatch.
            inCmdBuffer.PushConstants(_bitfieldResolvePipeline.PipelineLayout, VkShaderStageFlags.Compute, ByteSize.Zero, resolvePc);
            // The fine resolve is dispatched indirectly from the resolve arguments, covering only
            // the clusters in its worklist.
            inCmdBuffer.DispatchIndirect(_fineDispatchBuffer.VkBuffer, ByteSize.Of<uint>(_fineResolveDispatchOffset));
        }

        // Makes the resolved lists visible to the pre pass and makes the dispatch count readable
        // by the copy below.
        var barrier8 = new VkMemoryBarrier2
        {
            SrcStageMask = VkPipelineStageFlags2.ComputeShader,
            SrcAccessMask = VkAccessFlags2.ShaderWrite,
            DstStageMask = VkPipelineStageFlags2.ComputeShader | VkPipelineStageFlags2.Transfer,
            DstAccessMask = VkAccessFlags2.ShaderRead | VkAccessFlags2.TransferRead,
        };
        batch.Add(barrier8);
        batch.SubmitAndFlush(inCmdBuffer);

        // Read back the fine dispatch count for the debug overview.
        inCmdBuffer.CopyBuffer(_fineDispatchBuffer.VkBuffer, _fineDispatchReadbackBuffers[inFrameIndex % _framesInFlight].VkBuffer, new VkBufferCopy
        {
            SrcOffset = ByteSize.Zero,
            DstOffset = ByteSize.Zero,
            Size = ByteSize.Of<uint>(1),
        });

        // Fifth pass: light pre pass, evaluates the light lists per pixel into the irradiance images.
        using (var region5 = inCmdBuffer.TagRegion(Profiler.GpuTag.LightPrePass))
        {
            // Moves both irradiance images into storage-write layout before the pre pass writes
            // them.
            batch.Add(_diffuseIrradianceImage, ImageBarrierInfo.Presets.StorageWriteC);
            batch.Add(_specularIrradianceImage, ImageBarrierInfo.Presets.StorageWriteC);
            batch.SubmitAndFlush(inCmdBuffer);

            // Order matches bindings 2, 3 and 4: settings, light data, shadow data.
            Span<ByteSize32> prePassOffsets = [(ByteSize32)SettingsDynamicOffset, (ByteSize32)LightDataDynamicOffset, (ByteSize32)ShadowDataDynamicOffset];
            var globalOffset = (ByteSize32)GlobalShaderBindings.DynamicOffset(inViewport.Index);
            inCmdBuffer.BindPipeline(VkPipelineBindPoint.Compute, _lightPrePassPipeline.Pipeline);
            inCmdBuffer.BindDescriptorSet(VkPipelineBindPoint.Compute, _lightPrePassPipeline.PipelineLayout, 0, _lightPrePassPipeline.DescriptorSet,
                                          prePassOffsets);
            inCmdBuffer.BindDescriptorSet(VkPipelineBindPoint.Compute, _lightPrePassPipeline.PipelineLayout, 1, GlobalShaderBindings.DescriptorSet,
                                          new Span<ByteSize32>(ref globalOffset));
            inCmdBuffer.BindDescriptorSet(VkPipelineBindPoint.Compute, _lightPrePassPipeline.PipelineLayout, 2, _textureSystem.DescriptorSet,
                                          Span<ByteSize32>.Empty);
            // Ceiling division by the shader's 16x8 local size, covering the whole framebuffer.
            var irradianceGroupsX = (int)((screenWidth + LIGHT_PRE_PASS_LOCAL_SIZE_X - 1) / LIGHT_PRE_PASS_LOCAL_SIZE_X);
            var irradianceGroupsY = (int)((screenHeight + LIGHT_PRE_PASS_LOCAL_SIZE_Y - 1) / LIGHT_PRE_PASS_LOCAL_SIZE_Y);
            inCmdBuffer.Dispatch(irradianceGroupsX, irradianceGroupsY, 1);

            // Moves both images to sampled layout for the fragment shaders that read them.
            batch.Add(_diffuseIrradianceImage, ImageBarrierInfo.Presets.SampledReadF);
            batch.Add(_specularIrradianceImage, ImageBarrierInfo.Presets.SampledReadF);
            batch.SubmitAndFlush(inCmdBuffer);
        }
        
        // Orders the compute writes before later clears and fragment reads.
        var barrier10 = new VkMemoryBarrier2
        {
            SrcStageMask = VkPipelineStageFlags2.ComputeShader,
            SrcAccessMask = VkAccessFlags2.ShaderWrite,
            DstStageMask = VkPipelineStageFlags2.Clear | VkPipelineStageFlags2.FragmentShader,
            DstAccessMask = VkAccessFlags2.TransferWrite | VkAccessFlags2.ShaderRead,
        };
        batch.Add(barrier10);
        batch.SubmitAndFlush(inCmdBuffer);

        // Recorded after the pre pass, since it reads the same resolved lists.
        if (ShowEvalStats)
            DispatchEvalStats(inCmdBuffer, screenWidth, screenHeight, inFrameIndex);
            
        _timerDispatch.Stop();
    }

    /// <summary>
    /// Zeroes the counters, runs the full-screen stats pass over the resolved lists, and copies the
    /// counters to this slot's readback for the next call with the same slot.
    /// </summary>
    private void DispatchEvalStats(CommandBuffer inCmdBuffer, uint inScreenW, uint inScreenH, int inFrameIndex)
    {
        var batch = new BarrierBatch(stackalloc VkMemoryBarrier2[1], default(Span<VkBufferMemoryBarrier2>), default(Span<VkImageMemoryBarrier2>));
        using (var evalStatsRegion = inCmdBuffer.TagRegion(Profiler.GpuTag.LightEvalStats))
        {
            // Waits for earlier compute writes and for the previous transfer read of the counters
            // before the fill overwrites them.
            var preEvalBarrier = new VkMemoryBarrier2
            {
                SrcStageMask = VkPipelineStageFlags2.ComputeShader | VkPipelineStageFlags2.Transfer,
                SrcAccessMask = VkAccessFlags2.ShaderWrite | VkAccessFlags2.TransferRead,
                DstStageMask = VkPipelineStageFlags2.Transfer,
                DstAccessMask = VkAccessFlags2.TransferWrite,
            };
            batch.Add(preEvalBarrier);
            batch.SubmitAndFlush(inCmdBuffer);

            // The counters start at zero each time the pass is recorded.
            inCmdBuffer.FillBuffer(_evalStatsBuffer.VkBuffer, ByteSize.Zero, ByteSize.Of<uint>(EVAL_STAT_COUNT), 0);

            var evalBarrier = new VkMemoryBarrier2
            {
                SrcStageMask = VkPipelineStageFlags2.Transfer,
                SrcAccessMask = VkAccessFlags2.TransferWrite,
                DstStageMask = VkPipelineStageFlags2.ComputeShader,
                DstAccessMask = VkAccessFlags2.ShaderRead | VkAccessFlags2.ShaderWrite,
            };
            batch.Add(evalBarrier);
            batch.SubmitAndFlush(inCmdBuffer);

            var settingsOffset = (ByteSize32)SettingsDynamicOffset;
            inCmdBuffer.BindPipeline(VkPipelineBindPoint.Compute, _evalStatsPipeline.Pipeline);
            inCmdBuffer.BindDescriptorSet(VkPipelineBindPoint.Compute, _evalStatsPipeline.PipelineLayout,
                                          0, _evalStatsPipeline.DescriptorSet, new Span<ByteSize32>(ref settingsOffset));

            // Uses the pre pass's 16x8 grid, so both passes cover the same pixels.
            var evalGroupsX = (int)((inScreenW + LIGHT_PRE_PASS_LOCAL_SIZE_X - 1) / LIGHT_PRE_PASS_LOCAL_SIZE_X);
            var evalGroupsY = (int)((inScreenH + LIGHT_PRE_PASS_LOCAL_SIZE_Y - 1) / LIGHT_PRE_PASS_LOCAL_SIZE_Y);
            inCmdBuffer.Dispatch(evalGroupsX, evalGroupsY, 1);

            // The shader's atomic writes must be finished before the transfer copy reads the
            // counters.
            var postEvalBarrier = new VkMemoryBarrier2
            {
                SrcStageMask = VkPipelineStageFlags2.ComputeShader,
                SrcAccessMask = VkAccessFlags2.ShaderWrite,
                DstStageMask = VkPipelineStageFlags2.Transfer,
                DstAccessMask = VkAccessFlags2.TransferRead,
            };
            batch.Add(postEvalBarrier);
            batch.SubmitAndFlush(inCmdBuffer);

            // The host reads this copy at the start of a later DispatchComputePasses call with the
            // same slot.
            inCmdBuffer.CopyBuffer(_evalStatsBuffer.VkBuffer,
                                  _evalStatsReadbackBuffers[inFrameIndex % _framesInFlight].VkBuffer,
                                  new VkBufferCopy { SrcOffset = ByteSize.Zero, DstOffset = ByteSize.Zero, Size = ByteSize.Of<uint>(EVAL_STAT_COUNT) });
        }
    }

    /// <summary>
    /// Moves the image to TransferDst, clears every subresource to zero, and leaves it in the
    /// sampled-read layout that the lit passes expect.
    /// </summary>
    public static unsafe void ClearIrradianceImage(CommandBuffer inCmdBuffer, RenderImage inImage)
    {
        var batch = new BarrierBatch(stackalloc VkImageMemoryBarrier2[1]);
        batch.Add(inImage, ImageBarrierInfo.Presets.TransferDst);
        batch.SubmitAndFlush(inCmdBuffer);

        var clearValue = new VkClearColorValue { Float32 = float4.Zero };
        var range = inImage.GetFullRange();
        // The clear value is passed by pointer to a stack local, which is why the method is
        // unsafe.
        inCmdBuffer.ClearColorImage(inImage.Image, VkImageLayout.TransferDstOptimal, &clearValue, new ReadOnlySpan<VkImageSubresourceRange>(in range));
        batch.Add(inImage, ImageBarrierInfo.Presets.SampledReadF);
        batch.SubmitAndFlush(inCmdBuffer);
    }

    VkDescriptorSetLayout IDescriptorSetLayoutWrapper.DescriptorSetLayout => (VkDescriptorSetLayout)DescriptorSetLayout;
    VkDescriptorSet IDescriptorSetWrapper.DescriptorSet => DescriptorSet;
    /// <summary>
    /// Null tells callers this set is bound without a dynamic offset.
    /// </summary>
    ByteSize? IDescriptorSetWrapper.DescriptorDynamicOffset => null;

    /// <summary>
    /// Binds the live irradiance set at the graphics bind point; secondary command buffers use
    /// BindSecondaryDescriptorSet instead.
    /// </summary>
    public void BindDescriptorSet(CommandBuffer inCmdBuffer, VkPipelineLayout inLayout, int inBinding) =>
        inCmdBuffer.BindDescriptorSet(VkPipelineBindPoint.Graphics, inLayout, inBinding, DescriptorSet);

    #region Testing and debug UI

    const ImGuiWindowFlags WINDOW_FLAGS = ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoSavedSettings;

    /// <summary>
    /// Creates a three-column timer row: Last, Avg, Worst. Microseconds; assumes the caller wraps the outer Begin/End table.
    /// </summary>
    private static void TimerRow(ReadOnlySpan<byte> inLabel, CpuPhaseTimer inTimer)
    {
        // Values are truncated to whole units for display.
        ImGui.TableNextRow();
        ImGui.TableSetColumnIndex(0);
        ImGui.Text(inLabel);
        ImGui.TableSetColumnIndex(1);
        ImGui.Value(""u8, (int)inTimer.Times.Last);
        ImGui.TableSetColumnIndex(2);
        ImGui.Value(""u8, (int)inTimer.Times.Average);
        ImGui.TableSetColumnIndex(3);
        ImGui.Value(""u8, (int)inTimer.Times.Worst);
    }

    /// <summary>
    /// Variant with a name column: stage label followed by phase label (e.g. "Cube render" / "Prepare").
    /// </summary>
    private static void TimerRow(string inName, ReadOnlySpan<byte> inPhase, CpuPhaseTimer inTimer)
    {
        ImGui.TableNextRow();
        ImGui.TableSetColumnIndex(0);
        ImGui.Text(inName);
        // Name and phase are written on one line without spacing, so the phase label supplies its
        // own separation.
        ImGui.SameLine(0, 0);
        ImGui.Text(inPhase);
        ImGui.TableSetColumnIndex(1);
        ImGui.Value(""u8, (int)inTimer.Times.Last);
        ImGui.TableSetColumnIndex(2);
        ImGui.Value(""u8, (int)inTimer.Times.Average);
        ImGui.TableSetColumnIndex(3);
        ImGui.Value(""u8, (int)inTimer.Times.Worst);
    }

    /// <summary>
    /// DrawWindow writes this back after ImGui.Begin, so closing the window through its close
    /// button clears it.
    /// </summary>
    public bool ShowDebugWindow { get; set; }

    public bool ShowPointLights = false;
    public bool ShowSpotLights = false;
    public bool OnlyShadowCasters = false;

    /// <summary>
    /// Draws the debug window when enabled and the selected light overlays on the main overlay draw
    /// list.
    /// </summary>
    public void DrawImGui(Viewport inViewport)
    {
        var camera = inViewport.GetCamera();
        if (ShowDebugWindow)
            DrawWindow(camera);

        var drawList = ImGuiHelper.GetMainOverlayDrawList();

        // Point and spot overlays are drawn independently; each can be limited to lights that
        // received a shadow index.
        if (ShowPointLights)
            DrawLightsImGui(camera, drawList, ELightType.Point, OnlyShadowCasters);
        if (ShowSpotLights)
            DrawLightsImGui(camera, drawList, ELightType.Spot, OnlyShadowCasters);
    }

    public void DrawLightsImGui(Camera inCamera, ImDrawListPtr inDrawList, ELightType inType, bool inShadowCastersOnly = false)
    {
        var vp = ImGui.GetMainViewport().Pos;
        // Iterates the clustered collection only, so forward-only lights from other viewports are
        // never drawn.
        var lights = Lights;
        for (var i = 0; i < lights.Length; i++)
        {
            var light = lights[i];
            if (light.Type != inType)
                continue;
            // ShadowIndex is the value set by the last PackLightsAndShadows, so lights not
            // accepted that frame may show an older index.
            if (inShadowCastersOnly && light.ShadowIndex == Light.INVALID_SHADOW_INDEX)
                continue;

            if (inType == ELightType.Point)
                LightUtils.AddPointLight(inDrawList, inCamera, vp, light);
            else
                LightUtils.AddSpotLight(inDrawList, inCamera, vp, light);
        }
    }

    internal static void SizeRow(ReadOnlySpan<byte> name, ByteSize size)
    {
        ImGui.TableNextRow();
        ImGui.TableSetColumnIndex(0);
        ImGui.Text(name);
        ImGui.TableSetColumnIndex(1);
        ImGui.Text(size.ToString());
    }

    public void DrawImGuiOverview()
    {
        // Share of fine tiles the compaction dispatched: 510 active of 2040 gives 25%. A zero tile
        // count shows 0% instead of dividing by zero.
        var activeTerms = (_fineTilesX * _fineTilesY) > 0 ? (float)_activeFineRasterTiles / (_fineTilesX * _fineTilesY) * 100f  : 0f;
        ImGui.Text("Clustered Light"u8);
        ImGui.Separator();

        ImGui.Value("Lights"u8, (int)_lightCollection.Count);
        ImGui.SameLine(0,-1);
        ImGui.Value("/ Max"u8, MaxLights);
        ImGui.SameLine(0,-1);
        ImGui.Value("Point"u8, _pointLightCount);
        ImGui.SameLine(0,-1);
        ImGui.Value("Spot"u8, _spotLightCount);
        
        ImGui.Value("Z-Bins"u8, Z_BIN_COUNT);
        ImGui.SameLine(0,-1);
        ImGui.Value("Bitfield words/cluster"u8, _bfWords);
        ImGui.SameLine(0,-1);
        ImGui.Value("/ Max"u8, MAX_BITFIELD_WORDS_PER_CLUSTER);
        
        ImGui.Value("Cluster near (m)"u8, _clusterNear);
        ImGui.SameLine(0,-1);
        ImGui.Value("far (m)"u8, _clusterFar);
        ImGui.SameLine(0,-1);
        // Depth ratio between neighbouring bins, 2^(1 / scale). A scale of 4.8 gives about 1.155,
        // so each bin is about 15.5% deeper than the last.
        ImGui.Value("Bin depth ratio"u8, float.Exp2(1.0f / _logZScale));
        
        ImGui.Value("Coarse tiles X"u8, (int)_coarseTilesX);
        ImGui.SameLine(0,-1);
        ImGui.Value("Y"u8, (int)_coarseTilesY);
        ImGui.SameLine(0,-1);
        ImGui.Value("Clusters"u8, (int)_coarseTotalClusters);
        
        ImGui.Value("Fine tiles X"u8, (int)_fineTilesX);
        ImGui.SameLine(0,-1);
        ImGui.Value("Y"u8, (int)_fineTilesY);
        ImGui.SameLine(0,-1);
        ImGui.Value("Clusters"u8, (int)_fineTotalClusters);
        
        ImGui.Value("Fine active"u8, (int)_activeFineRasterTiles);
        ImGui.SameLine(0,-1);
        ImGui.Value("Dispatched %"u8, activeTerms);
    }

    public void DrawImGuiSettings()
    {
        if (ImGui.CollapsingHeader("Settings"u8, ImGuiTreeNodeFlags.DefaultOpen))
        {
            // Feature flags.
            var enableShadows = EnableShadows;
            // Toggling shadows writes the setting and schedules a renderer rebuild, through which
            // the shadow resources are recreated.
            if (ImGui.Checkbox("Enable Shadows"u8, ref enableShadows))
            {
                GameSettings.Current.Graphics.LightSystemShadows = enableShadows;
                Program.ScheduleRendererRebuild();
            }
            if (EnableShadows)
            {
                ImGui.Indent();
                // Atlas size and slot count also need a rebuild, since they are fixed when the
                // shadow map is built.
                if (ImGuiHelper.DrawCombo("Atlas Size"u8, ref GameSettings.Current.Graphics.LightSystemShadowMapSize, GameSettings.GetSupportedLightAtlasShadowMaps(), false))
                {
                    Program.ScheduleRendererRebuild();
                }
                if (ImGuiHelper.DrawCombo("Shadow Slots"u8, ref GameSettings.Current.Graphics.LightSystemShadowSlots, EnumCollections.ShadowSlots, false))
                {
                    Program.ScheduleRendererRebuild();
                }
                
                var hardShadowsOnly = HardShadowsOnly;
                // Hard shadows need no rebuild: the flag is read live on the next pack and upload.
                if (ImGui.Checkbox("Hard Shadows Only"u8, ref hardShadowsOnly))
                    GameSettings.Current.Graphics.LightSystemHardShadowsOnly = hardShadowsOnly;
                ImGui.Unindent();
            }

            // Debug overlay toggles.
            ImGui.Checkbox("Show Point Lights"u8, ref ShowPointLights);
            ImGui.Checkbox("Show Spot Lights"u8, ref ShowSpotLights);
            // The shadow-casters-only filter is offered only while an overlay is shown and shadows
            // are enabled.
            if ((ShowPointLights || ShowSpotLights) && EnableShadows)
                ImGui.Checkbox("Show Only Shadow Casters"u8, ref OnlyShadowCasters);

            // Shadow bias constants.
            var biasValue = _settings.Bias;
            // Edits a copy of Bias and writes it back; the new values reach the GPU with the next
            // UpdateRenderResources upload.
            ImGui.InputFloat("Constant Bias"u8, ref biasValue.X, 0.001f, 0.01f, "%.6f"u8);
            ImGui.InputFloat("Normal Bias"u8, ref biasValue.Y, 0.001f, 0.01f, "%.6f"u8);
            ImGui.InputFloat("Slope Bias"u8, ref biasValue.Z, 0.001f, 0.01f, "%.6f"u8);
            _settings.Bias = biasValue;
            
        }
    }

    public void DrawImGuiVramTable()
    {
        if (ImGui.CollapsingHeader("VRAM Buffers"u8, ImGuiTreeNodeFlags.None))
        {
            if (ImGui.BeginTable("CLUSTERED_VRAM_TABLE"u8, 2, ImGuiTableFlags.RowBg | ImGuiTableFlags.Borders))
            {
                ImGui.TableSetupColumn("Buffer"u8);
                ImGui.TableSetupColumn("Size"u8);
                ImGui.TableHeadersRow();

                // The fine dispatch readback row sums one small buffer per frame in flight.
                ByteSize cb = ByteSize.Zero;
                for (int i = 0; i < _framesInFlight; i++)
                    cb += _fineDispatchReadbackBuffers[i].BufferSize;
                ByteSize diffuseir = GetImageByteSize(_diffuseIrradianceImage);
                ByteSize speculareir = GetImageByteSize(_specularIrradianceImage);
                // Total is the sum of exactly the rows listed below, counting the transient buffer
                // once per frame in flight.
                ByteSize total = _frameStride * _framesInFlight +
                                 _tileDepthBuffer.BufferSize + _tileZMaskBuffer.BufferSize +
                                 _coarseTileMaskBuffer.BufferSize + _fineTileMaskBuffer.BufferSize +
                                 _coarseListBuffer.BufferSize + _fineListBuffer.BufferSize +
                                 _fineDispatchBuffer.BufferSize + cb + diffuseir + speculareir +
                                 ShadowMap.AtlasByteSize;

                {
                    SizeRow("Transient (settings+lights+shadow+zbins)"u8, _frameStride * _framesInFlight);
                    SizeRow("Tile Depth"u8, _tileDepthBuffer.BufferSize);
                    SizeRow("Tile Z-Mask"u8, _tileZMaskBuffer.BufferSize);
                    SizeRow("Coarse Tile Mask"u8, _coarseTileMaskBuffer.BufferSize);
                    SizeRow("Fine Tile Mask"u8, _fineTileMaskBuffer.BufferSize);
                    SizeRow("Coarse List"u8, _coarseListBuffer.BufferSize);
                    SizeRow("Fine List"u8, _fineListBuffer.BufferSize);
                    SizeRow("Fine Dispatch"u8, _fineDispatchBuffer.BufferSize);
                    SizeRow("Fine Dispatch Readback"u8, cb);
                    SizeRow("Diffuse Irradiance"u8, diffuseir);
                    SizeRow("Specular Irradiance"u8, speculareir);
                    SizeRow("Shadow Atlas"u8, ShadowMap.AtlasByteSize);
                    SizeRow("Total"u8, total);
                }
                
                ImGui.EndTable();
            }
        }
    }

    public void DrawImGuiEvalStats()
    {
        if (ImGui.CollapsingHeader("Light Eval Counts"u8))
        {
            ImGui.Checkbox("Collect Eval Stats"u8, ref ShowEvalStats);
            if (!ShowEvalStats)
            {
                ImGui.TextDisabled("Adds a full-screen debug pass while enabled."u8);
                return;
            }

            var litPixels = _evalStats[EVAL_STAT_LIT_PIXELS];
            // With no lit pixels the per-pixel ratios below would divide by zero, so only a note
            // is shown.
            if (litPixels == 0)
                ImGui.TextDisabled("No lit pixels."u8);
            else
            {
                var dispatches = _evalStats[EVAL_STAT_EVAL_SUM];
                ImGui.Text($"Lit pixels           {litPixels:N0}");
                // Mean is total evaluations over lit pixels: 50,000 evaluations over 10,000 pixels
                // show 5.00.
                ImGui.Text($"Mean lights / pixel  {dispatches / (double)litPixels:F2}");
                ImGui.Text($"Peak lights / pixel  {_evalStats[EVAL_STAT_EVAL_MAX]:N0}");
                ImGui.Text($"Total light evals    {dispatches:N0}");
                // Fallback and truncation are shown as percentages of lit pixels: 20 of 1,000 show
                // 2.00%.
                ImGui.Text($"Coarse fallback      {100.0 * _evalStats[EVAL_STAT_COARSE_FALLBACK] / litPixels:F2}%");
                ImGui.Text($"Truncated clusters   {100.0 * _evalStats[EVAL_STAT_TRUNCATED] / litPixels:F2}%");
            }
        }
    }

    public void DrawImGuiCpuTimes() 
    {
        // Update is the light assembly work (acceptance, pack, upload), Shadow Render is the CPU side atlas
        // rasterization loop. Each caster provider owns its own prepare and draw timer, rendered under the stage name. Units are
        // microseconds, since these phases are usually sub-millisecond. Renders only when the header is open (default open).
        const ImGuiTableFlags TIMER_FLAGS = ImGuiTableFlags.RowBg | ImGuiTableFlags.Borders |
                                            ImGuiTableFlags.SizingStretchProp;
        // The table is drawn only while the header is open.
        if (!ImGui.CollapsingHeader("CPU Timers"u8, ImGuiTreeNodeFlags.DefaultOpen))
            return;

        if (ImGui.BeginTable("CPU_TIMER_TABLE"u8, 4, TIMER_FLAGS))
        {
            ImGui.TableSetupColumn("Stage"u8);
            ImGui.TableSetupColumn("Last (µs)"u8);
            ImGui.TableSetupColumn("Avg (µs)"u8);
            ImGui.TableSetupColumn("Worst (µs)"u8);
            ImGui.TableHeadersRow();

            // Indented labels mark the sort, pack and upload phases as parts of the update total.
            TimerRow("Update (total)"u8, _timerUpdate);
            TimerRow("  Sort"u8, _timerSort);
            TimerRow("  Pack & Assign"u8, _timerPack);
            TimerRow("  Upload"u8, _timerUpload);

            TimerRow("Shadow Render"u8, _timerShadowRender);
            // One prepare row and one draw row per registered caster provider, read from the
            // current shadow map.
            var providers = ShadowMap.ShadowCasterProviders;
            for (var i = 0; i < providers.Count; i++)
            {
                var provider = providers[i];
                TimerRow(provider.DebugName, "Prepare"u8, provider.TimerPrepare);
                TimerRow(provider.DebugName, "Draw"u8, provider.TimerDraw);
            }

            TimerRow("Dispatch Compute"u8, _timerDispatch);
            ImGui.EndTable();
        }

        // Resets the worst value of every timer shown, including each provider's.
        if (ImGui.Button("Reset Worst##CpuTimers"u8))
        {
            _timerUpdate.ResetWorst();
            _timerSort.ResetWorst();
            _timerPack.ResetWorst();
            _timerUpload.ResetWorst();
            _timerShadowRender.ResetWorst();
            _timerDispatch.ResetWorst();
            for (var i = 0; i < ShadowMap.ShadowCasterProviders.Count; i++)
                ShadowMap.ShadowCasterProviders[i].ResetWorstTimer();
        }
    }

    private void DrawWindow(Camera inCamera)
    {
        var viewport = ImGui.GetMainViewport();
        // Placed 650 pixels from the right edge and 100 down, 620 wide, only when the window
        // appears, so later user moves are kept.
        ImGui.SetNextWindowPos(viewport.Pos + new float2(viewport.Size.X - 650, 100), ImGuiCond.Appearing);
        ImGui.SetNextWindowSize(new float2(620, viewport.Size.Y - 150), ImGuiCond.Appearing);

        var show = ShowDebugWindow;
        // The close button clears the local flag, which is copied back to ShowDebugWindow after
        // End.
        if (ImGui.Begin("#ClusteredLighting Debug"u8, ref show, WINDOW_FLAGS))
        {
            DrawImGuiOverview();
            DrawImGuiSettings();
            DrawImGuiVramTable();
            DrawImGuiEvalStats();
            DrawImGuiCpuTimes();
            LightDebug.DrawDebugImGui(inCamera);
            
            if (ImGui.CollapsingHeader("Irradiance Maps"u8, ImGuiTreeNodeFlags.None))
            {
                // The ImGui textures are created lazily here, so they exist only after this pane
                // has been opened.
                CreateIrradianceImGuiTextures();
                var available = ImGui.GetContentRegionAvail();
                var renderer = Program.GetRenderer();
                // The preview keeps the renderer aspect: 1080 / 1920 = 0.5625, so a 600-pixel-wide
                // pane shows each image 337.5 pixels tall.
                var imageAspect = (float)renderer.Extent.Height / renderer.Extent.Width;
                var previewWidth = available.X;
                float2 previewSize = new(previewWidth, previewWidth * imageAspect);
                ImGui.Text("Diffuse Irradiance"u8);
                ImGui.Image(_imguiDiffuseIrradiance, ref previewSize);
                ImGui.Text("Specular Irradiance"u8);
                ImGui.Image(_imguiSpecularIrradiance, ref previewSize);
            }

            // The shadow debug pane is only offered while shadows are enabled.
            if (EnableShadows && ImGui.CollapsingHeader("Shadows"u8, ImGuiTreeNodeFlags.None))
                ShadowMap.DrawDebugImGuiData();
        }

        // End is called whether or not Begin returned true, as ImGui requires.
        ImGui.End();
        ShowDebugWindow = show;
    }

    #endregion
}
