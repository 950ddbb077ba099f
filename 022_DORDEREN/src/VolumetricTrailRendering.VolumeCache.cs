/*
 * Sizes, lays out and fills a set of six 3D atlas images, with a GPU selection step that picks
 * which cells receive a cache slot each frame. The constructor creates the fixed-size selection
 * buffers and the atlases; CreatePipelines must then run before Build, since the pipeline fields
 * stay null until then. Build records three selection passes (cached, large, small), each a chain
 * of six compute dispatches separated by memory barriers. The passes leave three indirect dispatch
 * argument sets in a shared buffer, which the build dispatches read to write the atlases.
 * WriteParams copies the computed slot layouts and clamped settings into the shared parameter
 * block.
 */
using Ellatix;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Maths;
using Ellatix.Numerics;
using Ellatix.ShaderCApi;
using Ellatix.Strings;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;

namespace DORDEREN;

/// <summary>
/// Owns its GPU buffers and atlas images and releases them in Dispose; the compute pipelines are
/// released separately through DestroyPipelines.
/// </summary>
public class VolumetricTrailVolumeCache : IDisposable
{
    /// <summary>
    /// Each scan workgroup covers this many cells; with VOLUME_CACHE_SELECTION_BLOCK_COUNT groups,
    /// 256 × 128 = 32768, which equals VOXEL_COUNT.
    /// </summary>
    public const int VOLUME_CACHE_SELECTION_BLOCK_SIZE = 256;
    public const int VOLUME_CACHE_SELECTION_BLOCK_COUNT = 128;
    /// <summary>
    /// One more entry than VOXEL_COUNT; the clear dispatch is sized from the larger of the two
    /// counts so it spans this buffer too.
    /// </summary>
    public const int VOLUME_CACHE_PRIORITY_HISTOGRAM_SIZE = 32769;
    public const int VOLUME_CACHE_METADATA_COUNT = 8;
    public const int VOLUME_CACHE_ATLAS_COUNT = 6;
    /// <summary>
    /// Equals the summed texel sizes of the six atlas formats below: 8 + 8 + 4 + 4 + 8 + 2 = 34
    /// bytes.
    /// </summary>
    public const int VOLUME_CACHE_BYTES_PER_VOXEL = 34;
    public const int VOLUME_CACHE_BUILD_GROUP_SIZE = 4;
    public const int MAX_DISPATCH_GROUP_COUNT = 65535;
    public const int LARGE_VOLUME_CACHE_RESOLUTION = 16;
    public const int SMALL_VOLUME_CACHE_RESOLUTION = 8;
    public const int TINY_VOLUME_CACHE_RESOLUTION = 4;
    public const int VOLUME_CACHE_SELECTION_PASS_CACHED = 0;
    public const int VOLUME_CACHE_SELECTION_PASS_LARGE = 1;
    public const int VOLUME_CACHE_SELECTION_PASS_SMALL = 2;
    private const int VOXEL_COUNT = 32768;

    /// <summary>
    /// Indexed in step with VolumeCacheAtlasFormats; both arrays need VOLUME_CACHE_ATLAS_COUNT
    /// entries because the atlas creation loop reads them by the same index.
    /// </summary>
    private static readonly string[] VolumeCacheAtlasNames =
    [
        "Volumetric Trail Volume Cache Shape Atlas",
        "Volumetric Trail Volume Cache Motion Atlas",
        "Volumetric Trail Volume Cache Color Atlas",
        "Volumetric Trail Volume Cache Profile Atlas",
        "Volumetric Trail Volume Cache Explosion Noise Atlas",
        "Volumetric Trail Volume Cache Density Atlas"
    ];

    private static readonly VkFormat[] VolumeCacheAtlasFormats =
    [
        VkFormat.R16G16B16A16Sfloat,
        VkFormat.R16G16B16A16Sfloat,
        VkFormat.R8G8B8A8Unorm,
        VkFormat.R8G8B8A8Unorm,
        VkFormat.R16G16B16A16Sfloat,
        VkFormat.R16Sfloat
    ];

    private readonly Core.Renderer _renderer;
    private readonly int _frameCount;
    /// <summary>
    /// Supplied by the owner and reused for every compute-to-compute barrier recorded here,
    /// including those between selection passes.
    /// </summary>
    private readonly VkMemoryBarrier[] _computeMemoryBarriers;
    private ComputePipelineWrapper _clearVolumeCacheSelection = null!;
    private ComputePipelineWrapper _scoreVolumeCacheCells = null!;
    private ComputePipelineWrapper _selectVolumeCacheCutoff = null!;
    private ComputePipelineWrapper _scanVolumeCacheSelection = null!;
    private ComputePipelineWrapper _scanVolumeCacheSelectionBlockSums = null!;
    private ComputePipelineWrapper _allocateVolumeCacheCells = null!;
    private ComputePipelineWrapper _buildTrailVolumeCaches = null!;
    private BufferEx _volumeCacheCellMappingBuffer;
    private BufferEx _volumeCacheCellPriorityBuffer;
    private BufferEx _volumeCachePriorityHistogramBuffer;
    private BufferEx _volumeCacheMetadataBuffer;
    private BufferEx _volumeCacheSelectionPrefixBuffer;
    private BufferEx _volumeCacheSelectionBlockSumsBuffer;
    private BufferEx _volumeCacheCellListBuffer;
    private BufferEx _volumeCacheBuildIndirectBuffer;
    /// <summary>
    /// Makes the selection passes' writes to the indirect argument buffer visible to the
    /// DispatchIndirect reads in Build.
    /// </summary>
    private VkBufferMemoryBarrier _volumeCacheBuildIndirectBarrier;
    /// <summary>
    /// Orders this frame's selection writes to the cell mapping after earlier shader reads of it,
    /// so a previous consumer is not overwritten mid-read.
    /// </summary>
    private VkBufferMemoryBarrier _volumeCacheCellMappingRewriteBarrier;
    /// <summary>
    /// Orders this frame's argument writes after the previous Build's indirect reads of the same
    /// buffer.
    /// </summary>
    private VkBufferMemoryBarrier _volumeCacheBuildIndirectRewriteBarrier;
    /// <summary>
    /// X, Y and Z are the slot counts along each atlas axis and W is the total slot count (X × Y ×
    /// Z), as set by the layout search.
    /// </summary>
    private int4 _largeVolumeCacheSlots;
    private int4 _smallVolumeCacheSlots;
    private int4 _tinyVolumeCacheSlots;
    /// <summary>
    /// Byte size of one atlas extent times VOLUME_CACHE_BYTES_PER_VOXEL; shown in the UI only.
    /// </summary>
    private long _volumeCacheAtlasMemoryBytes;
    private RenderImage[] _volumeCacheAtlases = [];
    public bool PreferFarVolumeCacheCells;
    public RenderImage[] Atlases => _volumeCacheAtlases;
    public BufferEx CellMappingBuffer => _volumeCacheCellMappingBuffer;

    /// <summary>
    /// Sum of the eight selection and argument buffers; the atlases are reported separately through
    /// the memory figure in DrawUi.
    /// </summary>
    public ByteSize SelectionBufferSize => _volumeCacheCellMappingBuffer.BufferSize +
                                          _volumeCacheCellPriorityBuffer.BufferSize +
                                          _volumeCachePriorityHistogramBuffer.BufferSize +
                                          _volumeCacheMetadataBuffer.BufferSize +
                                          _volumeCacheSelectionPrefixBuffer.BufferSize +
                                          _volumeCacheSelectionBlockSumsBuffer.BufferSize +
                                          _volumeCacheCellListBuffer.BufferSize +
                                          _volumeCacheBuildIndirectBuffer.BufferSize;
    /// <summary>
    /// Budgets are clamped to 0..1024 when atlases are created, and the clamped value is written
    /// back into these fields; a budget of 0 yields zero slots for that size.
    /// </summary>
    public int LargeVolumeCacheAtlasBudgetMiB = 8;
    public int SmallVolumeCacheAtlasBudgetMiB = 8;
    public int TinyVolumeCacheAtlasBudgetMiB = 8;
    public int VolumeCacheMinimumSegmentCount = 33;
    public float VolumeCacheDistancePriorityBias = 1.0f;
    public bool BoostFrontVolumeCacheCells = true;
    public float FrontVolumeCacheCellPriorityScale = 10.0f;
    public int FrontVolumeCacheCellBoostDepth = 5;
    public bool FrontVolumeCacheCellBoostFalloff = true;
    public int VolumeCacheFallbackSegmentSampleCount = 32;

    /// <summary>
    /// Creates every buffer with a size fixed by the constants, so none of them depend on the
    /// budgets; only the atlases do. The barrier structs are built once here because the buffers
    /// they name never change.
    /// </summary>
    public VolumetricTrailVolumeCache(Core.Renderer renderer, int frameCount, VkMemoryBarrier[] computeMemoryBarriers)
    {
        _renderer = renderer;
        _frameCount = frameCount;
        _computeMemoryBarriers = computeMemoryBarriers;
        _volumeCacheCellMappingBuffer = VolumetricTrailRenderer.CreateDeviceStorageBuffer(
            _renderer,
            "VolumetricTrailVolumeCacheCellMapping",
            ByteSize.Of<int>(VOXEL_COUNT));
        _volumeCacheCellPriorityBuffer = VolumetricTrailRenderer.CreateDeviceStorageBuffer(
            _renderer,
            "VolumetricTrailVolumeCacheCellPriority",
            ByteSize.Of<uint>(VOXEL_COUNT));
        _volumeCachePriorityHistogramBuffer = VolumetricTrailRenderer.CreateDeviceStorageBuffer(
            _renderer,
            "VolumetricTrailVolumeCachePriorityHistogram",
            ByteSize.Of<uint>(VOLUME_CACHE_PRIORITY_HISTOGRAM_SIZE));
        _volumeCacheMetadataBuffer = VolumetricTrailRenderer.CreateDeviceStorageBuffer(
            _renderer,
            "VolumetricTrailVolumeCacheMetadata",
            ByteSize.Of<uint>(VOLUME_CACHE_METADATA_COUNT));
        _volumeCacheSelectionPrefixBuffer = VolumetricTrailRenderer.CreateDeviceStorageBuffer(
            _renderer,
            "VolumetricTrailVolumeCacheSelectionPrefix",
            ByteSize.Of<uint2>(VOXEL_COUNT));
        _volumeCacheSelectionBlockSumsBuffer = VolumetricTrailRenderer.CreateDeviceStorageBuffer(
            _renderer,
            "VolumetricTrailVolumeCacheSelectionBlockSums",
            ByteSize.Of<uint2>(VOLUME_CACHE_SELECTION_BLOCK_COUNT));
        _volumeCacheCellListBuffer = VolumetricTrailRenderer.CreateDeviceStorageBuffer(
            _renderer,
            "VolumetricTrailVolumeCacheCellList",
            ByteSize.Of<int>(VOXEL_COUNT));
        // Nine uints hold three consecutive dispatch argument triples, read at uint offsets 0, 3
        // and 6 by Build.
        _volumeCacheBuildIndirectBuffer = VolumetricTrailRenderer.CreateDeviceStorageBuffer(
            _renderer,
            "VolumetricTrailVolumeCacheBuildIndirect",
            ByteSize.Of<uint>(9),
            VkBufferUsageFlags.IndirectBuffer);
        // Pairs ShaderWrite with IndirectCommandRead so the argument triples written during
        // selection are read correctly by DispatchIndirect.
        _volumeCacheBuildIndirectBarrier = Utils.CreateBarrier(
            _volumeCacheBuildIndirectBuffer.VkBuffer,
            VkAccessFlags.ShaderWrite,
            VkAccessFlags.IndirectCommandRead);
        _volumeCacheCellMappingRewriteBarrier = Utils.CreateBarrier(
            _volumeCacheCellMappingBuffer.VkBuffer,
            VkAccessFlags.ShaderRead,
            VkAccessFlags.ShaderWrite);
        _volumeCacheBuildIndirectRewriteBarrier = Utils.CreateBarrier(
            _volumeCacheBuildIndirectBuffer.VkBuffer,
            VkAccessFlags.IndirectCommandRead,
            VkAccessFlags.ShaderWrite);
        CreateVolumeCacheAtlasResources();
    }

    public void Build(CommandBuffer commandBuffer, int viewportIndex, VolumetricTrailPushConstants pushConstants,
        ByteSize paramsDynamicOffset)
    {
        using (commandBuffer.TagRegion(Profiler.GpuTag.TrailVolumeCacheSelection))
        {
            // Waits for earlier compute and indirect reads before selection rewrites the cell
            // mapping and the argument buffer; DrawIndirect is in the source stages because that
            // stage covers indirect command reads.
            commandBuffer.PipelineBarrier(
                VkPipelineStageFlags.ComputeShader | VkPipelineStageFlags.DrawIndirect,
                VkPipelineStageFlags.ComputeShader,
                VkDependencyFlags.None,
                _computeMemoryBarriers,
                [_volumeCacheCellMappingRewriteBarrier, _volumeCacheBuildIndirectRewriteBarrier],
                []);
            // The three passes differ only in VolumeCacheSelectionPass in the push constants; they
            // share all buffers, so the barrier between them makes each pass see the previous
            // pass's results.
            SelectVolumeCacheCells(commandBuffer, viewportIndex,
                pushConstants with { VolumeCacheSelectionPass = VOLUME_CACHE_SELECTION_PASS_CACHED },
                paramsDynamicOffset);
            BarrierBetweenPasses(commandBuffer);
            SelectVolumeCacheCells(commandBuffer, viewportIndex,
                pushConstants with { VolumeCacheSelectionPass = VOLUME_CACHE_SELECTION_PASS_LARGE },
                paramsDynamicOffset);
            BarrierBetweenPasses(commandBuffer);
            SelectVolumeCacheCells(commandBuffer, viewportIndex,
                pushConstants with { VolumeCacheSelectionPass = VOLUME_CACHE_SELECTION_PASS_SMALL },
                paramsDynamicOffset);
            // Hands the selection results to the build step, covering both the indirect argument
            // reads (DrawIndirect stage) and ordinary compute reads.
            commandBuffer.PipelineBarrier(
                VkPipelineStageFlags.ComputeShader,
                VkPipelineStageFlags.ComputeShader | VkPipelineStageFlags.DrawIndirect,
                VkDependencyFlags.None,
                _computeMemoryBarriers,
                [_volumeCacheBuildIndirectBarrier],
                []);
        }

        using (commandBuffer.TagRegion(Profiler.GpuTag.TrailVolumeCacheBuild))
        {
            // Stack space for one image barrier per atlas; the batch is flushed and then filled
            // again for the read transition below.
            var barriers = new BarrierBatch(stackalloc VkImageMemoryBarrier2[VOLUME_CACHE_ATLAS_COUNT]);
            foreach (var volumeCacheAtlas in _volumeCacheAtlases)
                barriers.Add(volumeCacheAtlas, ImageBarrierInfo.Presets.StorageWriteC);
            barriers.SubmitAndFlush(commandBuffer);
            _buildTrailVolumeCaches.BindPipeline(commandBuffer, viewportIndex, [], [paramsDynamicOffset], pushConstants);
            // One indirect dispatch per argument triple, all on the same pipeline binding; the
            // groups each triple holds are those written by the selection passes.
            commandBuffer.DispatchIndirect(_volumeCacheBuildIndirectBuffer.VkBuffer, ByteSize.Zero);
            commandBuffer.DispatchIndirect(_volumeCacheBuildIndirectBuffer.VkBuffer, ByteSize.Of<uint>(3));
            commandBuffer.DispatchIndirect(_volumeCacheBuildIndirectBuffer.VkBuffer, ByteSize.Of<uint>(6));
            foreach (var volumeCacheAtlas in _volumeCacheAtlases)
                barriers.Add(volumeCacheAtlas, ImageBarrierInfo.Presets.StorageReadC);
            barriers.SubmitAndFlush(commandBuffer);
        }
    }

    /// <summary>
    /// Runs the six selection dispatches in a fixed order: clear, score, cutoff, block scan,
    /// block-sum scan, allocate. Every step reads buffers written by the one before, so each
    /// barrier between them is required; dropping one lets a dispatch read stale data.
    /// </summary>
    private void SelectVolumeCacheCells(CommandBuffer commandBuffer, int viewportIndex,
        VolumetricTrailPushConstants pushConstants, ByteSize paramsDynamicOffset)
    {
        // Group counts come from Utils.GetComputeThreadGroups1D with a block of 256; the clear
        // step uses the larger of VOXEL_COUNT and the histogram size.
        var metadataThreadGroups = Utils.GetComputeThreadGroups1D(VOXEL_COUNT, VOLUME_CACHE_SELECTION_BLOCK_SIZE);
        var histogramThreadGroups = Utils.GetComputeThreadGroups1D(
            int.Max(VOXEL_COUNT, VOLUME_CACHE_PRIORITY_HISTOGRAM_SIZE), VOLUME_CACHE_SELECTION_BLOCK_SIZE);
        _clearVolumeCacheSelection.BindPipeline(commandBuffer, viewportIndex, [], [paramsDynamicOffset], pushConstants);
        commandBuffer.Dispatch(histogramThreadGroups, 1, 1);
        BarrierBetweenPasses(commandBuffer);
        _scoreVolumeCacheCells.BindPipeline(commandBuffer, viewportIndex, [], [paramsDynamicOffset], pushConstants);
        commandBuffer.Dispatch(metadataThreadGroups, 1, 1);
        BarrierBetweenPasses(commandBuffer);
        _selectVolumeCacheCutoff.BindPipeline(commandBuffer, viewportIndex, [], [paramsDynamicOffset], pushConstants);
        commandBuffer.Dispatch(1, 1, 1);
        BarrierBetweenPasses(commandBuffer);
        _scanVolumeCacheSelection.BindPipeline(commandBuffer, viewportIndex, [], [paramsDynamicOffset], pushConstants);
        // One workgroup per block: 128 groups of 256 cells cover all 32768 cells, each leaving one
        // uint2 entry in the block sums buffer.
        commandBuffer.Dispatch(VOLUME_CACHE_SELECTION_BLOCK_COUNT, 1, 1);
        BarrierBetweenPasses(commandBuffer);
        _scanVolumeCacheSelectionBlockSums.BindPipeline(commandBuffer, viewportIndex, [], [paramsDynamicOffset],
            pushConstants);
        // A single workgroup handles the 128 block sums, which the allocate dispatch then reads.
        commandBuffer.Dispatch(1, 1, 1);
        BarrierBetweenPasses(commandBuffer);
        _allocateVolumeCacheCells.BindPipeline(commandBuffer, viewportIndex, [], [paramsDynamicOffset], pushConstants);
        commandBuffer.Dispatch(metadataThreadGroups, 1, 1);
    }

    /// <summary>
    /// Full memory barrier from compute to compute using the shared barrier array, with no buffer-
    /// or image-specific barriers.
    /// </summary>
    private void BarrierBetweenPasses(CommandBuffer commandBuffer)
    {
        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.ComputeShader,
            VkPipelineStageFlags.ComputeShader,
            VkDependencyFlags.None,
            _computeMemoryBarriers);
    }

    /// <summary>
    /// Must run after the atlases exist, because their images are copied into the build pipeline
    /// here. After RecreateAtlases the build pipeline keeps the images from this call until
    /// DestroyPipelines and CreatePipelines run again.
    /// </summary>
    public void CreatePipelines(VkBuffer segmentBuffer, VkBuffer voxelDataBuffer, VkBuffer voxelSegmentIdsBuffer,
        VkBuffer segmentMotionBuffer, VkPushConstantRange pushConstantRange, VkSampler pointClampSampler,
        VkSampler linearClampSampler, Span<VkBuffer> uniformDynamicBuffers, Span<ByteSize> uniformDynamicBufferRanges)
    {
        // All six selection pipelines receive this one list, so each sees the same buffers in the
        // same order.
        Span<VkBuffer> storageBuffers =
        [
            voxelDataBuffer, _volumeCacheCellMappingBuffer.VkBuffer, _volumeCacheCellPriorityBuffer.VkBuffer,
            _volumeCachePriorityHistogramBuffer.VkBuffer, _volumeCacheMetadataBuffer.VkBuffer,
            _volumeCacheSelectionPrefixBuffer.VkBuffer, _volumeCacheSelectionBlockSumsBuffer.VkBuffer,
            _volumeCacheCellListBuffer.VkBuffer, _volumeCacheBuildIndirectBuffer.VkBuffer, segmentBuffer,
            voxelSegmentIdsBuffer
        ];
        // The build pipeline gets a smaller buffer list that includes the motion buffer and the
        // cell list, plus the atlases as storage images.
        Span<VkBuffer> synthesizedAtlasStorageBuffers =
        [
            segmentBuffer, voxelDataBuffer, voxelSegmentIdsBuffer, _volumeCacheCellListBuffer.VkBuffer,
            segmentMotionBuffer
        ];
        // Copies the current atlas references into a new array; later replacement of
        // _volumeCacheAtlases does not change this array.
        Span<IRenderImage> storageImages = _volumeCacheAtlases.ToArray<IRenderImage>();
        _clearVolumeCacheSelection = CreateVolumeCacheSelectionPipeline(
            "ClearTrailVolumeCacheSelectionCompute", "ClearVolumeCacheSelection", storageBuffers, pushConstantRange,
            pointClampSampler, linearClampSampler, uniformDynamicBuffers, uniformDynamicBufferRanges);
        _scoreVolumeCacheCells = CreateVolumeCacheSelectionPipeline(
            "ScoreTrailVolumeCacheCellsCompute", "ScoreVolumeCacheCells", storageBuffers, pushConstantRange,
            pointClampSampler, linearClampSampler, uniformDynamicBuffers, uniformDynamicBufferRanges);
        _selectVolumeCacheCutoff = CreateVolumeCacheSelectionPipeline(
            "SelectTrailVolumeCacheCutoffCompute", "SelectVolumeCacheCutoff", storageBuffers, pushConstantRange,
            pointClampSampler, linearClampSampler, uniformDynamicBuffers, uniformDynamicBufferRanges);
        _scanVolumeCacheSelection = CreateVolumeCacheSelectionPipeline(
            "ScanTrailVolumeCacheSelectionCompute", "ScanVolumeCacheSelection", storageBuffers, pushConstantRange,
            pointClampSampler, linearClampSampler, uniformDynamicBuffers, uniformDynamicBufferRanges);
        _scanVolumeCacheSelectionBlockSums = CreateVolumeCacheSelectionPipeline(
            "ScanTrailVolumeCacheSelectionBlockSumsCompute", "ScanVolumeCacheSelectionBlockSums", storageBuffers,
            pushConstantRange, pointClampSampler, linearClampSampler, uniformDynamicBuffers,
            uniformDynamicBufferRanges);
        _allocateVolumeCacheCells = CreateVolumeCacheSelectionPipeline(
            "AllocateTrailVolumeCacheCellsCompute", "AllocateVolumeCacheCells", storageBuffers, pushConstantRange,
            pointClampSampler, linearClampSampler, uniformDynamicBuffers, uniformDynamicBufferRanges);
        _buildTrailVolumeCaches = new ComputePipelineWrapper(
            storageImages,
            [],
            [],
            [],
            ModLibrary.Get<ShaderReference>("BuildTrailVolumeCachesCompute"),
            [],
            [pushConstantRange],
            _frameCount,
            _renderer,
            "VolumetricTrailVolumeCache.BuildTrailVolumeCaches",
            pointClampSampler,
            linearClampSampler,
            VkShaderStageFlags.Compute,
            [],
            synthesizedAtlasStorageBuffers,
            uniformDynamicBuffers: uniformDynamicBuffers,
            uniformDynamicBufferRanges: uniformDynamicBufferRanges);
    }

    /// <summary>
    /// Builds a selection pipeline with no storage images and the shared buffer list; only the
    /// shader id and the debug name vary between the six callers.
    /// </summary>
    private ComputePipelineWrapper CreateVolumeCacheSelectionPipeline(string shaderId, string name,
        Span<VkBuffer> storageBuffers, VkPushConstantRange pushConstantRange, VkSampler pointClampSampler,
        VkSampler linearClampSampler, Span<VkBuffer> uniformDynamicBuffers, Span<ByteSize> uniformDynamicBufferRanges) =>
        new(
            [],
            [],
            [],
            [],
            ModLibrary.Get<ShaderReference>(shaderId),
            [],
            [pushConstantRange],
            _frameCount,
            _renderer,
            $"VolumetricTrailVolumeCache.{name}",
            pointClampSampler,
            linearClampSampler,
            VkShaderStageFlags.Compute,
            [],
            storageBuffers,
            uniformDynamicBuffers: uniformDynamicBuffers,
            uniformDynamicBufferRanges: uniformDynamicBufferRanges);

    /// <summary>
    /// The null-conditional calls allow this to run before CreatePipelines has set the fields,
    /// which start as null.
    /// </summary>
    public void DestroyPipelines()
    {
        _clearVolumeCacheSelection?.Destroy(_renderer.Device);
        _scoreVolumeCacheCells?.Destroy(_renderer.Device);
        _selectVolumeCacheCutoff?.Destroy(_renderer.Device);
        _scanVolumeCacheSelection?.Destroy(_renderer.Device);
        _scanVolumeCacheSelectionBlockSums?.Destroy(_renderer.Device);
        _allocateVolumeCacheCells?.Destroy(_renderer.Device);
        _buildTrailVolumeCaches?.Destroy(_renderer.Device);
    }

    /// <summary>
    /// Clamps the user settings before they reach the shader, so out-of-range field values cannot
    /// reach the GPU; for example FrontVolumeCacheCellBoostDepth = 100 is sent as 64, and a
    /// negative distance bias as 0.
    /// </summary>
    public void WriteParams(ref VolumetricTrailData data)
    {
        data.VolumeCacheLargeSlotDimensions = _largeVolumeCacheSlots;
        data.VolumeCacheSmallSlotDimensions = _smallVolumeCacheSlots;
        data.VolumeCacheTinySlotDimensions = _tinyVolumeCacheSlots;
        data.VolumeCacheMinimumSegmentCount = int.Max(1, VolumeCacheMinimumSegmentCount);
        data.VolumeCacheDistancePriorityBias = float.Max(0.0f, VolumeCacheDistancePriorityBias);
        data.VolumeCacheSelectionBlockCount = VOLUME_CACHE_SELECTION_BLOCK_COUNT;
        data.VolumeCachePreferFarCells = PreferFarVolumeCacheCells ? 1 : 0;
        // Kept within 1..VOXEL_COUNT, the same range the UI offers.
        data.VolumeCacheFallbackSegmentSampleCount =
            int.Clamp(VolumeCacheFallbackSegmentSampleCount, 1, VOXEL_COUNT);
        data.VolumeCacheFrontCellBoost = BoostFrontVolumeCacheCells ? 1 : 0;
        data.VolumeCacheFrontCellPriorityScale = float.Max(1.0f, FrontVolumeCacheCellPriorityScale);
        data.VolumeCacheFrontCellBoostDepth = int.Clamp(FrontVolumeCacheCellBoostDepth, 1, 64);
        data.VolumeCacheFrontCellBoostFalloff = FrontVolumeCacheCellBoostFalloff ? 1 : 0;
    }

    /// <summary>
    /// Returns false at once when the header is collapsed. Otherwise returns true only when one of
    /// the three budget sliders changed.
    /// </summary>
    public bool DrawUi(ImGuiTreeNodeFlags sectionFlags)
    {
        var changed = false;
        if (!ImGui.CollapsingHeader("Volume Cache"u8, sectionFlags)) return false;
        ImGuiHelper.BeginColumns(2, false);
        // Only the budgets feed the return value; they change the atlas layout, which takes effect
        // through RecreateAtlases, whereas the other settings are read on each WriteParams call.
        changed |= ImGuiHelper.DrawInt("largeVolumeCacheAtlasBudgetMiB"u8, ref LargeVolumeCacheAtlasBudgetMiB, false,
            0, 1024);
        changed |= ImGuiHelper.DrawInt("smallVolumeCacheAtlasBudgetMiB"u8, ref SmallVolumeCacheAtlasBudgetMiB, false, 0,
            1024);
        changed |= ImGuiHelper.DrawInt("tinyVolumeCacheAtlasBudgetMiB"u8, ref TinyVolumeCacheAtlasBudgetMiB, false, 0,
            1024);
        ImGuiHelper.DrawInt("volumeCacheMinimumSegmentCount"u8, ref VolumeCacheMinimumSegmentCount, false, 1, VOXEL_COUNT);
        ImGuiHelper.DrawFloat("volumeCacheDistancePriorityBias"u8, ref VolumeCacheDistancePriorityBias, false,
            0, 100);
        ImGuiHelper.DrawCheckbox("preferFarVolumeCacheCells"u8, ref PreferFarVolumeCacheCells, false);
        ImGuiHelper.DrawCheckbox("boostFrontVolumeCacheCells"u8, ref BoostFrontVolumeCacheCells, false);
        ImGuiHelper.DrawFloat("frontVolumeCacheCellPriorityScale"u8, ref FrontVolumeCacheCellPriorityScale,
            false, 1, 100);
        ImGuiHelper.DrawInt("frontVolumeCacheCellBoostDepth"u8, ref FrontVolumeCacheCellBoostDepth, false, 1, 64);
        ImGuiHelper.DrawCheckbox("frontVolumeCacheCellBoostFalloff"u8, ref FrontVolumeCacheCellBoostFalloff, false);
        ImGuiHelper.DrawInt("volumeCacheFallbackSegmentSampleCount"u8, ref VolumeCacheFallbackSegmentSampleCount,
            false, 1, VOXEL_COUNT);
        // Capacity is the W component, the total slot count, for example 60 for the large slots
        // with the default 8 MiB budget.
        ImGuiHelper.DrawTextWidget("16^3 volume cache capacity"u8,
            _largeVolumeCacheSlots.W.ToString("N0"), 18);
        ImGuiHelper.DrawTextWidget("8^3 volume cache capacity"u8,
            _smallVolumeCacheSlots.W.ToString("N0"), 18);
        ImGuiHelper.DrawTextWidget("4^3 volume cache capacity"u8,
            _tinyVolumeCacheSlots.W.ToString("N0"), 18);
        ImGuiHelper.DrawTextWidget("16^3 volume cache atlas slots"u8,
            $"{_largeVolumeCacheSlots.X}x{_largeVolumeCacheSlots.Y}x{_largeVolumeCacheSlots.Z}", 18);
        ImGuiHelper.DrawTextWidget("8^3 volume cache atlas slots"u8,
            $"{_smallVolumeCacheSlots.X}x{_smallVolumeCacheSlots.Y}x{_smallVolumeCacheSlots.Z}", 18);
        ImGuiHelper.DrawTextWidget("4^3 volume cache atlas slots"u8,
            $"{_tinyVolumeCacheSlots.X}x{_tinyVolumeCacheSlots.Y}x{_tinyVolumeCacheSlots.Z}", 18);
        ImGuiHelper.DrawTextWidget("Volume cache atlas memory"u8,
            $"{(double)_volumeCacheAtlasMemoryBytes / (1024.0 * 1024.0):N2} MiB", 18);
        ImGuiHelper.EndColumns();
        return changed;
    }

    /// <summary>
    /// Disposes the current atlases before allocating new ones, and the new sizes come from the
    /// budget fields as they are at that moment.
    /// </summary>
    public void RecreateAtlases()
    {
        DisposeVolumeCacheAtlases();
        CreateVolumeCacheAtlasResources();
    }

    /// <summary>
    /// Bytes for one cubic slot across all six atlases; for example resolution 16 gives 4096 × 34 =
    /// 139264.
    /// </summary>
    private static long GetVolumeCacheByteSize(int resolution) =>
        (long)resolution * resolution * resolution * VOLUME_CACHE_BYTES_PER_VOXEL;

    /// <summary>
    /// Capacity is the smallest of three limits: the cells still available, the dispatch group
    /// limit, and the budget. Worked for resolution 16 with 8 MiB: 65535 / (16 / 4) = 16383 groups;
    /// 8388608 / 139264 = 60 slots; so the result is min(32768, 16383, 60) = 60.
    /// </summary>
    private static int GetRequestedVolumeCacheCapacity(int resolution, int budgetMiB, int availableCells)
    {
        // Each slot of this resolution takes resolution / VOLUME_CACHE_BUILD_GROUP_SIZE groups
        // along one dimension, so this divides the dispatch group limit by that count; the
        // constants keep the divisor at 1 or more.
        var dispatchCapacity = MAX_DISPATCH_GROUP_COUNT / (resolution / VOLUME_CACHE_BUILD_GROUP_SIZE);
        var budgetBytes = budgetMiB * 1024L * 1024L;
        // Integer division rounds down, so a budget below one slot's size gives 0; for example
        // resolution 8 with 8 MiB gives 8388608 / 17408 = 481.
        var budgetCapacity = budgetBytes / GetVolumeCacheByteSize(resolution);
        return (int)long.Min(int.Min(availableCells, dispatchCapacity), budgetCapacity);
    }

    /// <summary>
    /// Each size tier takes its capacity from the cells left after the tiers before it, then a
    /// brute-force search over large-slot columns and rows picks the atlas shape. All three tiers
    /// share the atlas width and height and are stacked along depth: large slots first, then small,
    /// then tiny. The chosen layout maximises total atlas bytes; on ties it takes the one with the
    /// smallest gap between the longest and shortest axis.
    /// </summary>
    private void CreateVolumeCacheAtlasResources()
    {
        // Writing the clamped values back means the UI shows the range that was actually used.
        LargeVolumeCacheAtlasBudgetMiB = int.Clamp(LargeVolumeCacheAtlasBudgetMiB, 0, 1024);
        SmallVolumeCacheAtlasBudgetMiB = int.Clamp(SmallVolumeCacheAtlasBudgetMiB, 0, 1024);
        TinyVolumeCacheAtlasBudgetMiB = int.Clamp(TinyVolumeCacheAtlasBudgetMiB, 0, 1024);
        // The device's 3D image dimension limit bounds every axis, so the large grid is limited to
        // that limit divided by 16, and never less than 1.
        var maximum3DImageDimension = _renderer.PhysicalDevice.GetProperties().Limits.MaxImageDimension3D;
        var maximumLargeBoxDimension = int.Max(1, maximum3DImageDimension / LARGE_VOLUME_CACHE_RESOLUTION);
        // Two small slots or four tiny slots fit along each axis of one large slot, so the small
        // and tiny grids share the large grid's width and height exactly.
        const int SMALL_CELLS_PER_LARGE_AXIS = LARGE_VOLUME_CACHE_RESOLUTION / SMALL_VOLUME_CACHE_RESOLUTION;
        const int TINY_CELLS_PER_LARGE_AXIS = LARGE_VOLUME_CACHE_RESOLUTION / TINY_VOLUME_CACHE_RESOLUTION;
        var largeVoxelBytes = GetVolumeCacheByteSize(LARGE_VOLUME_CACHE_RESOLUTION);
        var smallVoxelBytes = GetVolumeCacheByteSize(SMALL_VOLUME_CACHE_RESOLUTION);
        var tinyVoxelBytes = GetVolumeCacheByteSize(TINY_VOLUME_CACHE_RESOLUTION);
        // With all three defaults of 8 MiB this gives 60 large, 481 small (from 32708 remaining
        // cells) and 3855 tiny (from 32227 remaining).
        var requestedLargeVolumeCacheCapacity = GetRequestedVolumeCacheCapacity(LARGE_VOLUME_CACHE_RESOLUTION,
            LargeVolumeCacheAtlasBudgetMiB, VOXEL_COUNT);
        var requestedSmallVolumeCacheCapacity =
            GetRequestedVolumeCacheCapacity(SMALL_VOLUME_CACHE_RESOLUTION, SmallVolumeCacheAtlasBudgetMiB,
                VOXEL_COUNT - requestedLargeVolumeCacheCapacity);
        var requestedTinyVolumeCacheCapacity = GetRequestedVolumeCacheCapacity(TINY_VOLUME_CACHE_RESOLUTION,
            TinyVolumeCacheAtlasBudgetMiB,
            VOXEL_COUNT - requestedLargeVolumeCacheCapacity - requestedSmallVolumeCacheCapacity);
        _largeVolumeCacheSlots = default;
        _smallVolumeCacheSlots = default;
        _tinyVolumeCacheSlots = default;
        // If every candidate gives zero bytes, the slots stay default and the extent stays 1×1×1,
        // so the atlases are still created.
        long bestCacheBytes = 0;
        var bestExtentSpread = int.MaxValue;
        var bestExtent = new VkExtent3D(1, 1, 1);
        // The loop tries every columns × rows pair up to the limit; a limit of 128 gives 16384
        // candidates.
        for (var largeColumns = 1; largeColumns <= maximumLargeBoxDimension; ++largeColumns)
        for (var largeRows = 1; largeRows <= maximumLargeBoxDimension; ++largeRows)
        {
            // The layer count fills the remaining capacity by rounding down, and is 0 when columns
            // × rows exceeds the request. Example with 60 requested, columns 4 and rows 4:
            // min(128, 60 / 16) = 3 layers, 48 slots.
            var largeLayers = int.Min(maximumLargeBoxDimension,
                requestedLargeVolumeCacheCapacity / (largeColumns * largeRows));
            var largeCapacity = largeColumns * largeRows * largeLayers;
            var smallColumns = largeColumns * SMALL_CELLS_PER_LARGE_AXIS;
            var smallRows = largeRows * SMALL_CELLS_PER_LARGE_AXIS;
            // Small layers may only use the depth left below the large layers. With a limit of
            // 2048 and 3 large layers: (2048 − 48) / 8 = 250; the request 481 / 64 gives 7 layers,
            // 448 slots. Tiny then has 16 × 16 columns and (2048 − 48 − 56) / 4 = 486 layers free,
            // and 3855 / 256 gives 15 layers, 3840 slots.
            var maximumSmallLayers =
                (maximum3DImageDimension - largeLayers * LARGE_VOLUME_CACHE_RESOLUTION) /
                SMALL_VOLUME_CACHE_RESOLUTION;
            var smallLayers = int.Min(maximumSmallLayers,
                requestedSmallVolumeCacheCapacity / (smallColumns * smallRows));
            var smallCapacity = smallColumns * smallRows * smallLayers;
            var tinyColumns = largeColumns * TINY_CELLS_PER_LARGE_AXIS;
            var tinyRows = largeRows * TINY_CELLS_PER_LARGE_AXIS;
            var maximumTinyLayers =
                (maximum3DImageDimension - largeLayers * LARGE_VOLUME_CACHE_RESOLUTION -
                 smallLayers * SMALL_VOLUME_CACHE_RESOLUTION) / TINY_VOLUME_CACHE_RESOLUTION;
            var tinyLayers = int.Min(maximumTinyLayers,
                requestedTinyVolumeCacheCapacity / (tinyColumns * tinyRows));
            var tinyCapacity = tinyColumns * tinyRows * tinyLayers;
            var atlasBytes = largeCapacity * largeVoxelBytes + smallCapacity * smallVoxelBytes +
                             tinyCapacity * tinyVoxelBytes;
            // Layouts with no slots at all are skipped; the comparison is done in long because
            // capacity times slot bytes can exceed the int range.
            if (atlasBytes <= 0) continue;
            var atlasWidth = largeColumns * LARGE_VOLUME_CACHE_RESOLUTION;
            var atlasHeight = largeRows * LARGE_VOLUME_CACHE_RESOLUTION;
            var atlasDepth = largeLayers * LARGE_VOLUME_CACHE_RESOLUTION +
                             smallLayers * SMALL_VOLUME_CACHE_RESOLUTION +
                             tinyLayers * TINY_VOLUME_CACHE_RESOLUTION;
            var extentSpread = int.Max(atlasWidth, int.Max(atlasHeight, atlasDepth)) -
                               int.Min(atlasWidth, int.Min(atlasHeight, atlasDepth));
            // Keeps the candidate with the most bytes, and on equal bytes one with a strictly
            // smaller spread, so the first layout found wins exact ties. The worked 4×4 case gives
            // 22839296 bytes in a 64×64×164 extent, a spread of 100.
            if (atlasBytes < bestCacheBytes || atlasBytes == bestCacheBytes && extentSpread >= bestExtentSpread)
                continue;
            _largeVolumeCacheSlots = new int4(largeColumns, largeRows, largeLayers, largeCapacity);
            _smallVolumeCacheSlots = new int4(smallColumns, smallRows, smallLayers, smallCapacity);
            _tinyVolumeCacheSlots = new int4(tinyColumns, tinyRows, tinyLayers, tinyCapacity);
            bestExtent = new VkExtent3D(atlasWidth, atlasHeight, atlasDepth);
            bestCacheBytes = atlasBytes;
            bestExtentSpread = extentSpread;
        }

        // Because the slots tile the extent exactly, this equals the chosen atlasBytes; 64 × 64 ×
        // 164 × 34 = 22839296 in the worked case.
        _volumeCacheAtlasMemoryBytes =
            (long)bestExtent.Width * bestExtent.Height * bestExtent.Depth * VOLUME_CACHE_BYTES_PER_VOXEL;
        _volumeCacheAtlases = new RenderImage[VOLUME_CACHE_ATLAS_COUNT];
        for (var atlasIndex = 0; atlasIndex < VOLUME_CACHE_ATLAS_COUNT; ++atlasIndex)
            _volumeCacheAtlases[atlasIndex] = RenderImage.CreateVolumeStorage(_renderer,
                VolumeCacheAtlasNames[atlasIndex], bestExtent, VolumeCacheAtlasFormats[atlasIndex]);
        var device = _renderer.Device;
        // A one-time command buffer moves the new atlases into the StorageReadC layout, which is
        // the state Build transitions from at its start.
        var transitionCommandBuffer = device.AllocateCommandBuffer(new VkCommandBufferAllocateInfo
        {
            CommandPool = _renderer.GraphicsAndComputeCommandPool,
            Level = VkCommandBufferLevel.Primary
        });
        transitionCommandBuffer.Begin();
        var barriers = new BarrierBatch(stackalloc VkImageMemoryBarrier2[VOLUME_CACHE_ATLAS_COUNT]);
        foreach (var volumeCacheAtlas in _volumeCacheAtlases)
            barriers.Add(volumeCacheAtlas, ImageBarrierInfo.Presets.StorageReadC);
        barriers.SubmitAndFlush(transitionCommandBuffer);
        transitionCommandBuffer.End();
        // The fence is created unsignalled, and the CPU blocks until the transition has finished
        // before the command buffer and the fence are freed.
        var transitionFence = device.CreateFence(0);
        _renderer.Graphics.Submit([], [], [transitionCommandBuffer], [], transitionFence);
        device.WaitForFence(transitionFence);
        device.DestroyFence(transitionFence);
        ReadOnlySpan<CommandBuffer> temporaryBuffers = [transitionCommandBuffer];
        device.FreeCommandBuffers(_renderer.GraphicsAndComputeCommandPool, temporaryBuffers);
    }

    /// <summary>
    /// Resets the array to empty, so a second call, or a RecreateAtlases that follows, finds
    /// nothing to dispose.
    /// </summary>
    private void DisposeVolumeCacheAtlases()
    {
        foreach (var volumeCacheAtlas in _volumeCacheAtlases) volumeCacheAtlas.Dispose();
        _volumeCacheAtlases = [];
    }

    /// <summary>
    /// Releases the eight buffers and then the atlases.
    /// </summary>
    public void Dispose()
    {
        _volumeCacheCellMappingBuffer.Dispose();
        _volumeCacheCellPriorityBuffer.Dispose();
        _volumeCachePriorityHistogramBuffer.Dispose();
        _volumeCacheMetadataBuffer.Dispose();
        _volumeCacheSelectionPrefixBuffer.Dispose();
        _volumeCacheSelectionBlockSumsBuffer.Dispose();
        _volumeCacheCellListBuffer.Dispose();
        _volumeCacheBuildIndirectBuffer.Dispose();
        DisposeVolumeCacheAtlases();
    }
}
