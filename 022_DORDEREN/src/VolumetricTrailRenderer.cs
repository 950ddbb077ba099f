/*
 * Renders volumetric plume trails with a chain of GPU compute passes. Trail segments gathered by a
 * PlumeTrailSegmentsManager are copied each frame into per-frame slots of persistently mapped
 * buffers. From there a voxel grid is built in two levels, coarse then fine, and raymarched in a
 * pass that uses the cloud renderer's low-resolution targets. Construction creates the buffers,
 * bakes a mipmapped 3D Worley noise texture once with a blocking submit, then builds the
 * pipelines; pipelines alone are rebuilt when the specialization settings or the off-screen target
 * change. Each frame RenderWithUpscaling runs PrepareFrame (segment copy and parameter upload),
 * then the pre-processing passes separated by compute barriers, then the raymarch dispatch. Voxel
 * depth slices grow geometrically, with a growth factor found by bisection so the slices span from
 * the near plane to MaxDistance.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Ellatix;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.ShaderCApi;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using JetBrains.Annotations;
using DORDEREN.Atmosphere.Rendering;
using DORDEREN.Rendering;

namespace DORDEREN;

/// <summary>
/// Owns the buffers, noise volume, noise sampler and pipelines it creates, and must be disposed;
/// the renderers, samplers and target passed in are only referenced.
/// </summary>
public class VolumetricTrailRenderer : IDisposable
{

    #region FIELDS

    #region UniformBuffers

    /// <summary>
    /// IDs of the raymarch pipeline's specialization constants; CreateFrameResources also
    /// multiplies each value by the size of an int to get the constant's byte offset, so ID 0 sits
    /// at offset 0 and ID 1 at offset 4.
    /// </summary>
    private enum RaymarchSpecializationConstant : int
    {
        NoiseAntiTiling = 0x00,
        DebugMode = 0x01
    }

    #endregion

    #region Constants

    /// <summary>
    /// Size of one frame's VolumetricTrailData slot, rounded up to the minimum uniform buffer
    /// offset alignment so that slot f can be bound with a dynamic offset of f times this stride.
    /// </summary>
    public static readonly ByteSize VolumetricTrailDataStride = ByteSize.Of<VolumetricTrailData>().AlignTo(Utils.MinUniformBufferOffsetAlignment);
    /// <summary>
    /// One uint4 per frame slot in the indirect-dispatch buffer: 16 bytes, so slot f's dispatch
    /// arguments start at byte 16 × f.
    /// </summary>
    private static readonly ByteSize PairRefinementIndirectStride = ByteSize.Of<uint4>();
    /// <summary>
    /// 128 texels per side, so the noise texture gets log2(128) + 1 = 8 mip levels.
    /// </summary>
    public const int NOISE_TEXTURE_DIMENSION = 0x80;
    public const int NOISE_COMPUTE_THREAD_GROUP_SIZE = 0x08;
    /// <summary>
    /// Raymarch groups are 8 × 8 over the low-resolution target size.
    /// </summary>
    public const int RAYMARCH_COMPUTE_THREAD_GROUP_SIZE = 8;
    /// <summary>
    /// 16384 segments per frame: sizes _trailSegments and each frame slot's region of the segment
    /// buffer.
    /// </summary>
    public const int MAX_SEGMENT_COUNT = 0x4000;
    public const int VOXEL_GRID_WIDTH = 0x20;
    public const int VOXEL_GRID_HEIGHT = 0x10;
    public const int VOXEL_GRID_DEPTH = 0x40;
    /// <summary>
    /// 32 × 16 × 64 = 32768 fine voxels; depth is the axis split into geometrically growing slices.
    /// </summary>
    public const int VOXEL_COUNT = VOXEL_GRID_WIDTH * VOXEL_GRID_HEIGHT * VOXEL_GRID_DEPTH;
    public const int MAX_VOXEL_SEGMENT_REFERENCES = 4_000_000;
    public const int COARSE_GRID_RESOLUTION_DIVISOR = 0x04;
    /// <summary>
    /// Each coarse cell covers 4 × 4 × 4 fine voxels, giving an 8 × 4 × 16 coarse grid of 512
    /// cells.
    /// </summary>
    public const int COARSE_GRID_WIDTH = VOXEL_GRID_WIDTH / COARSE_GRID_RESOLUTION_DIVISOR;
    public const int COARSE_GRID_HEIGHT = VOXEL_GRID_HEIGHT / COARSE_GRID_RESOLUTION_DIVISOR;
    public const int COARSE_GRID_DEPTH = VOXEL_GRID_DEPTH / COARSE_GRID_RESOLUTION_DIVISOR;
    public const int COARSE_GRID_VOXEL_COUNT = COARSE_GRID_WIDTH * COARSE_GRID_HEIGHT * COARSE_GRID_DEPTH;
    public const int MAX_COARSE_SEGMENT_REFERENCES = 62500;
    /// <summary>
    /// 512 32-bit words per coarse cell hold 16384 bits, the same count as MAX_SEGMENT_COUNT; the
    /// mask buffer totals 512 × 512 = 262144 words.
    /// </summary>
    public const int COARSE_GRID_MASK_WORDS_PER_VOXEL = 512;
    public const int COARSE_GRID_MASK_WORD_COUNT = COARSE_GRID_VOXEL_COUNT * COARSE_GRID_MASK_WORDS_PER_VOXEL;
    public const int COARSE_GRID_THREAD_GROUP_SIZE = 256;
    public const int COARSE_GRID_SCAN_BLOCK_SIZE = 256;
    /// <summary>
    /// The coarse counts are scanned in 2 blocks of 256; the 512 written here equals
    /// COARSE_GRID_VOXEL_COUNT.
    /// </summary>
    public const int COARSE_GRID_SCAN_BLOCK_COUNT = 512 / COARSE_GRID_SCAN_BLOCK_SIZE;
    public const int FINAL_GRID_SCAN_BLOCK_SIZE = 256;
    /// <summary>
    /// The fine grid is scanned in 32768 / 256 = 128 blocks.
    /// </summary>
    public const int FINAL_GRID_SCAN_BLOCK_COUNT = VOXEL_COUNT / FINAL_GRID_SCAN_BLOCK_SIZE;
    /// <summary>
    /// Labels for the debugMode combo; the selected index goes unchanged into the DebugMode
    /// specialization constant.
    /// </summary>
    private static readonly string[] DebugModeNames =
    [
        "None",
        "Step count",
        "Noise samples",
        "Segment samples"
    ];

    #endregion

    #region References to APIs

    private readonly Core.Renderer _renderer;
    private readonly int _frameCount;
    private readonly AtmosphereRenderer _atmosphereRenderer;
    /// <summary>
    /// May be null; when it is, no raymarch pipeline is built and RenderWithUpscaling returns
    /// false.
    /// </summary>
    [UsedImplicitly] private CloudRenderer _cloudRenderer;

    #endregion

    #region Vulkan Objects

    private readonly VkSampler _pointClampSampler;
    private readonly VkSampler _linearClampSampler;

    /// <summary>
    /// Linear repeat sampler with MaxLod set to the noise mip count; unlike the two samplers passed
    /// in, this class creates and destroys it.
    /// </summary>
    private readonly VkSampler _noiseTextureSampler;
    /// <summary>
    /// Its depth image is bound to the raymarch pipeline, so changing the target needs
    /// RebuildFrameResources.
    /// </summary>
    private RenderTarget _offScreenTarget;

    #endregion

    #region Shaders 

    private ComputePipelineWrapper _clearGridBitMask;

    private ComputePipelineWrapper _voxelSegmentIntersections;
    private ComputePipelineWrapper _scanCullingSegmentCounts;
    private ComputePipelineWrapper _scanCoarseGridBlockSums;
    private ComputePipelineWrapper _addCoarseGridBlockOffsets;
    private ComputePipelineWrapper _fillCoarseGridVoxelSegmentIds;
    private ComputePipelineWrapper _clearVoxelGrid;
    private ComputePipelineWrapper _preparePairRefinement;
    private ComputePipelineWrapper _clearFinalGridAtomicCounts;
    private ComputePipelineWrapper _countSegmentCellPairs;
    private ComputePipelineWrapper _scanFinalGridVoxelCounts;
    private ComputePipelineWrapper _scanFinalGridBlockSums;
    private ComputePipelineWrapper _addFinalGridBlockOffsets;
    private ComputePipelineWrapper _fillSegmentCellPairs;
    private ComputePipelineWrapper _buildEmptyVoxelSkips;
    /// <summary>
    /// Null whenever no cloud renderer was set at the last CreateFrameResources; PerformRaymarching
    /// then skips its dispatch.
    /// </summary>
    private ComputePipelineWrapper? _raymarchingWrapper;

    #endregion

    #region Storage Buffers

    /// <summary>
    /// The segment, params, prepared-cell and indirect buffers get one slot per frame in flight;
    /// the other buffers here are single copies reused by every frame.
    /// </summary>
    private BufferEx _coarseGridMaskBuffer;
    private BufferEx _coarseGridScanBlockSumsBuffer;
    private BufferEx _coarseCellDataBuffer;
    private BufferEx _coarseSegmentIdsBuffer;
    private BufferEx _voxelDataBuffer;
    private BufferEx _atomicCountsBuffer;
    private BufferEx _voxelSegmentIdsBuffer;
    private BufferEx _preparedVoxelCellsBuffer;
    private BufferEx _pairRefinementIndirectBuffer;
    private BufferEx _finalGridScanBlockSumsBuffer;
    private BufferEx _paramsBuffer;
    private BufferEx _segmentBuffer;
    /// <summary>
    /// Final 8-bit 128³ noise volume with 8 mips, built once in the constructor and sampled by the
    /// raymarch pipeline.
    /// </summary>
    private RenderImage _worleyNoise3dTarget;

    #endregion

    #region Managed Data

    /// <summary>
    /// Computed once in the constructor: 8 for a 128-texel texture.
    /// </summary>
    private readonly int _noiseMipLevels;
    /// <summary>
    /// A single global barrier making compute writes visible to later compute reads and writes;
    /// reused between every pair of dependent pre-processing passes.
    /// </summary>
    private readonly VkMemoryBarrier[] _computeMemoryBarriers = new VkMemoryBarrier[]
    {
        new() //pipeBarrier.
        {
            SrcAccessMask = VkAccessFlags.ShaderWrite,
            DstAccessMask = VkAccessFlags.ShaderRead | VkAccessFlags.ShaderWrite
        }
    };

    /// <summary>
    /// Collects emitter submissions and produces the segment list that PrepareFrame copies out.
    /// </summary>
    private readonly PlumeTrailSegmentsManager _plumeTrailSegmentsManager = new();
    /// <summary>
    /// CPU staging array filled by CopySegmentsTo each frame and then copied into the mapped
    /// segment buffer by UpdateBuffers.
    /// </summary>
    private readonly TrailSegmentData[] _trailSegments = new TrailSegmentData[MAX_SEGMENT_COUNT];
    /// <summary>
    /// Persistent mappings of the host-coherent params and segment buffers, kept until Dispose.
    /// </summary>
    private MappedMemory _paramsMemory;
    private MappedMemory _segmentMemory;
    private VkPushConstantRange _pushConstantRange;
    /// <summary>
    /// Starts at -1 so frame index 0 is not mistaken for an already rendered frame;
    /// RenderWithUpscaling records at most one successful render per frame index.
    /// </summary>
    private int _lastUpscaledFrameIndex = -1;
    /// <summary>
    /// Built in CreateBuffers: makes shader writes to the indirect buffer visible to indirect
    /// command reads before DispatchIndirect.
    /// </summary>
    private VkBufferMemoryBarrier _pairDispatchIndirectBarrier;

    #endregion

    #region Upscaling Params

    /// <summary>
    /// Both values are read only when CreateFrameResources builds the raymarch pipeline; OnDrawUi
    /// triggers a rebuild when either changes.
    /// </summary>
    public bool UseNoiseAntiTiling = true;
    public int DebugMode;

    /// <summary>
    /// Tuning values read every frame by UpdateBuffers, which clamps most of them before upload.
    /// </summary>
    public float MaxDistance = 800000f;
    public float MinStepSize = 1f;
    public float StepSizeDistanceScale = 0.002f;
    public float ErosionMaxDepth = 0.8f;
    public float ErosionEdgeSharpness = 0.95f;
    public int SelfShadowStepCount = 4;
    public float LightBrightness = 7f;
    public float SkyAmbientBrightness = 3f;
    public float VoxelDepthFirstSliceThickness = 10f;
    public float4 DebugTrailColor = float4.One;

    #endregion
    #endregion

    #region CONSTRUCTORS

    /// <summary>
    /// Order matters here: buffers must exist before GenerateWorleyNoise and CreateFrameResources,
    /// and the noise volume before the raymarch pipeline references it. The cloud renderer is told
    /// about this instance before any pipeline is built.
    /// </summary>
    public VolumetricTrailRenderer(Core.Renderer renderer,
        int frameCount,
        RenderTarget offScreenTarget,
        VkSampler pointClampSampler,
        VkSampler linearClampSampler,
        AtmosphereRenderer atmosphereRenderer,
        CloudRenderer cloudRenderer)
    {
        _renderer = renderer;
        _frameCount = frameCount;
        _atmosphereRenderer = atmosphereRenderer;
        _cloudRenderer = cloudRenderer;
        _offScreenTarget = offScreenTarget;
        _pointClampSampler = pointClampSampler;
        _linearClampSampler = linearClampSampler;
        // log2(128) = 7 plus the base level gives 8, shared by the texture and the sampler's
        // MaxLod.
        _noiseMipLevels = (int)Math.Log2(NOISE_TEXTURE_DIMENSION) + 1;
        _noiseTextureSampler = _renderer.Device.CreateSampler(Presets.Sampler.SamplerLinearRepeat with
        {
            MaxLod = _noiseMipLevels
        });

        _cloudRenderer?.SetVolumetricTrailRenderer(this);

        CreateBuffers();
        GenerateWorleyNoise();
        CreateFrameResources();
    }

    #endregion

    #region PROPERTIES

    /// <summary>
    /// True when a cloud renderer is set; the raymarch pass needs its low-resolution targets and
    /// descriptor sets.
    /// </summary>
    public bool CanRenderWithUpscaling => _cloudRenderer != null;
    public bool ShowDebugWindow
    {
        get => _plumeTrailSegmentsManager.ShowWindow;
        set => _plumeTrailSegmentsManager.ShowWindow = value;
    }

    #endregion

    #region METHODS

    /// <summary>
    /// Unregisters from the old renderer before registering with the new one. Pipelines are not
    /// rebuilt here, so the raymarch pipeline keeps the old renderer's targets and layouts until
    /// RebuildFrameResources runs.
    /// </summary>
    public void SetCloudRenderer(CloudRenderer cloudRenderer)
    {
        _cloudRenderer?.SetVolumetricTrailRenderer(null);
        _cloudRenderer = cloudRenderer;
        _cloudRenderer?.SetVolumetricTrailRenderer(this);
    }

    /// <summary>
    /// Thin forward to the segments manager; BeginFrame, SubmitEmitter and EndFrame build the
    /// segment set that PrepareFrame later queries through ShouldRenderVolumetric and
    /// CopySegmentsTo.
    /// </summary>
    public void PrepareTrailSegments() => _plumeTrailSegmentsManager.BeginFrame();

    public void SubmitEmitter(PlumeTrailEmitterState emitter, Celestial parent, double3 positionCcf, float initialRadius, float expandedRadius, bool isActive)
        => _plumeTrailSegmentsManager.SubmitEmitter(emitter, parent, positionCcf, initialRadius, expandedRadius, isActive);

    public void FinalizeTrailSegments(Celestial lodParent) => _plumeTrailSegmentsManager.EndFrame(lodParent);
    public void ClearPlumeTrails() => _plumeTrailSegmentsManager.Clear();
    public void RenderDebugLines(Viewport viewport, Celestial parent) => _plumeTrailSegmentsManager.RenderDebugLines(viewport, parent);
    /// <summary>
    /// Hands OnDrawUi to the manager as a callback, so these settings are drawn inside its debug
    /// window.
    /// </summary>
    public void OnDrawDebugUi() => _plumeTrailSegmentsManager.OnDrawUi(OnDrawUi);
    /// <summary>
    /// Records the whole trail pass into the given command buffer and returns whether anything was
    /// recorded. False means no cloud renderer, an already rendered frameIndex, or nothing to draw
    /// from PrepareFrame. Only a successful run stores frameIndex, so a frame that returned false
    /// early can still be tried again.
    /// </summary>
    public bool RenderWithUpscaling(CommandBuffer commandBuffer, Viewport viewport, Celestial parent,
        int frameIndex,
        VkDescriptorSet atmosphereLutsSet,
        VkDescriptorSet atmosphereDataSet,
        ByteSize atmosphereDataOffset,
        CloudRenderer.VolumetricTrailUpscalingContext upscalingContext)
    {
        // A second call with the same frameIndex, for example from another viewport, returns false
        // without recording anything.
        if (!CanRenderWithUpscaling || _lastUpscaledFrameIndex == frameIndex)
            return false;

        if (!PrepareFrame(viewport, parent, frameIndex, out var pushConstants, out _, out var paramsDynamicOffset, out var segmentCount))
            return false;

        using (commandBuffer.TagRegion(Profiler.GpuTag.VolumetricTrails))
        {
            // Pre-processing is recorded first; its final barrier makes the voxel buffers visible
            // to the raymarch dispatch that follows.
            PerformPreProcessing(commandBuffer, viewport.Index, pushConstants, paramsDynamicOffset, segmentCount);
            PerformRaymarching(commandBuffer, viewport.Index, pushConstants, paramsDynamicOffset, atmosphereLutsSet, atmosphereDataSet, atmosphereDataOffset, upscalingContext);
        }

        _lastUpscaledFrameIndex = frameIndex;
        return true;
    }

    /// <summary>
    /// Gathers visible segments and uploads frame data. Returns false, with every output left at
    /// its default, when the manager has nothing to render or no segment comes back from
    /// CopySegmentsTo; in that case no buffer is written.
    /// </summary>
    private bool PrepareFrame(Viewport viewport, Celestial parent, int frameIndex,
        out VolumetricTrailPushConstants pushConstants,
        out int resourceFrameIndex,
        out ByteSize paramsDynamicOffset,
        out int segmentCount)
    {
        pushConstants = default;
        resourceFrameIndex = 0;
        paramsDynamicOffset = ByteSize.Zero;
        segmentCount = 0;
        if (!_plumeTrailSegmentsManager.ShouldRenderVolumetric)
            return false;

        var camera = viewport.GetCamera();
        var eyeCenteredCameraPositionCCE = camera.GetPositionEgo(parent);
        var cce2Ccf = parent.GetCce2Ccf();
        // The eye-centred position is rotated into the CCF frame and negated to get the camera
        // position handed to the segment copy.
        var cameraPositionCCF = -eyeCenteredCameraPositionCCE.Transform(cce2Ccf);
        // Clamped to at least 1e-5 so a zero or negative MaxDistance setting can't reach the
        // segment copy.
        var maxDistance = Math.Max(1e-5f, MaxDistance);
        // Focal length in pixels is half the viewport height over tan(half FOV), e.g. height 1080
        // with FOV π/2 gives 540 / tan(π/4) = 540; the 1e-6 floor keeps a zero FOV from dividing
        // by zero.
        var focalLengthPixels = viewport.Height * 0.5 / Math.Max(Math.Tan(camera.GetFieldOfView() * 0.5), 1e-6);
        segmentCount = _plumeTrailSegmentsManager.CopySegmentsTo(_trailSegments, parent, cameraPositionCCF, maxDistance, focalLengthPixels, eyeCenteredCameraPositionCCE, parent.GetCcf2Cce());
        if (segmentCount <= 0)
            return false;

        // Maps the ever-growing frame index to a per-frame slot, e.g. frame 7 with 3 frames in
        // flight uses slot 1; the slot selects the params, segment, prepared-cell and indirect
        // regions.
        resourceFrameIndex = frameIndex % _frameCount;
        pushConstants = new VolumetricTrailPushConstants
        {
            ResourceFrameIndex = resourceFrameIndex
        };

        UpdateBuffers(viewport, parent, segmentCount, resourceFrameIndex);
        // Byte offset of this slot's params, passed as the dynamic offset to every pipeline bind.
        paramsDynamicOffset = VolumetricTrailDataStride * resourceFrameIndex;
        return true;
    }

    /// <summary>
    /// Builds the voxel acceleration structure in four stages, each ending in a compute barrier:
    /// clear the fine grid, build the coarse grid, refine it into the fine grid, then compute
    /// empty-voxel skips over the 512 coarse cells.
    /// </summary>
    private void PerformPreProcessing(CommandBuffer commandBuffer, int viewportIndex,
        VolumetricTrailPushConstants pushConstants,
        ByteSize paramsDynamicOffset,
        int segmentCount)
    {
        using (commandBuffer.TagRegion(Profiler.GpuTag.TrailPreProcessing))
        {
            _clearVoxelGrid.BindPipeline(commandBuffer, viewportIndex, [], [(ByteSize32)paramsDynamicOffset], pushConstants);
            // One thread per fine voxel, in groups of 256.
            commandBuffer.Dispatch(Utils.GetComputeThreadGroups1D(VOXEL_COUNT, COARSE_GRID_THREAD_GROUP_SIZE), 1, 1);
            commandBuffer.PipelineBarrier(
                VkPipelineStageFlags.ComputeShader, VkPipelineStageFlags.ComputeShader, 0,
                _computeMemoryBarriers);

            BuildCoarseGrid(commandBuffer, viewportIndex, pushConstants, segmentCount, paramsDynamicOffset);
            RefineCoarseGridIntoFineGrid(commandBuffer, viewportIndex, pushConstants, paramsDynamicOffset);

            _buildEmptyVoxelSkips.BindPipeline(commandBuffer, viewportIndex, [], [(ByteSize32)paramsDynamicOffset], pushConstants);
            commandBuffer.Dispatch(Utils.GetComputeThreadGroups1D(COARSE_GRID_VOXEL_COUNT, COARSE_GRID_THREAD_GROUP_SIZE), 1, 1);
            commandBuffer.PipelineBarrier(
                VkPipelineStageFlags.ComputeShader, VkPipelineStageFlags.ComputeShader, 0,
                _computeMemoryBarriers);
        }
    }

    /// <summary>
    /// Coarse binning as six dependent passes separated by barriers: clear the coarse mask words,
    /// count segment/cell overlaps, scan the counts per block, scan the block sums, add the block
    /// offsets, then fill segment IDs at the resulting positions.
    /// </summary>
    private void BuildCoarseGrid(CommandBuffer commandBuffer, int viewportIndex,
        VolumetricTrailPushConstants pushConstants,
        int segmentCount,
        ByteSize paramsDynamicOffset)
    {
        _clearGridBitMask.BindPipeline(commandBuffer, viewportIndex, [], [(ByteSize32)paramsDynamicOffset], pushConstants);
        // 262144 mask words, in groups of 256.
        commandBuffer.Dispatch(Utils.GetComputeThreadGroups1D(COARSE_GRID_MASK_WORD_COUNT, COARSE_GRID_THREAD_GROUP_SIZE), 1, 1);
        BarrierAfterVoxelBuild(commandBuffer);

        _voxelSegmentIntersections.BindPipeline(commandBuffer, viewportIndex, [], [(ByteSize32)paramsDynamicOffset], pushConstants);
        // X covers the segments in groups of 256 threads; Y runs once per coarse cell, so each
        // segment group is dispatched against all 512 cells.
        var segmentWorkGroups = Utils.GetComputeThreadGroups1D(segmentCount, COARSE_GRID_THREAD_GROUP_SIZE);
        commandBuffer.Dispatch(segmentWorkGroups, COARSE_GRID_VOXEL_COUNT, 1);
        BarrierAfterVoxelBuild(commandBuffer);

        _scanCullingSegmentCounts.BindPipeline(commandBuffer, viewportIndex, [], [(ByteSize32)paramsDynamicOffset], pushConstants);
        // Two blocks of 256 cover the 512 coarse cells, which is why the block sums need only a
        // single group to scan.
        commandBuffer.Dispatch(COARSE_GRID_SCAN_BLOCK_COUNT, 1, 1);
        BarrierAfterVoxelBuild(commandBuffer);

        _scanCoarseGridBlockSums.BindPipeline(commandBuffer, viewportIndex, [], [(ByteSize32)paramsDynamicOffset], pushConstants);
        commandBuffer.Dispatch(1, 1, 1);
        BarrierAfterVoxelBuild(commandBuffer);

        _addCoarseGridBlockOffsets.BindPipeline(commandBuffer, viewportIndex, [], [(ByteSize32)paramsDynamicOffset], pushConstants);
        commandBuffer.Dispatch(Utils.GetComputeThreadGroups1D(COARSE_GRID_VOXEL_COUNT, COARSE_GRID_THREAD_GROUP_SIZE), 1, 1);
        BarrierAfterVoxelBuild(commandBuffer);

        _fillCoarseGridVoxelSegmentIds.BindPipeline(commandBuffer, viewportIndex, [], [(ByteSize32)paramsDynamicOffset], pushConstants);
        // Same segment-by-cell dispatch shape as the counting pass.
        commandBuffer.Dispatch(segmentWorkGroups, COARSE_GRID_VOXEL_COUNT, 1);
        BarrierAfterVoxelBuild(commandBuffer);
    }

    /// <summary>
    /// Refines coarse results into the 32768-voxel grid: clear the counters and prepare per-slot
    /// dispatch arguments, count segment/cell pairs through an indirect dispatch, run a three-pass
    /// scan over 128 blocks, then fill the pairs with a second indirect dispatch reading the same
    /// arguments.
    /// </summary>
    private void RefineCoarseGridIntoFineGrid(CommandBuffer commandBuffer, int viewportIndex,
        VolumetricTrailPushConstants pushConstants,
        ByteSize paramsDynamicOffset)
    {
        using (commandBuffer.TagRegion(Profiler.GpuTag.TrailPrepareRefinement))
        {
            _clearFinalGridAtomicCounts.BindPipeline(commandBuffer, viewportIndex, [], [(ByteSize32)paramsDynamicOffset], pushConstants);
            commandBuffer.Dispatch(Utils.GetComputeThreadGroups1D(VOXEL_COUNT, COARSE_GRID_THREAD_GROUP_SIZE), 1, 1);

            _preparePairRefinement.BindPipeline(commandBuffer, viewportIndex, [], [(ByteSize32)paramsDynamicOffset], pushConstants);
            commandBuffer.Dispatch(Utils.GetComputeThreadGroups1D(VOXEL_COUNT, COARSE_GRID_THREAD_GROUP_SIZE), 1, 1);

            // Besides the global compute barrier, this adds the DrawIndirect stage and the
            // indirect-buffer barrier, so the arguments written by the prepare pass are visible
            // before DispatchIndirect reads them.
            commandBuffer.PipelineBarrier(
                VkPipelineStageFlags.ComputeShader, VkPipelineStageFlags.ComputeShader | VkPipelineStageFlags.DrawIndirect, 0,
                _computeMemoryBarriers, [_pairDispatchIndirectBarrier],
                default);
        }

        // Each frame slot has its own 16-byte argument record, e.g. slot 2 reads from byte 32.
        var pairRefinementIndirectOffset = PairRefinementIndirectStride * pushConstants.ResourceFrameIndex;
        using (commandBuffer.TagRegion(Profiler.GpuTag.TrailCountIntersections))
        {
            _countSegmentCellPairs.BindPipeline(commandBuffer, viewportIndex, [], [(ByteSize32)paramsDynamicOffset], pushConstants);
            // Group counts come from GPU-written arguments, so the CPU never reads the pair count
            // back.
            commandBuffer.DispatchIndirect(_pairRefinementIndirectBuffer.VkBuffer, (ByteSize64)pairRefinementIndirectOffset);
            BarrierAfterVoxelBuild(commandBuffer);
        }

        using (commandBuffer.TagRegion(Profiler.GpuTag.TrailScanCounts))
        {
            _scanFinalGridVoxelCounts.BindPipeline(commandBuffer, viewportIndex, [], [(ByteSize32)paramsDynamicOffset], pushConstants);
            // Same three-pass scan structure as the coarse grid, but over 128 blocks of fine
            // voxels.
            commandBuffer.Dispatch(FINAL_GRID_SCAN_BLOCK_COUNT, 1, 1);
            BarrierAfterVoxelBuild(commandBuffer);

            _scanFinalGridBlockSums.BindPipeline(commandBuffer, viewportIndex, [], [(ByteSize32)paramsDynamicOffset], pushConstants);
            commandBuffer.Dispatch(1, 1, 1);
            BarrierAfterVoxelBuild(commandBuffer);

            _addFinalGridBlockOffsets.BindPipeline(commandBuffer, viewportIndex, [], [(ByteSize32)paramsDynamicOffset], pushConstants);
            commandBuffer.Dispatch(FINAL_GRID_SCAN_BLOCK_COUNT, 1, 1);
            BarrierAfterVoxelBuild(commandBuffer);
        }

        using (commandBuffer.TagRegion(Profiler.GpuTag.TrailFillIntersections))
        {
            _fillSegmentCellPairs.BindPipeline(commandBuffer, viewportIndex, [], [(ByteSize32)paramsDynamicOffset], pushConstants);
            commandBuffer.DispatchIndirect(_pairRefinementIndirectBuffer.VkBuffer, (ByteSize64)pairRefinementIndirectOffset);
            BarrierAfterVoxelBuild(commandBuffer);
        }
    }

    /// <summary>
    /// Shared global compute-to-compute barrier; each pass in the build reads what the one before
    /// it wrote.
    /// </summary>
    private void BarrierAfterVoxelBuild(CommandBuffer commandBuffer)
    {
        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.ComputeShader, VkPipelineStageFlags.ComputeShader, 0,
            _computeMemoryBarriers);
    }

    /// <summary>
    /// The dynamic offsets list the params slot first, then the upscaling, shadow-volume and
    /// atmosphere-data offsets; the four sets are passed in the same order as the layouts given
    /// when the pipeline was built.
    /// </summary>
    private void PerformRaymarching(CommandBuffer commandBuffer, int viewportIndex,
        VolumetricTrailPushConstants pushConstants,
        ByteSize paramsDynamicOffset,
        VkDescriptorSet atmosphereLutsSet,
        VkDescriptorSet atmosphereDataSet,
        ByteSize atmosphereDataOffset,
        CloudRenderer.VolumetricTrailUpscalingContext upscalingContext)
    {
        if (_raymarchingWrapper is null)
            return;

        using (commandBuffer.TagRegion(Profiler.GpuTag.TrailRaymarching))
        {
            _raymarchingWrapper.BindPipeline(
                commandBuffer,
                viewportIndex,
                [atmosphereLutsSet, upscalingContext.UpscalingDataDescriptorSet, upscalingContext.ShadowVolumeDescriptorSet, atmosphereDataSet],
                [(ByteSize32)paramsDynamicOffset, (ByteSize32)upscalingContext.UpscalingDataDynamicOffset, (ByteSize32)upscalingContext.ShadowVolumeDynamicOffset, (ByteSize32)atmosphereDataOffset], 
                pushConstants);
            // 8 × 8 groups over the low-resolution size, e.g. 960 × 544 gives 120 × 68 groups.
            commandBuffer.Dispatch(
                Utils.GetComputeThreadGroups1D(upscalingContext.LowResolutionSize.X, RAYMARCH_COMPUTE_THREAD_GROUP_SIZE),
                Utils.GetComputeThreadGroups1D(upscalingContext.LowResolutionSize.Y, RAYMARCH_COMPUTE_THREAD_GROUP_SIZE),
                1);
        }
    }

    /// <summary>
    /// Swaps in a new off-screen target, whose depth image the raymarch pipeline binds, and
    /// rebuilds all pipelines. Unlike the private overload, this one does not call WaitIdle first.
    /// </summary>
    public void RebuildFrameResources(RenderTarget target)
    {
        _offScreenTarget = target;
        DestroyPipelinesAndTargets();
        CreateFrameResources();
    }

    /// <summary>
    /// Waits for the device to go idle so no submitted work still uses the pipelines being
    /// destroyed; OnDrawUi calls this after a specialization change.
    /// </summary>
    private void RebuildFrameResources()
    {
        _renderer.Device.WaitIdle();
        DestroyPipelinesAndTargets();
        CreateFrameResources();
    }

    #endregion

    #region DISPOSE

    /// <summary>
    /// Creates every buffer once for the lifetime of the renderer; RebuildFrameResources leaves
    /// them in place. Push constants use a single compute-stage range the size of
    /// VolumetricTrailPushConstants, shared by all pipelines.
    /// </summary>
    private void CreateBuffers()
    {
        // === PARAMETERS BUFFER === //
        _pushConstantRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Compute,
            Offset = (ByteSize32)ByteSize.Zero,
            Size = (ByteSize32)ByteSize.Of<VolumetricTrailPushConstants>()
        };
        // Host-visible, coherent and mapped until Dispose, with one aligned VolumetricTrailData
        // slot per frame in flight, so each frame writes only its own slot.
        _paramsBuffer = _renderer.Device.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "VolumetricTrailSegmentParams",
            BufferUsage = VkBufferUsageFlags.UniformBuffer,
            BufferSize = _frameCount * VolumetricTrailDataStride,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });
        _paramsMemory = _paramsBuffer.Map();

        // === SEGMENT BUFFER === //

        _segmentBuffer = _renderer.Device.CreateBuffer(new BufferEx.CreateInfo()
        {
            Name = "VolumetricTrailSegments",
            BufferUsage = VkBufferUsageFlags.StorageBuffer,
            BufferSize = ByteSize.Of<TrailSegmentData>(Elements: MAX_SEGMENT_COUNT * _frameCount),
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });
        // Segment slot f starts at element f × 16384, matching the destination index used by
        // UpdateBuffers.
        _segmentMemory = _segmentBuffer.Map();

        // === SHARED STORAGE BUFFERS === //

        _voxelDataBuffer = CreateDeviceStorageBuffer("VolumetricTrailVoxelData", ByteSize.Of<int2>(Elements: VOXEL_COUNT));
        // The atomic counts buffer appears in the buffer lists of most pre-processing pipelines,
        // coarse and fine stages alike.
        _atomicCountsBuffer = CreateDeviceStorageBuffer("VolumetricTrailAtomicCounts", ByteSize.Of<UInt32>(Elements: VOXEL_COUNT));
        _voxelSegmentIdsBuffer = CreateDeviceStorageBuffer("VolumetricTrailVoxelSegmentIds", ByteSize.Of<Int32>(Elements: MAX_VOXEL_SEGMENT_REFERENCES));
        _coarseCellDataBuffer = CreateDeviceStorageBuffer("VolumetricTrailCoarseCellData", ByteSize.Of<int2>(Elements: COARSE_GRID_VOXEL_COUNT));
        _coarseSegmentIdsBuffer = CreateDeviceStorageBuffer("VolumetricTrailCoarseSegmentIds", ByteSize.Of<Int32>(Elements: MAX_COARSE_SEGMENT_REFERENCES));
        _coarseGridMaskBuffer = CreateDeviceStorageBuffer("VolumetricTrailSegmentCoarseGridMask", ByteSize.Of<UInt32>(Elements: COARSE_GRID_MASK_WORD_COUNT));
        _coarseGridScanBlockSumsBuffer = CreateDeviceStorageBuffer("VolumetricTrailSegmentCoarseGridScanBlockSums", ByteSize.Of<uint>(Elements: COARSE_GRID_SCAN_BLOCK_COUNT));
        // Three float4 values per fine voxel for each frame slot.
        _preparedVoxelCellsBuffer = CreateDeviceStorageBuffer("VolumetricTrailPreparedVoxelCells", ByteSize.Of<float4>(Elements: VOXEL_COUNT * 3 * _frameCount));
        // Also flagged as an indirect buffer so DispatchIndirect can read the uint4 records
        // written by the prepare pass.
        _pairRefinementIndirectBuffer = CreateDeviceStorageBuffer("VolumetricTrailPairRefinementIndirect", PairRefinementIndirectStride * _frameCount, VkBufferUsageFlags.IndirectBuffer);
        _finalGridScanBlockSumsBuffer = CreateDeviceStorageBuffer("VolumetricTrailFinalGridScanBlockSums", ByteSize.Of<uint>(Elements: FINAL_GRID_SCAN_BLOCK_COUNT));

        // Covers the whole buffer, so it orders writes to every frame slot's record, not just the
        // current one.
        _pairDispatchIndirectBarrier = Utils.CreateBarrier(
            _pairRefinementIndirectBuffer.VkBuffer,
            VkAccessFlags.ShaderWrite,
            VkAccessFlags.IndirectCommandRead,
            VK.WHOLE_SIZE);
    }

    private BufferEx CreateDeviceStorageBuffer(string name, ByteSize size, VkBufferUsageFlags additionalUsage = default) =>
        CreateDeviceStorageBuffer(_renderer, name, size, additionalUsage);

    /// <summary>
    /// Device-local storage buffer that can also be a transfer destination; additionalUsage adds
    /// flags such as IndirectBuffer.
    /// </summary>
    internal static BufferEx CreateDeviceStorageBuffer(Core.Renderer renderer, string name, ByteSize size, VkBufferUsageFlags additionalUsage = default)
    {
        var buffer = renderer.Device.CreateBuffer(new BufferEx.CreateInfo()
        {
            Name = name,
            BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.TransferDst | additionalUsage,
            BufferSize = size,
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });
        return buffer;
    }

    /// <summary>
    /// Bakes the 128³ noise volume once. A temporary 8-byte buffer is seeded through a staging
    /// copy; one pass writes a 32-bit float volume, and a second pass reads it and writes the 8-bit
    /// mipmapped result. Both submits are waited on, so the constructor blocks until the texture is
    /// ready, and every temporary object is freed before returning.
    /// </summary>
    private void GenerateWorleyNoise()
    {
        _worleyNoise3dTarget = RenderImage.CreateVolumeStorage(
            _renderer,
            "Raymarched Segment Worley Noise 3D",
            new VkExtent3D(NOISE_TEXTURE_DIMENSION, NOISE_TEXTURE_DIMENSION, NOISE_TEXTURE_DIMENSION),
            VkFormat.R8Unorm,
            _noiseMipLevels);

        var temporaryBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo()
        {
            Name = "RaymarchedSegmentGenerateWorleyNoiseStorageBuffer",
            BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.TransferDst,
            BufferSize = ByteSize.Of<uint2>(),
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });
        using (var stagingPool = _renderer.Allocator.CreateStagingPool(_renderer.GraphicsAndCompute))
        {
            // The staging copy is submitted and waited on before the noise passes, which take this
            // buffer, are recorded.
            var pooledStagingBuffer = stagingPool.AddStagingBuffer<uint2>([new uint2(0u, uint.MaxValue)]);
            var stagingCommandBuffer = stagingPool.NextCommandBuffer();
            stagingCommandBuffer.Begin();
            stagingCommandBuffer.CopyBuffer(pooledStagingBuffer.VkBuffer, temporaryBuffer.VkBuffer, ByteSize.Of<uint2>());
            stagingCommandBuffer.End();
            stagingPool.Submit().Wait();
        }

        // Intermediate full-precision volume with a single mip, needed only until the post-process
        // pass has read it.
        var worleyNoiseTarget = RenderImage.CreateVolumeStorage(
            _renderer,
            "Raymarched Segment Worley Noise Initial",
            new VkExtent3D(NOISE_TEXTURE_DIMENSION, NOISE_TEXTURE_DIMENSION, NOISE_TEXTURE_DIMENSION),
            VkFormat.R32Sfloat);

        var generateWorleyNoisePipeline = new ComputePipelineWrapper(
            [worleyNoiseTarget],
            [],
            [],
            [],
            ModLibrary.Get<ShaderReference>("GenerateWorleyNoiseCompute"),
            [],
            [],
            _frameCount,
            _renderer,
            "VolumetricTrailRenderer.GenerateNoisePass",
            _pointClampSampler,
            _linearClampSampler,
            VkShaderStageFlags.Compute,
            [],
            [temporaryBuffer.VkBuffer]);

        var postProcessWorleyNoisePipeline = new ComputePipelineWrapper(
            [
                worleyNoiseTarget,
                _worleyNoise3dTarget
            ],
            [], [], [],
            ModLibrary.Get<ShaderReference>("PostProcessNoiseCompute"),
            [],
            [],
            _frameCount,
            _renderer,
            "VolumetricTrailRenderer.PostProcessWorleyNoise",
            _pointClampSampler,
            _linearClampSampler,
            VkShaderStageFlags.Compute,
            [],
            [temporaryBuffer.VkBuffer]);

        var device = _renderer.Device;
        var commandBuffer = device.AllocateCommandBuffer(new VkCommandBufferAllocateInfo
        {
            CommandPool = _renderer.GraphicsAndComputeCommandPool,
            Level = VkCommandBufferLevel.Primary
        });


        // X and Y split 128 texels into groups of 8; Z is dispatched as 128 groups directly, not
        // divided by the group size.
        var threadGroups = new int3(Utils.GetComputeThreadGroups(new int2(NOISE_TEXTURE_DIMENSION, NOISE_TEXTURE_DIMENSION), NOISE_COMPUTE_THREAD_GROUP_SIZE), NOISE_TEXTURE_DIMENSION);

        commandBuffer.Begin();
        // Room for two barriers, the most any single flush below adds.
        var barrierBatch = new BarrierBatch(stackalloc VkImageMemoryBarrier2[2]);
        barrierBatch.Add(worleyNoiseTarget, ImageBarrierInfo.Presets.StorageWriteC);
        barrierBatch.SubmitAndFlush(commandBuffer);

        generateWorleyNoisePipeline.BindPipeline(commandBuffer);
        commandBuffer.Dispatch(threadGroups.X, threadGroups.Y, threadGroups.Z);

        // The float volume switches from write to read and the final volume to write before the
        // second pass.
        barrierBatch.Add(worleyNoiseTarget, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.Add(_worleyNoise3dTarget, ImageBarrierInfo.Presets.StorageWriteC);
        barrierBatch.SubmitAndFlush(commandBuffer);

        postProcessWorleyNoisePipeline.BindPipeline(commandBuffer);
        commandBuffer.Dispatch(threadGroups.X, threadGroups.Y, threadGroups.Z);
        // Mip levels are generated before the final barrier leaves the whole volume ready for
        // reads.
        _worleyNoise3dTarget.GenerateMipmaps(commandBuffer);

        barrierBatch.Add(_worleyNoise3dTarget, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.SubmitAndFlush(commandBuffer);

        commandBuffer.End();

        // Blocks without a timeout until the GPU finishes, so the temporary pipelines, image and
        // buffer can be destroyed right after.
        var fence = device.CreateFence();
        _renderer.Graphics.Submit([], [], [commandBuffer], [], fence);
        device.WaitForFence(fence, -1);
        device.DestroyFence(fence);

        device.FreeCommandBuffers(_renderer.GraphicsAndComputeCommandPool, commandBuffer);

        generateWorleyNoisePipeline.Destroy(device);
        postProcessWorleyNoisePipeline.Destroy(device);
        worleyNoiseTarget.Dispose();
        temporaryBuffer.Dispose();
    }

    /// <summary>
    /// Builds the 15 pre-processing pipelines and, when a cloud renderer is set, the raymarch
    /// pipeline. Every pipeline takes the params buffer as a dynamic-offset buffer with a stride of
    /// VolumetricTrailDataStride, which is why each BindPipeline call passes the frame slot's
    /// offset.
    /// </summary>
    private unsafe void CreateFrameResources()
    {
        // Two int constants back to back: offsets 0 and 4, 8 bytes of data in total.
        const int specializationConstantCount = 2;
        var specializationDataSize = ByteSize.Of<int>();
        var mapEntries = stackalloc VkSpecializationMapEntry[specializationConstantCount]
        {
            new()
            {
                ConstantID = (int)RaymarchSpecializationConstant.NoiseAntiTiling,
                Offset = (ByteSize32)((int)RaymarchSpecializationConstant.NoiseAntiTiling * specializationDataSize),
                Size = (ByteSize64)specializationDataSize
            },
            new()
            {
                ConstantID = (int)RaymarchSpecializationConstant.DebugMode,
                Offset = (ByteSize32)((int)RaymarchSpecializationConstant.DebugMode * specializationDataSize),
                Size = (ByteSize64)specializationDataSize
            }
        };
        // The bool becomes 1 or 0; values are read at pipeline creation, so later field changes
        // need a rebuild.
        var specializationValues = stackalloc int[specializationConstantCount]
        {
            UseNoiseAntiTiling ? 1 : 0,
            DebugMode
        };
        var specializationInfo = new VkSpecializationInfo
        {
            MapEntryCount = specializationConstantCount,
            MapEntries = mapEntries,
            DataSize = (ByteSize64)(specializationConstantCount * specializationDataSize),
            Data = specializationValues
        };


        // Each span lists the buffers one pipeline sees, in the order handed to its wrapper;
        // voxelBuildBuffers is shared by the clear and empty-skip pipelines.
        Span<VkBuffer> voxelBuildBuffers =
        [
            _segmentBuffer.VkBuffer,
            _voxelDataBuffer.VkBuffer,
            _atomicCountsBuffer.VkBuffer,
            _voxelSegmentIdsBuffer.VkBuffer
        ];
        // The params buffer is the only dynamic-offset buffer, shared by every pipeline built
        // here.
        Span<VkBuffer> voxelBuildDynamicOffsetBuffers = [_paramsBuffer.VkBuffer];
        Span<ByteSize> voxelBuildDynamicOffsetSizes = [VolumetricTrailDataStride];

        Span<VkBuffer> raymarchBuffers =
        [
            _segmentBuffer.VkBuffer,
            _voxelDataBuffer.VkBuffer,
            _voxelSegmentIdsBuffer.VkBuffer
        ];

        Span<VkBuffer> coarseGridMaskBuffers =
        [
            _atomicCountsBuffer.VkBuffer,
            _coarseGridMaskBuffer.VkBuffer
        ];

        Span<VkBuffer> coarseGridCellBuffers =
        [
            _segmentBuffer.VkBuffer,
            _atomicCountsBuffer.VkBuffer,
            _coarseGridMaskBuffer.VkBuffer
        ];

        Span<VkBuffer> coarseGridOrdinaryScanBuffers =
        [
            _atomicCountsBuffer.VkBuffer,
            _coarseCellDataBuffer.VkBuffer,
            _coarseGridScanBlockSumsBuffer.VkBuffer
        ];

        Span<VkBuffer> coarseGridScanBlockSumsBuffers =
        [
            _coarseGridScanBlockSumsBuffer.VkBuffer
        ];

        Span<VkBuffer> coarseGridBlockOffsetBuffers =
        [
            _atomicCountsBuffer.VkBuffer,
            _coarseCellDataBuffer.VkBuffer,
            _coarseGridScanBlockSumsBuffer.VkBuffer
        ];

        Span<VkBuffer> voxelGridFillSegmentsBuffers =
        [
            _coarseGridMaskBuffer.VkBuffer,
            _coarseCellDataBuffer.VkBuffer,
            _atomicCountsBuffer.VkBuffer,
            _coarseSegmentIdsBuffer.VkBuffer
        ];

        Span<VkBuffer> coarseToFineCellBuffers =
        [
            _coarseCellDataBuffer.VkBuffer,
            _preparedVoxelCellsBuffer.VkBuffer,
            _pairRefinementIndirectBuffer.VkBuffer
        ];

        Span<VkBuffer> coarseRefinedClearBuffers =
        [
            _atomicCountsBuffer.VkBuffer
        ];

        Span<VkBuffer> coarseRefinedBuffers =
        [
            _segmentBuffer.VkBuffer,
            _atomicCountsBuffer.VkBuffer,
            _coarseSegmentIdsBuffer.VkBuffer,
            _preparedVoxelCellsBuffer.VkBuffer,
            _pairRefinementIndirectBuffer.VkBuffer
        ];

        Span<VkBuffer> fineVoxelCountBuffers =
        [
            _atomicCountsBuffer.VkBuffer,
            _voxelDataBuffer.VkBuffer,
            _finalGridScanBlockSumsBuffer.VkBuffer
        ];

        Span<VkBuffer> fineVoxelScanBlockSumsBuffers =
        [
            _finalGridScanBlockSumsBuffer.VkBuffer
        ];

        Span<VkBuffer> fineVoxelBlockOffsetBuffers =
        [
            _atomicCountsBuffer.VkBuffer,
            _voxelDataBuffer.VkBuffer,
            _finalGridScanBlockSumsBuffer.VkBuffer
        ];

        Span<VkBuffer> fineRefinedFillBuffers =
        [
            _segmentBuffer.VkBuffer,
            _atomicCountsBuffer.VkBuffer,
            _coarseSegmentIdsBuffer.VkBuffer,
            _preparedVoxelCellsBuffer.VkBuffer,
            _pairRefinementIndirectBuffer.VkBuffer,
            _voxelDataBuffer.VkBuffer,
            _voxelSegmentIdsBuffer.VkBuffer
        ];

        _clearVoxelGrid = new ComputePipelineWrapper(
            [], [], [], [],
            ModLibrary.Get<ShaderReference>("ClearSegmentVoxelGridCompute"),
            [], [_pushConstantRange],
            _frameCount,
            _renderer,
            nameof(VolumetricTrailRenderer) + ".ClearVoxelGrid",
            _pointClampSampler,
            _linearClampSampler, VkShaderStageFlags.Compute, [], voxelBuildBuffers, null,
            [], [], [], [], default, voxelBuildDynamicOffsetBuffers, voxelBuildDynamicOffsetSizes);
        _clearGridBitMask = new ComputePipelineWrapper(
            [], [], [], [],
            ModLibrary.Get<ShaderReference>("ClearCoarseGridMaskCompute"),
            [], [_pushConstantRange],
            _frameCount,
            _renderer,
            nameof(VolumetricTrailRenderer) + ".ClearCoarseGridMask",
            _pointClampSampler,
            _linearClampSampler, VkShaderStageFlags.Compute, [], coarseGridMaskBuffers, null,
            [], [], [], [], default, voxelBuildDynamicOffsetBuffers, voxelBuildDynamicOffsetSizes);
        _voxelSegmentIntersections = new ComputePipelineWrapper(
            [], [], [], [],
            ModLibrary.Get<ShaderReference>("CountCoarseGridVoxelSegmentsCompute"),
            [], [_pushConstantRange],
            _frameCount,
            _renderer,
            nameof(VolumetricTrailRenderer) + ".CountCoarseGridVoxelSegments",
            _pointClampSampler,
            _linearClampSampler, VkShaderStageFlags.Compute, [], coarseGridCellBuffers, null,
            [], [], [], [], default, voxelBuildDynamicOffsetBuffers, voxelBuildDynamicOffsetSizes);
        _scanCullingSegmentCounts = new ComputePipelineWrapper(
            [], [], [], [],
            ModLibrary.Get<ShaderReference>("ScanCoarseGridVoxelCountsCompute"),
            [], [_pushConstantRange],
            _frameCount,
            _renderer,
            nameof(VolumetricTrailRenderer) + ".ScanCoarseGridVoxelCounts",
            _pointClampSampler,
            _linearClampSampler, VkShaderStageFlags.Compute, [], coarseGridOrdinaryScanBuffers, null,
            [], [], [], [], default, voxelBuildDynamicOffsetBuffers, voxelBuildDynamicOffsetSizes);
        _scanCoarseGridBlockSums = new ComputePipelineWrapper(
            [], [], [], [],
            ModLibrary.Get<ShaderReference>("ScanCoarseGridBlockSumsCompute"),
            [], [_pushConstantRange],
            _frameCount,
            _renderer,
            nameof(VolumetricTrailRenderer) + ".ScanCoarseGridBlockSums",
            _pointClampSampler,
            _linearClampSampler, VkShaderStageFlags.Compute, [], coarseGridScanBlockSumsBuffers, null,
            [], [], [], [], default, voxelBuildDynamicOffsetBuffers, voxelBuildDynamicOffsetSizes);
        _addCoarseGridBlockOffsets = new ComputePipelineWrapper(
            [], [], [], [],
            ModLibrary.Get<ShaderReference>("AddCoarseGridBlockOffsetsCompute"),
            [], [_pushConstantRange],
            _frameCount,
            _renderer,
            nameof(VolumetricTrailRenderer) + ".AddCoarseGridBlockOffsets",
            _pointClampSampler,
            _linearClampSampler, VkShaderStageFlags.Compute, [], coarseGridBlockOffsetBuffers, null,
            [], [], [], [], default, voxelBuildDynamicOffsetBuffers, voxelBuildDynamicOffsetSizes);
        _fillCoarseGridVoxelSegmentIds = new ComputePipelineWrapper(
            [], [], [], [],
            ModLibrary.Get<ShaderReference>("FillCoarseGridVoxelSegmentIdsCompute"),
            [], [_pushConstantRange],
            _frameCount,
            _renderer,
            nameof(VolumetricTrailRenderer) + ".FillCoarseGridVoxelSegmentIds",
            _pointClampSampler,
            _linearClampSampler, VkShaderStageFlags.Compute, [], voxelGridFillSegmentsBuffers, null,
            [], [], [], [], default, voxelBuildDynamicOffsetBuffers, voxelBuildDynamicOffsetSizes);
        _preparePairRefinement = new ComputePipelineWrapper(
            [], [], [], [],
            ModLibrary.Get<ShaderReference>("PrepareTrailPairRefinementCompute"),
            [], [_pushConstantRange],
            _frameCount,
            _renderer,
            nameof(VolumetricTrailRenderer) + ".PreparePairRefinement",
            _pointClampSampler,
            _linearClampSampler, VkShaderStageFlags.Compute, [], coarseToFineCellBuffers, null,
            [], [], [], [], default, voxelBuildDynamicOffsetBuffers, voxelBuildDynamicOffsetSizes);
        _clearFinalGridAtomicCounts = new ComputePipelineWrapper(
            [], [], [], [],
            ModLibrary.Get<ShaderReference>("ClearTrailFinalGridAtomicCountsCompute"),
            [], [_pushConstantRange],
            _frameCount,
            _renderer,
            nameof(VolumetricTrailRenderer) + ".ClearFinalGridAtomicCounts",
            _pointClampSampler,
            _linearClampSampler, VkShaderStageFlags.Compute, [], coarseRefinedClearBuffers, null,
            [], [], [], [], default, voxelBuildDynamicOffsetBuffers, voxelBuildDynamicOffsetSizes);
        _countSegmentCellPairs = new ComputePipelineWrapper(
            [], [], [], [],
            ModLibrary.Get<ShaderReference>("CountTrailSegmentCellPairsCompute"),
            [], [_pushConstantRange],
            _frameCount,
            _renderer,
            nameof(VolumetricTrailRenderer) + ".CountSegmentCellPairs",
            _pointClampSampler,
            _linearClampSampler, VkShaderStageFlags.Compute, [], coarseRefinedBuffers, null,
            [], [], [], [], default, voxelBuildDynamicOffsetBuffers, voxelBuildDynamicOffsetSizes);
        _scanFinalGridVoxelCounts = new ComputePipelineWrapper(
            [], [], [], [],
            ModLibrary.Get<ShaderReference>("ScanTrailFinalGridVoxelCountsCompute"),
            [], [_pushConstantRange],
            _frameCount,
            _renderer,
            nameof(VolumetricTrailRenderer) + ".ScanFinalGridVoxelCounts",
            _pointClampSampler,
            _linearClampSampler, VkShaderStageFlags.Compute, [], fineVoxelCountBuffers, null,
            [], [], [], [], default, voxelBuildDynamicOffsetBuffers, voxelBuildDynamicOffsetSizes);
        _scanFinalGridBlockSums = new ComputePipelineWrapper(
            [], [], [], [],
            ModLibrary.Get<ShaderReference>("ScanTrailFinalGridBlockSumsCompute"),
            [], [_pushConstantRange],
            _frameCount,
            _renderer,
            nameof(VolumetricTrailRenderer) + ".ScanFinalGridBlockSums",
            _pointClampSampler,
            _linearClampSampler, VkShaderStageFlags.Compute, [], fineVoxelScanBlockSumsBuffers, null,
            [], [], [], [], default, voxelBuildDynamicOffsetBuffers, voxelBuildDynamicOffsetSizes);
        _addFinalGridBlockOffsets = new ComputePipelineWrapper(
            [], [], [], [],
            ModLibrary.Get<ShaderReference>("AddTrailFinalGridBlockOffsetsCompute"),
            [], [_pushConstantRange],
            _frameCount,
            _renderer,
            nameof(VolumetricTrailRenderer) + ".AddFinalGridBlockOffsets",
            _pointClampSampler,
            _linearClampSampler, VkShaderStageFlags.Compute, [], fineVoxelBlockOffsetBuffers, null,
            [], [], [], [], default, voxelBuildDynamicOffsetBuffers, voxelBuildDynamicOffsetSizes);
        _fillSegmentCellPairs = new ComputePipelineWrapper(
            [], [], [], [],
            ModLibrary.Get<ShaderReference>("FillTrailSegmentCellPairsCompute"),
            [], [_pushConstantRange],
            _frameCount,
            _renderer,
            nameof(VolumetricTrailRenderer) + ".FillSegmentCellPairs",
            _pointClampSampler,
            _linearClampSampler, VkShaderStageFlags.Compute, [], fineRefinedFillBuffers, null,
            [], [], [], [], default, voxelBuildDynamicOffsetBuffers, voxelBuildDynamicOffsetSizes);
        _buildEmptyVoxelSkips = new ComputePipelineWrapper(
            [], [], [], [],
            ModLibrary.Get<ShaderReference>("BuildSegmentEmptyVoxelSkipsCompute"),
            [], [_pushConstantRange],
            _frameCount,
            _renderer,
            nameof(VolumetricTrailRenderer) + ".BuildEmptyVoxelSkips",
            _pointClampSampler,
            _linearClampSampler, VkShaderStageFlags.Compute, [], voxelBuildBuffers, null,
            [], [], [], [], default, voxelBuildDynamicOffsetBuffers, voxelBuildDynamicOffsetSizes);

        // Without a cloud renderer the raymarch pipeline stays null and only the pre-processing
        // pipelines exist.
        if (_cloudRenderer is { } cloudRenderer)
        {
            // The four low-resolution cloud targets and the off-screen depth image are bound as
            // images, and the noise volume with its own repeat sampler. Only this pipeline
            // receives the specialization constants.
            _raymarchingWrapper = new ComputePipelineWrapper(
                [
                    cloudRenderer.GetLowResolutionCloudColorTarget(),
                    cloudRenderer.GetLowResolutionCloudMotionVectorsTarget(),
                    cloudRenderer.GetLowResolutionCloudDistanceTarget(),
                    cloudRenderer.GetLowResolutionCloudAverageDensityTarget()
                ],
                [_offScreenTarget.DepthImage],
                [],
                [],
                 ModLibrary.Get<ShaderReference>("RaymarchVolumetricTrailCompute"),
                [
                    _atmosphereRenderer.GetAtmosphereLutsDescriptorSetLayout(),
                    cloudRenderer.GetUpscalingDataDescriptorSetLayout(),
                    cloudRenderer.GetShadowVolumeDescriptorSetLayout(),
                    _atmosphereRenderer.GetAtmosphereDataSetLayout()
                ],
                [_pushConstantRange],
                _frameCount,
                _renderer,
                nameof(VolumetricTrailRenderer) + ".Raymarch",
                _pointClampSampler,
                _linearClampSampler,
                VkShaderStageFlags.Compute, [], raymarchBuffers, specializationInfo,
                [], [], [], [_worleyNoise3dTarget], _noiseTextureSampler, 
                voxelBuildDynamicOffsetBuffers,
                voxelBuildDynamicOffsetSizes);
        }
    }

    /// <summary>
    /// Writes this frame slot's segments and parameters into mapped memory; the memory is
    /// host-coherent, so no flush follows.
    /// </summary>
    private void UpdateBuffers(Viewport viewport, Celestial parent, int segmentCount, int resourceFrameIndex)
    {
        var camera = viewport.GetCamera();
        var eyeCenteredCameraPositionCCE = camera.GetPositionEgo(parent);
        var cce2Ccf = parent.GetCce2Ccf();
        var cameraPositionCCF = -eyeCenteredCameraPositionCCE.Transform(cce2Ccf);
        var maxDistance = Math.Max(1e-5f, MaxDistance);
        var firstSliceThickness = Math.Max(1e-5f, VoxelDepthFirstSliceThickness);
        // Growth factor that makes 64 geometric slices, starting at firstSliceThickness, span from
        // the camera's near plane to maxDistance.
        var voxelDepthGrowthFactor = FitVoxelDepthGrowthFactor(camera.NearPlane, maxDistance, firstSliceThickness, VOXEL_GRID_DEPTH);
        // Each index writes a distinct element of the frame slot, so the parallel copies don't
        // overlap.
        Parallel.For(0, segmentCount, i =>
        {
            var dest = resourceFrameIndex * MAX_SEGMENT_COUNT + i;
            _segmentMemory.Offset(ByteSize.Of<TrailSegmentData>(dest)).As<TrailSegmentData>() = _trailSegments[i];
        });

        var cce2CcfMatrix = double4x4.CreateFromQuaternion(cce2Ccf);
        // The struct is written straight into the mapped slot by reference.
        ref var parameters = ref _paramsMemory.Offset(VolumetricTrailDataStride * resourceFrameIndex).As<VolumetricTrailData>();
        // Values are clamped on the way in: MinStepSize to at least 0.001, erosion depth to [0,
        // 1], sharpness to [0, 0.999], brightnesses to non-negative. A self-shadow step count of 0
        // uploads an inverse of 0 instead of dividing by zero. Each camera coordinate is a double
        // split into four floats by Utils.SplitDoubleTo4Floats.
        parameters = new VolumetricTrailData
        {
            SegmentCount = segmentCount,
            CoarseGridDimensions = new int4(COARSE_GRID_WIDTH, COARSE_GRID_HEIGHT, COARSE_GRID_DEPTH, COARSE_GRID_VOXEL_COUNT),
            VoxelGridDimensions = new int4(VOXEL_GRID_WIDTH, VOXEL_GRID_HEIGHT, VOXEL_GRID_DEPTH, 0),
            MaxVoxelSegmentReferences = MAX_VOXEL_SEGMENT_REFERENCES,
            MaxCoarseSegmentReferences = MAX_COARSE_SEGMENT_REFERENCES,
            SelfShadowStepCount = SelfShadowStepCount,
            InverseSelfShadowStepCount = SelfShadowStepCount > 0 ? 1f / SelfShadowStepCount : 0f,
            MaxDistance = maxDistance,
            VoxelDepthFirstSliceThickness = firstSliceThickness,
            VoxelDepthGrowthFactor = voxelDepthGrowthFactor,
            MinStepSize = Math.Max(0.001f, MinStepSize),
            StepSizeDistanceScale = Math.Max(0f, StepSizeDistanceScale),
            ErosionMaxDepth = Math.Clamp(ErosionMaxDepth, 0f, 1f),
            ErosionEdgeSharpness = Math.Clamp(ErosionEdgeSharpness, 0f, 0.999f),
            LightBrightness = Math.Max(0f, LightBrightness),
            SkyAmbientBrightness = Math.Max(0f, SkyAmbientBrightness),
            TrailColor = DebugTrailColor,
            CceToCcf = float4x4.Pack(ref cce2CcfMatrix),
            precisionSplitCameraPositionX = Utils.SplitDoubleTo4Floats(cameraPositionCCF.X),
            precisionSplitCameraPositionY = Utils.SplitDoubleTo4Floats(cameraPositionCCF.Y),
            precisionSplitCameraPositionZ = Utils.SplitDoubleTo4Floats(cameraPositionCCF.Z)
        };
    }

    /// <summary>
    /// Finds g so that slices of thickness t, tg, tg², … over the given resolution add up to
    /// farDepth − nearDepth. Example with t = 10, resolution 4 and a total of 150: the uniform
    /// depth 40 is smaller, so the search starts at [1, 2]; 10 × (2⁴ − 1) / (2 − 1) = 150 already
    /// reaches the total, so no doubling happens and bisection converges on g = 2, giving slices
    /// 10, 20, 40, 80.
    /// </summary>
    private static float FitVoxelDepthGrowthFactor(float nearDepth, float farDepth, float firstSliceThickness, int resolution)
    {
        // Floors keep the depth range positive and the thickness and resolution non-zero.
        nearDepth = Math.Max(nearDepth, 0.0001f);
        farDepth = Math.Max(farDepth, nearDepth + 0.0001f);
        firstSliceThickness = Math.Max(firstSliceThickness, 0.001f);
        resolution = Math.Max(resolution, 1);

        var totalDepth = farDepth - nearDepth;
        var uniformDepth = firstSliceThickness * resolution;
        // A range within a relative 1e-5 (at least 0.001) of t × resolution fits uniform slices,
        // so the factor is 1.
        if (Math.Abs(totalDepth - uniformDepth) <= Math.Max(0.001f, totalDepth * 1e-5f))
            return 1f;
        // A range no deeper than one slice also returns 1, since no factor can shrink the first
        // slice.
        if (totalDepth <= firstSliceThickness)
            return 1f;

        // A range longer than the uniform depth needs g > 1 and a shorter one needs g in [0, 1];
        // the bracket is chosen accordingly.
        var low = totalDepth > uniformDepth ? 1d : 0d;
        var high = totalDepth > uniformDepth ? 2d : 1d;

        // Doubles the upper bound until it reaches the total; the distance grows with g, so the
        // root then lies inside [low, high].
        while (GetVoxelDepthDistanceAt(resolution, firstSliceThickness, (float)high) < totalDepth)
            high *= 2d;

        // A fixed 64 bisection steps, using VOXEL_GRID_DEPTH as the count, each halving the
        // bracket.
        for (var i = 0; i < VOXEL_GRID_DEPTH; i++)
        {
            var mid = (low + high) * 0.5;
            var distanceAtMid = GetVoxelDepthDistanceAt(resolution, firstSliceThickness, (float)mid);
            if (distanceAtMid < totalDepth)
                low = mid;
            else
                high = mid;
        }

        return (float)((low + high) * 0.5);
    }

    /// <summary>
    /// Distance from the near plane to the start of a possibly fractional slice: the geometric sum
    /// t(gⁿ − 1)/(g − 1), or t × n when g is within 1e-5 of 1, where that formula would divide by
    /// nearly zero. E.g. t = 10, g = 2, slice 3 gives 10 × 7 = 70.
    /// </summary>
    private static float GetVoxelDepthDistanceAt(float slice, float firstSliceThickness, float growthFactor)
    {
        if (Math.Abs(growthFactor - 1f) <= 1e-5f)
            return firstSliceThickness * slice;

        return firstSliceThickness * (MathF.Pow(growthFactor, slice) - 1f) / (growthFactor - 1f);
    }

    /// <summary>
    /// Depth of a slice boundary; slices below 0 or past resolution are pinned, and the result
    /// never goes beyond farDepth.
    /// </summary>
    private static float GetVoxelDepthAt(float slice, float nearDepth, float farDepth, int resolution, float firstSliceThickness, float growthFactor)
    {
        slice = Math.Clamp(slice, 0f, Math.Max(1f, resolution));
        nearDepth = Math.Max(nearDepth, 0.0001f);
        farDepth = Math.Max(farDepth, nearDepth + 0.0001f);

        var distance = GetVoxelDepthDistanceAt(slice, firstSliceThickness, growthFactor);
        return Math.Min(nearDepth + distance, farDepth);
    }

    /// <summary>
    /// Thickness of slice z as the difference of its two boundaries; near the far end the farDepth
    /// clamp can make it thinner than the geometric value.
    /// </summary>
    private static float GetVoxelThicknessAt(int z, float nearDepth, float farDepth, int resolution, float firstSliceThickness, float growthFactor)
    {
        return GetVoxelDepthAt(z + 1, nearDepth, farDepth, resolution, firstSliceThickness, growthFactor) -
               GetVoxelDepthAt(z, nearDepth, farDepth, resolution, firstSliceThickness, growthFactor);
    }

    /// <summary>
    /// Shows the fitted factor and the thicknesses of slices 0, 32 and 63, using Program's camera
    /// rather than a viewport; without a camera the near plane defaults to 0.01.
    /// </summary>
    private void DrawVoxelDepthThicknessStats()
    {
        var camera = Program.GetCamera();
        var nearDepth = camera?.NearPlane ?? 0.01f;
        var farDepth = Math.Max(MaxDistance, nearDepth + 0.0001f);
        var firstSliceThickness = Math.Max(0.001f, VoxelDepthFirstSliceThickness);
        var voxelDepthGrowthFactor = FitVoxelDepthGrowthFactor(nearDepth, farDepth, firstSliceThickness, VOXEL_GRID_DEPTH);
        // 32 is half of VOXEL_GRID_DEPTH.
        var middleZ = VOXEL_GRID_WIDTH;
        var lastZ = VOXEL_GRID_DEPTH - 1;

        ImGuiHelper.DrawTextWidget("Depth growth", voxelDepthGrowthFactor.ToString("N6"));
        ImGuiHelper.DrawTextWidget("First z thickness", GetVoxelThicknessAt(0, nearDepth, farDepth, VOXEL_GRID_DEPTH, firstSliceThickness, voxelDepthGrowthFactor).ToString("N3"));
        ImGuiHelper.DrawTextWidget("Middle z thickness", GetVoxelThicknessAt(middleZ, nearDepth, farDepth, VOXEL_GRID_DEPTH, firstSliceThickness, voxelDepthGrowthFactor).ToString("N3"));
        ImGuiHelper.DrawTextWidget("Last z thickness", GetVoxelThicknessAt(lastZ, nearDepth, farDepth, VOXEL_GRID_DEPTH, firstSliceThickness, voxelDepthGrowthFactor).ToString("N3"));
    }

    /// <summary>
    /// Only the specialization widgets request a rebuild; every other value is picked up by
    /// UpdateBuffers on the next frame. The rebuild runs after all headers are drawn, so several
    /// changes in one frame cause a single rebuild.
    /// </summary>
    public void OnDrawUi()
    {
        var nodeHeaderFlags = ImGuiTreeNodeFlags.SpanAllColumns | ImGuiTreeNodeFlags.DefaultOpen;
        var rebuildFrameResources = false;
        if (ImGui.CollapsingHeader("Specialization", nodeHeaderFlags))
        {
            ImGuiHelper.BeginColumns(2, false);
            rebuildFrameResources |= ImGuiHelper.DrawCheckbox("noiseAntiTiling", ref UseNoiseAntiTiling);
            rebuildFrameResources |= ImGui.Combo("debugMode", ref DebugMode, DebugModeNames, DebugModeNames.Length);
            ImGuiHelper.EndColumns();
        }

        if (ImGui.CollapsingHeader("Voxel Grid", nodeHeaderFlags))
        {
            ImGuiHelper.BeginColumns(2, false);
            ImGuiHelper.DrawFloat("maxDistance", ref MaxDistance, min: 0.01f, max: 10000000f);
            ImGuiHelper.DrawFloat("voxelFirstSlice", ref VoxelDepthFirstSliceThickness, min: 0.001f);
            DrawVoxelDepthThicknessStats();
            ImGuiHelper.EndColumns();
        }

        if (ImGui.CollapsingHeader("Raymarching", nodeHeaderFlags))
        {
            ImGuiHelper.BeginColumns(2, false);
            ImGuiHelper.DrawFloat("minStepSize", ref MinStepSize, min: 0.001f);
            ImGuiHelper.DrawFloat("stepSizeDistanceScale", ref StepSizeDistanceScale, min: 0f, max: 10f);
            ImGuiHelper.EndColumns();
        }

        if (ImGui.CollapsingHeader("Profile", nodeHeaderFlags))
        {
            ImGuiHelper.BeginColumns(2, false);
            _plumeTrailSegmentsManager.OnDrawProfileUi();
            ImGuiHelper.DrawFloat("erosionMaxDepth", ref ErosionMaxDepth, min: 0f, max: 1f);
            ImGuiHelper.DrawFloat("erosionEdgeSharpness", ref ErosionEdgeSharpness, min: 0f, max: 0.999f);
            ImGuiHelper.EndColumns();
        }

        if (ImGui.CollapsingHeader("Lighting", nodeHeaderFlags))
        {
            ImGuiHelper.BeginColumns(2, false);
            // The slider allows 0 to 64 steps; UpdateBuffers handles 0 by uploading an inverse of
            // 0.
            ImGuiHelper.DrawSliderInt("selfShadowStepCount", ref SelfShadowStepCount, false, 0, VOXEL_GRID_DEPTH, "%u");
            ImGuiHelper.DrawFloat("lightBrightness", ref LightBrightness, min: 0f, max: 1000f);
            ImGuiHelper.DrawFloat("skyAmbientBrightness", ref SkyAmbientBrightness, min: 0f, max: 1000f);
            ImGuiHelper.DrawFloat("trailColor", ref DebugTrailColor);
            ImGuiHelper.EndColumns();
        }

        if (ImGui.CollapsingHeader("Voxel Stats", nodeHeaderFlags))
        {
            ImGuiHelper.BeginColumns(2, false);
            ImGuiHelper.DrawTextWidget("Voxel grid", $"{VOXEL_GRID_WIDTH}x{VOXEL_GRID_HEIGHT}x{VOXEL_GRID_DEPTH}");
            ImGuiHelper.DrawTextWidget("Max voxel refs", MAX_VOXEL_SEGMENT_REFERENCES.ToString());
            ImGuiHelper.EndColumns();
        }

        if (ImGui.CollapsingHeader("VRAM", nodeHeaderFlags))
        {
            ImGuiHelper.BeginColumns(2, false);
            DrawVramStats();
            ImGuiHelper.EndColumns();
        }

        if (rebuildFrameResources)
        {
            RebuildFrameResources();
        }
    }

    /// <summary>
    /// Sums the sizes of the buffers made in CreateBuffers plus the computed noise size; the
    /// temporary noise image and buffer are already freed and not counted.
    /// </summary>
    private void DrawVramStats()
    {
        var noiseTextureByteSize = GetNoiseTextureByteSize();
        var totalByteSize = _paramsBuffer.BufferSize
                            + _segmentBuffer.BufferSize
                            + _voxelDataBuffer.BufferSize
                            + _atomicCountsBuffer.BufferSize
                            + _voxelSegmentIdsBuffer.BufferSize
                            + _coarseCellDataBuffer.BufferSize
                            + _coarseSegmentIdsBuffer.BufferSize
                            + _coarseGridMaskBuffer.BufferSize
                            + _coarseGridScanBlockSumsBuffer.BufferSize
                            + _preparedVoxelCellsBuffer.BufferSize
                            + _pairRefinementIndirectBuffer.BufferSize
                            + _finalGridScanBlockSumsBuffer.BufferSize
                            + noiseTextureByteSize;

        ImGuiHelper.DrawTextWidget("Segments", _segmentBuffer.BufferSize.ToString());
        ImGuiHelper.DrawTextWidget("Params", _paramsBuffer.BufferSize.ToString());
        ImGuiHelper.DrawTextWidget("Voxel data", _voxelDataBuffer.BufferSize.ToString());
        ImGuiHelper.DrawTextWidget("Atomic counts", _atomicCountsBuffer.BufferSize.ToString());
        ImGuiHelper.DrawTextWidget("Voxel segment ids", _voxelSegmentIdsBuffer.BufferSize.ToString());
        ImGuiHelper.DrawTextWidget("Coarse cell data", _coarseCellDataBuffer.BufferSize.ToString());
        ImGuiHelper.DrawTextWidget("Coarse segment ids", _coarseSegmentIdsBuffer.BufferSize.ToString());
        ImGuiHelper.DrawTextWidget("Coarse grid mask", _coarseGridMaskBuffer.BufferSize.ToString());
        ImGuiHelper.DrawTextWidget("Coarse scan sums", _coarseGridScanBlockSumsBuffer.BufferSize.ToString());
        ImGuiHelper.DrawTextWidget("Prepared voxel cells", _preparedVoxelCellsBuffer.BufferSize.ToString());
        ImGuiHelper.DrawTextWidget("Refinement indirect", _pairRefinementIndirectBuffer.BufferSize.ToString());
        ImGuiHelper.DrawTextWidget("Final scan sums", _finalGridScanBlockSumsBuffer.BufferSize.ToString());
        ImGuiHelper.DrawTextWidget("Worley noise 3D", noiseTextureByteSize.ToString());
        ImGuiHelper.DrawTextWidget("VRAM total", totalByteSize.ToString());
    }

    /// <summary>
    /// Sums texels over all mips at one byte each, matching R8Unorm: 128³ + 64³ + … + 1³ = 2396745
    /// bytes for the 8 levels.
    /// </summary>
    private ByteSize GetNoiseTextureByteSize()
    {
        var texelCount = 0;
        for (var mipLevel = 0; mipLevel < _noiseMipLevels; mipLevel++)
        {
            var dimension = Math.Max(1, NOISE_TEXTURE_DIMENSION >> mipLevel);
            texelCount += dimension * dimension * dimension;
        }

        return ByteSize.Of<byte>(Elements: texelCount);
    }

    /// <summary>
    /// Null-conditional so it also works before the first CreateFrameResources; only the raymarch
    /// field is reset to null, because CreateFrameResources may leave it unassigned while it always
    /// reassigns the others.
    /// </summary>
    private void DestroyPipelinesAndTargets()
    {
        _clearVoxelGrid?.Destroy(_renderer.Device);
        _clearGridBitMask?.Destroy(_renderer.Device);
        _voxelSegmentIntersections?.Destroy(_renderer.Device);
        _scanCullingSegmentCounts?.Destroy(_renderer.Device);
        _scanCoarseGridBlockSums?.Destroy(_renderer.Device);
        _addCoarseGridBlockOffsets?.Destroy(_renderer.Device);
        _fillCoarseGridVoxelSegmentIds?.Destroy(_renderer.Device);
        _preparePairRefinement?.Destroy(_renderer.Device);
        _clearFinalGridAtomicCounts?.Destroy(_renderer.Device);
        _countSegmentCellPairs?.Destroy(_renderer.Device);
        _scanFinalGridVoxelCounts?.Destroy(_renderer.Device);
        _scanFinalGridBlockSums?.Destroy(_renderer.Device);
        _addFinalGridBlockOffsets?.Destroy(_renderer.Device);
        _fillSegmentCellPairs?.Destroy(_renderer.Device);
        _buildEmptyVoxelSkips?.Destroy(_renderer.Device);
        _raymarchingWrapper?.Destroy(_renderer.Device);
        _raymarchingWrapper = null;
    }

    /// <summary>
    /// Pipelines go first, then the mappings are released before their buffers. Only the noise
    /// sampler is destroyed; the two samplers passed to the constructor are left alone.
    /// </summary>
    public void Dispose()
    {
        DestroyPipelinesAndTargets();

        _paramsMemory.Dispose();
        _segmentMemory.Dispose();
        _paramsBuffer.Dispose();
        _segmentBuffer.Dispose();
        _voxelDataBuffer.Dispose();
        _atomicCountsBuffer.Dispose();
        _voxelSegmentIdsBuffer.Dispose();
        _coarseCellDataBuffer.Dispose();
        _coarseSegmentIdsBuffer.Dispose();
        _coarseGridMaskBuffer.Dispose();
        _coarseGridScanBlockSumsBuffer.Dispose();
        _preparedVoxelCellsBuffer.Dispose();
        _pairRefinementIndirectBuffer.Dispose();
        _finalGridScanBlockSumsBuffer.Dispose();
        _worleyNoise3dTarget.Dispose();
        _renderer.Device.DestroySampler(_noiseTextureSampler);
    }

    #endregion
}
