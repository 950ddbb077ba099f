/*
 * Builds a per-frame mask of the screen pixels that ImGui draws over, then shrinks it to one value
 * per 8x8-pixel tile that other passes can sample through MaskSet. Each frame, PrepareFrame resets
 * state, AddOccluder may register extra covered rectangles, and RecordMaskGeneration uploads
 * ImGui's vertices into per-frame buffers and replays them into an R8 mask. The same pass adds the
 * occluder rectangles, and then it runs a reduce dispatch and an erode dispatch over the tile
 * images. When generation is skipped, the tile images are cleared to zero so sampling them culls
 * nothing. A second descriptor set, NeutralMaskSet, always points at a zero-filled tile image.
 * Rebuild recreates the size-dependent images and compute wrappers after the swapchain extent
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ellatix;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Ellatix.ShaderCApi;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Core;
using static DORDEREN.Profiler;
using DORDEREN.Rendering;

namespace DORDEREN;

/// <summary>
/// Generates a full-resolution UI coverage mask for UI pixel culling, then reduces it to a conservatively eroded
/// 8x8-pixel tile mask that surface materials use to skip fragment shading under fully covered tiles.
/// </summary>
public sealed partial class UiCoverageMaskSystem : IDisposable
{
    /// <summary>Tile edge length in pixels.</summary>
    public const int TILE_SIZE = 8;

    /// <summary>Number of tiles the covered region erodes inward, keeping edge AA outside the promised covered region.</summary>
    public const int EROSION_TILES = 2;

    /// <summary>
    /// Vertex-stage push constants for the replay pipeline; they map ImGui display coordinates to
    /// NDC.
    /// </summary>
    private struct ReplayPushConstants
    {
        /// <summary>
        /// Equal to 2 / DisplaySize per axis; multiplies an ImGui vertex position.
        /// </summary>
        public float2 Scale;
        /// <summary>
        /// Equal to -1 - DisplayPos * Scale, so that DisplayPos lands on NDC -1.
        /// </summary>
        public float2 Translate;
    }

    /// <summary>
    /// Vertex-stage push constants for the rectangle pipeline, giving the corners of the occluder
    /// already in NDC.
    /// </summary>
    private struct RectPushConstants
    {
        /// <summary>
        /// NDC corner derived from the clamped framebuffer-space minimum of the rectangle.
        /// </summary>
        public float2 MinNdc;
        /// <summary>
        /// NDC corner derived from the clamped framebuffer-space maximum of the rectangle.
        /// </summary>
        public float2 MaxNdc;
    }

    /// <summary>
    /// Prefix for the debug names of the render target, the tile images, the compute wrappers and
    /// the buffers.
    /// </summary>
    private const string NAME = "UiCoverageMask";

    /// <summary>
    /// Static switch for DrawDebugUi; closing the debug window sets it back to false.
    /// </summary>
    public static bool DebugVisualize;
    
    private readonly Renderer _renderer;
    /// <summary>
    /// Set once the neutral tile image has been zeroed; BuildSizedResources resets it because it
    /// creates a new image.
    /// </summary>
    private bool _neutralMaskCleared = false;
    
    /// <summary>
    /// Full-resolution R8 coverage target at swapchain size; it is rebuilt in place rather than
    /// recreated by Rebuild.
    /// </summary>
    private RenderTarget _maskTarget = null!;
    /// <summary>
    /// Raw per-tile coverage written by the reduce dispatch and read by the erode dispatch.
    /// </summary>
    private RenderImage _tileCoverage = null!;
    /// <summary>
    /// Eroded per-tile coverage, bound through MaskSet and shown by the debug window.
    /// </summary>
    private RenderImage _tileCoverageEroded = null!;
    /// <summary>
    /// Tile image that is only ever cleared to zero, bound through NeutralMaskSet.
    /// </summary>
    private RenderImage _tileCoverageNeutral = null!;

    /// <summary>
    /// Compute wrapper that reduces the mask target into _tileCoverage.
    /// </summary>
    private ComputePipelineWrapper _reduceWrapper = null!;
    /// <summary>
    /// Compute wrapper that erodes _tileCoverage into _tileCoverageEroded.
    /// </summary>
    private ComputePipelineWrapper _erodeWrapper = null!;

    // Replay resources
    private readonly List<float4> _occluderRects = new();
    /// <summary>
    /// Layout with one fragment-stage combined image sampler, matching the ImGui texture descriptor
    /// sets that the replay binds.
    /// </summary>
    private DescriptorSetLayoutEx _replayTextureSetLayout;
    private VkPipelineLayout _replayPipelineLayout;
    private VkPipeline _replayPipeline;
    /// <summary>
    /// Pool sized for exactly the two sets allocated from MaskSetLayout.
    /// </summary>
    private DescriptorPoolEx _maskDescriptorPool;
    /// <summary>
    /// Layout with one combined image sampler visible to fragment and compute stages; both mask
    /// sets use it.
    /// </summary>
    public DescriptorSetLayoutEx MaskSetLayout;
    /// <summary>
    /// Points at _tileCoverageEroded and is rewritten by WriteMaskDescriptorSet after every
    /// resource rebuild.
    /// </summary>
    public VkDescriptorSet MaskSet;
    /// <summary>Always-cleared all-zero tile mask for passes that UI coverage must not affect.</summary>
    public VkDescriptorSet NeutralMaskSet;
    private VkPipelineLayout _stampPipelineLayout;
    private VkPipeline _stampPipeline;
    private VkPipelineLayout _rectPipelineLayout;
    private VkPipeline _rectPipeline;
    /// <summary>
    /// Per-frame-in-flight vertex buffers, indexed by frameIndex, so each frame writes into its own
    /// buffer.
    /// </summary>
    private readonly BufferEx[] _vertexBuffers;
    private readonly BufferEx[] _indexBuffers;
    /// <summary>
    /// Persistent host mappings of the matching buffers; they are released together with them.
    /// </summary>
    private readonly MappedMemory[] _vertexMemory;
    private readonly MappedMemory[] _indexMemory;
    /// <summary>
    /// Allocated byte sizes; zero means nothing has been allocated yet for that frame slot, which
    /// Dispose and EnsureBufferCapacity rely on.
    /// </summary>
    private readonly ByteSize[] _vertexBufferSizes;
    private readonly ByteSize[] _indexBufferSizes;

    /// <summary>
    /// Set once both tile images hold zeros; generation resets it because it writes real coverage
    /// into them.
    /// </summary>
    private bool _tileMasksCleared = false;
    /// <summary>
    /// Rebuilt on each replay from ImGui textures whose status is Ok; draw commands using any other
    /// texture ID are skipped.
    /// </summary>
    private readonly HashSet<ImTextureID> _trustedTexIds = new();
    /// <summary>
    /// Lazily registered ImGui texture for the mask target; an Invalid ID means it is not
    /// registered.
    /// </summary>
    private ImTextureRef _debugMaskTexture;
    private ImTextureRef _debugTileTexture;
    public readonly UiCullingProfiler Profiler;

    /// <summary>True when at least one UI command was replayed this frame and the culling contract is active.</summary>
    public bool ActiveThisFrame { get; private set; }

    /// <summary>Extent of the tile-mask images; one texel per mask tile.</summary>
    public VkExtent2D TileExtent => new(
        Utils.GetComputeThreadGroups1D(_maskTarget.Extent.Width, TILE_SIZE),
        Utils.GetComputeThreadGroups1D(_maskTarget.Extent.Height, TILE_SIZE));

    /// <summary>
    /// The call order matters: the mask descriptor sets must exist before BuildSizedResources
    /// writes them, and _maskTarget must exist before CreateMaskPipeline asks it to set up the
    /// pipeline.
    /// </summary>
    public UiCoverageMaskSystem(Renderer renderer)
    {
        _renderer = renderer;

        // Every per-frame array gets one slot per frame in flight, and each starts empty.
        var framesInFlight = renderer.MaxFramesInFlight;
        _vertexBuffers = new BufferEx[framesInFlight];
        _indexBuffers = new BufferEx[framesInFlight];
        _vertexMemory = new MappedMemory[framesInFlight];
        _indexMemory = new MappedMemory[framesInFlight];
        _vertexBufferSizes = new ByteSize[framesInFlight];
        _indexBufferSizes = new ByteSize[framesInFlight];

        Profiler = new UiCullingProfiler(renderer);

        CreateMaskDescriptorSet();
        CreateReplayPipelineLayout();
        BuildSizedResources();
        CreateReplayPipeline();
        CreateRectPipeline();
    }

    /// <summary>Registers a screen-space rectangle as covered for this frame; rects thinner than one pixel are ignored.</summary>
    public void AddOccluder(float2 minScreen, float2 maxScreen)
    {
        // The test uses screen units, before framebuffer scaling; for example, min (10,10) with
        // max (10.5,50) is dropped because its width is 0.5.
        if (maxScreen.X - minScreen.X < 1.0f || maxScreen.Y - minScreen.Y < 1.0f) return;
        _occluderRects.Add(new float4(minScreen.X, minScreen.Y, maxScreen.X, maxScreen.Y));
    }

    /// <summary>
    /// Creates the shared mask layout, a two-set pool, and the per-frame and neutral sets; image
    /// views are attached later by WriteMaskDescriptorSet.
    /// </summary>
    private void CreateMaskDescriptorSet()
    {
        var device = _renderer.Device;

        VkDescriptorSetLayoutBinding maskBinding = new()
        {
            Binding = 0,
            DescriptorType = VkDescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            StageFlags = VkShaderStageFlags.Fragment | VkShaderStageFlags.Compute
        };

        MaskSetLayout = device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
        {
            Bindings = [maskBinding]
        });

        // One per-frame mask and one always-neutral mask.
        _maskDescriptorPool = device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
        {
            MaxSets = 2,
            PoolSizes = [new VkDescriptorPoolSize { Type = VkDescriptorType.CombinedImageSampler, DescriptorCount = 2 }]
        });

        MaskSet = device.AllocateDescriptorSet(_maskDescriptorPool, MaskSetLayout);
        NeutralMaskSet = device.AllocateDescriptorSet(_maskDescriptorPool, MaskSetLayout);
    }

    /// <summary>
    /// Pipeline layout for the replay: set 0 holds the ImGui texture and a vertex push range holds
    /// ReplayPushConstants.
    /// </summary>
    private void CreateReplayPipelineLayout()
    {
        var device = _renderer.Device;

        VkDescriptorSetLayoutBinding textureBinding = new()
        {
            Binding = 0,
            DescriptorType = VkDescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            StageFlags = VkShaderStageFlags.Fragment
        };

        _replayTextureSetLayout = device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
        {
            Bindings = [textureBinding]
        });

        VkPushConstantRange pushRange = new()
        {
            StageFlags = VkShaderStageFlags.Vertex,
            Offset = 0,
            Size = ByteSize.Of<ReplayPushConstants>()
        };

        VkDescriptorSetLayout[] setLayouts = [_replayTextureSetLayout];

        _replayPipelineLayout = _renderer.Device.CreatePipelineLayout(setLayouts, [pushRange]);
    }

    /// <summary>
    /// Rasterizes ImGui's vertices into the R8 mask: the fragment shader writes the coverage
    /// (vertex alpha times texture alpha) to red, and coverages combine as alpha does,
    /// src + dst * (1 - src).
    /// </summary>
    private unsafe void CreateReplayPipeline()
    {
        // One binding with three attributes in ImDrawVert layout: position as two floats at byte
        // 0, UV as two floats at byte 8, and color as four normalized bytes at byte 16.
        var vertexInput = new VertexInput(1, 3)
            .AddBinding(0, ByteSize.Of<ImDrawVert>())
            .AddAttribute(0, 0, VkFormat.R32G32Sfloat, new ByteSize(0))
            .AddAttribute(1, 0, VkFormat.R32G32Sfloat, new ByteSize(8))
            .AddAttribute(2, 0, VkFormat.R8G8B8A8Unorm, new ByteSize(16));

        _replayPipeline = CreateMaskPipeline(_replayPipelineLayout, "UiMaskReplayVert", "UiMaskReplayFrag", vertexInput, Presets.InputAssembly.TriangleList);
    }

    /// <summary>
    /// Draws a registered occluder as a four-vertex strip from the push-constant NDC rectangle;
    /// the fragment shader writes full coverage.
    /// </summary>
    private unsafe void CreateRectPipeline()
    {
        VkPushConstantRange pushRange = new()
        {
            StageFlags = VkShaderStageFlags.Vertex,
            Offset = 0,
            Size = ByteSize.Of<RectPushConstants>()
        };
        // Has no descriptor sets; the rectangle is described entirely by push constants.
        _rectPipelineLayout = _renderer.Device.CreatePipelineLayout([], [pushRange]);
        // Needs no vertex input; the shader forms the four strip corners from the push-constant
        // rectangle.
        _rectPipeline = CreateMaskPipeline(_rectPipelineLayout, "UiMaskRectVert", "UiMaskRectFrag", Presets.VertexInput.None.Ptr, Presets.InputAssembly.TriangleStrip);
    }

    /// <summary>
    /// Shared builder for the replay and rectangle pipelines; both write only the red channel with
    /// the same blend and without depth testing.
    /// </summary>
    private unsafe VkPipeline CreateMaskPipeline(VkPipelineLayout layout, string vertexShader, string fragmentShader,
        VkPipelineVertexInputStateCreateInfo* vertexInput, VkPipelineInputAssemblyStateCreateInfo* inputAssembly)
    {
        Span<VkPipelineShaderStageCreateInfo> stages =
        [
            Presets.ShaderStage.Vertex(ModLibrary.Get<ShaderReference>(vertexShader).Shader!.Value),
            Presets.ShaderStage.Fragment(ModLibrary.Get<ShaderReference>(fragmentShader).Shader!.Value),
        ];

        // Result = src + dst * (1 - src); for example, two overlapping 0.5 coverages give 0.5 +
        // 0.5 * 0.5 = 0.75, and a 1.0 coverage saturates the pixel to 1.0.
        var blendAttachment = new VkPipelineColorBlendAttachmentState
        {
            BlendEnable = true,
            SrcColorBlendFactor = VkBlendFactor.One,
            DstColorBlendFactor = VkBlendFactor.OneMinusSrcColor,
            ColorBlendOp = VkBlendOp.Add,
            SrcAlphaBlendFactor = VkBlendFactor.One,
            DstAlphaBlendFactor = VkBlendFactor.Zero,
            AlphaBlendOp = VkBlendOp.Add,
            ColorWriteMask = VkColorComponentFlags.R
        };
        var blendState = new VkPipelineColorBlendStateCreateInfo { AttachmentCount = 1, Attachments = &blendAttachment };

        var createInfo = new VkGraphicsPipelineCreateInfo
        {
            Layout = layout,
            StageCount = stages.Length,
            Stages = stages.AsPointer(),
            VertexInputState = vertexInput,
            InputAssemblyState = inputAssembly,
            RasterizationState = Presets.Rasterization.Fill.CullNone,
            DepthStencilState = Presets.DepthStencil.NoDepthTest,
            ColorBlendState = &blendState,
            DynamicState = _renderer.DynamicStateInfo,
        };
        // The mask target fills in its own attachment configuration, which is why it must be built
        // before any pipeline.
        _maskTarget.SetupGraphicsPipeline(ref createInfo);

        return _renderer.Device.CreateGraphicsPipeline(default, createInfo);
    }

    /// <summary>
    /// Pipelines and descriptor sets survive a rebuild; only the images, compute wrappers and debug
    /// textures are replaced, and then the descriptors are rewritten.
    /// </summary>
    public void Rebuild()
    {
        DisposeSizedResources();
        BuildSizedResources();
    }

    private void BuildSizedResources()
    {
        // All sizes follow the current swapchain extent; RecordMaskGeneration later skips frames
        // whose ImGui framebuffer size does not match it.
        var size = _renderer.SwapchainExtent;

        if (_maskTarget == null)
        {
            _maskTarget = new RenderTarget(_renderer, NAME, size, VkFormat.R8Unorm, VkFormat.Undefined);
        }
        else
        {
            _maskTarget.Rebuild(size.Width, size.Height);
        }

        // One texel per tile; for example, 1920x1080 gives 240x135.
        var tileExtent = TileExtent;

        _tileCoverage = RenderImage.CreateColorStorage(_renderer, $"{NAME}.TileCoverage", tileExtent, VkFormat.R8Unorm);
        _tileCoverageEroded = RenderImage.CreateColorStorage(_renderer, $"{NAME}.TileCoverageEroded", tileExtent, VkFormat.R8Unorm);
        _tileCoverageNeutral = RenderImage.CreateColorStorage(_renderer, $"{NAME}.TileCoverageNeutral", tileExtent, VkFormat.R8Unorm);
        // The neutral image is new, so it must be zeroed again before it is first sampled.
        _neutralMaskCleared = false;

        // Writes _tileCoverage and reads the mask target color image.
        _reduceWrapper = new ComputePipelineWrapper(
            [_tileCoverage],
            [],
            [],
            [_maskTarget.ColorImage],
            ModLibrary.Get<ShaderReference>("UiMaskTileReduce"),
            [],
            [],
            _renderer.MaxFramesInFlight,
            _renderer,
            $"{NAME}.TileReduce",
            Program.PointClampedSampler,
            Program.LinearClampedSampler);

        // Writes _tileCoverageEroded and reads _tileCoverage, so it must run after the reduce
        // dispatch.
        _erodeWrapper = new ComputePipelineWrapper(
            [_tileCoverageEroded],
            [],
            [],
            [_tileCoverage],
            ModLibrary.Get<ShaderReference>("UiMaskTileErode"),
            [],
            [],
            _renderer.MaxFramesInFlight,
            _renderer,
            $"{NAME}.TileErode",
            Program.PointClampedSampler,
            Program.LinearClampedSampler);

        // Points both sets at the newly created images; without this step the sets would still
        // reference the views that were just disposed.
        WriteMaskDescriptorSet();
        // The new tile images hold no defined content until they are cleared or generated.
        _tileMasksCleared = false;
    }

    /// <summary>
    /// Both images are bound in General layout, the layout the barriers leave them in, and with a
    /// point sampler so that each tile texel is read without filtering.
    /// </summary>
    private unsafe void WriteMaskDescriptorSet()
    {
        VkDescriptorImageInfo imageInfo = new()
        {
            Sampler = Program.PointClampedSampler,
            ImageView = _tileCoverageEroded.ImageView,
            ImageLayout = VkImageLayout.General
        };

        VkDescriptorImageInfo neutralImageInfo = new()
        {
            Sampler = Program.PointClampedSampler,
            ImageView = _tileCoverageNeutral.ImageView,
            ImageLayout = VkImageLayout.General
        };

        InlineArray2<VkWriteDescriptorSet> maskWrites = default;
        maskWrites[0] = new VkWriteDescriptorSet
        {
            DstSet = MaskSet,
            DstBinding = 0,
            DescriptorCount = 1,
            DescriptorType = VkDescriptorType.CombinedImageSampler,
            ImageInfo = &imageInfo
        };
        maskWrites[1] = new VkWriteDescriptorSet
        {
            DstSet = NeutralMaskSet,
            DstBinding = 0,
            DescriptorCount = 1,
            DescriptorType = VkDescriptorType.CombinedImageSampler,
            ImageInfo = &neutralImageInfo
        };

        // Both writes are submitted in one call.
        _renderer.Device.UpdateDescriptorSets(maskWrites);
    }

    /// <summary>
    /// Debug textures go first because they reference image views that are about to be released;
    /// the mask target itself is kept for reuse.
    /// </summary>
    private void DisposeSizedResources()
    {
        DestroyDebugTextures();
        _reduceWrapper?.Destroy(_renderer.Device);
        _erodeWrapper?.Destroy(_renderer.Device);

        _reduceWrapper = null!;
        _erodeWrapper = null!;

        _tileCoverage?.Dispose();
        _tileCoverageEroded?.Dispose();
        _tileCoverageNeutral?.Dispose();
    }

    /// <summary>
    /// Resets per-frame state and makes sure the neutral mask and the tile masks are cleared before they are sampled.
    /// </summary>
    public void PrepareFrame(CommandBuffer commandBuffer)
    {
        // The per-frame state starts inactive with no occluders until RecordMaskGeneration decides
        // otherwise.
        ActiveThisFrame = false;
        _occluderRects.Clear();
        EnsureNeutralMaskCleared(commandBuffer);
        ClearTileMasksIfNeeded(commandBuffer);
    }

    /// <summary>
    /// Records full-resolution rasterization, clear-rects for registered occluders, and both tile-mask reductions after
    /// ImGui render-data finalization.
    /// </summary>
    public void RecordMaskGeneration(CommandBuffer commandBuffer, int frameIndex)
    {
        // Runs again here as well, in case PrepareFrame was not called after a rebuild.
        EnsureNeutralMaskCleared(commandBuffer);

        var drawData = ImGui.GetDrawData();
        // ImGui's display size times its framebuffer scale, truncated; for example, 1280x720 at
        // scale 1.5 gives 1920x1080.
        var framebufferWidth = (int)(drawData.DisplaySize.X * drawData.FramebufferScale.X);
        var framebufferHeight = (int)(drawData.DisplaySize.Y * drawData.FramebufferScale.Y);

        // The mask is produced only when the setting is on, no screenshot is being captured, there
        // is geometry, and the mask target matches the framebuffer exactly.
        var generateThisFrame = GameSettings.UiPixelCulling()
                                && !Program.Instance.IsScreenshotCaptureActive
                                && drawData.TotalVtxCount > 0
                                && framebufferWidth == _maskTarget.Extent.Width
                                && framebufferHeight == _maskTarget.Extent.Height;

        ActiveThisFrame = generateThisFrame;

        if (!generateThisFrame)
        {
            // Occluders registered for a skipped frame are discarded, and the tile images are
            // zeroed so every consumer treats every tile as uncovered.
            _occluderRects.Clear();
            ClearTileMasksIfNeeded(commandBuffer);
            return;
        }

        // Real coverage is about to be written, so the next skipped frame must clear again.
        _tileMasksCleared = false;
        // Pending ImGui texture changes are applied before the replay samples those textures.
        ImGuiBackend.Vulkan.ProcessTextureUpdates(drawData);

        using var tagRegion = commandBuffer.TagRegion(GpuTag.UiCoverageMask);

        UploadDrawData(drawData, frameIndex);
        ReplayDrawData(commandBuffer, drawData, frameIndex, framebufferWidth, framebufferHeight);

        // Reduce the full-resolution coverage to one texel per tile.
        var tileExtent = TileExtent;
        // The dispatch size comes from the tile extent, split into groups of TILE_SIZE per axis.
        var tileGroups = Utils.GetComputeThreadGroups(new int2(tileExtent.Width, tileExtent.Height), TILE_SIZE);

        // Makes _tileCoverage ready for compute storage writes before the reduce dispatch.
        commandBuffer.PipelineBarrier2(_tileCoverage, ImageBarrierInfo.Presets.StorageWriteC);
        _reduceWrapper.BindPipeline(commandBuffer);
        commandBuffer.Dispatch(tileGroups.X, tileGroups.Y, 1);

        // Barrier both images in one batch.
        var batch = new BarrierBatch(stackalloc VkImageMemoryBarrier2[2]);
        batch.Add(_tileCoverage, ImageBarrierInfo.Presets.StorageReadC);
        batch.Add(_tileCoverageEroded, ImageBarrierInfo.Presets.StorageWriteC);
    
        // The reduce output becomes readable and the erode target writable before the second
        // dispatch.
        batch.SubmitAndFlush(commandBuffer);
        
        _erodeWrapper.BindPipeline(commandBuffer);
        commandBuffer.Dispatch(tileGroups.X, tileGroups.Y, 1);
        // Leaves the eroded mask readable by the fragment and compute stages that sample MaskSet.
        commandBuffer.PipelineBarrier2(_tileCoverageEroded, ImageBarrierInfo.Presets.StorageReadFc);
    }

    /// <summary>
    /// Records one fullscreen triangle with the stamp pipeline, sampling the tile mask, when the mask is active this frame.
    /// </summary>
    public void RecordDepthStamp(CommandBuffer commandBuffer)
    {
        // Records nothing on inactive frames or while no stamp pipeline exists.
        if (!ActiveThisFrame || _stampPipeline.IsNull()) return;
        commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _stampPipeline);
        commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, _stampPipelineLayout, 0, [MaskSet]);
        Program.SetViewport(commandBuffer);
        // Three vertices with no buffers draw a single triangle.
        commandBuffer.Draw(3, 1, 0, 0);
    }

    /// <summary>
    /// Zeroes the neutral image once per image lifetime, moving it to transfer layout and then back
    /// to a readable layout.
    /// </summary>
    private unsafe void EnsureNeutralMaskCleared(CommandBuffer commandBuffer)
    {
        if (_neutralMaskCleared)
            return;

        VkClearColorValue clearColor = new()
        {
            Float32 = float4.Zero
        };

        commandBuffer.PipelineBarrier2(_tileCoverageNeutral, ImageBarrierInfo.Presets.TransferDst);
        commandBuffer.ClearColorImage(
            _tileCoverageNeutral.Image,
            VkImageLayout.TransferDstOptimal,
            &clearColor,
            [_tileCoverageNeutral.GetFullRange()]);
        commandBuffer.PipelineBarrier2(_tileCoverageNeutral, ImageBarrierInfo.Presets.StorageReadFc);
        _neutralMaskCleared = true;
    }

    /// <summary>
    /// Zeroes both tile images at most once between generations, so repeated skipped frames record
    /// no extra clears.
    /// </summary>
    private unsafe void ClearTileMasksIfNeeded(CommandBuffer commandBuffer)
    {
        if (_tileMasksCleared)
            return;

        VkClearColorValue clearColor = new()
        {
            Float32 = float4.Zero
        };

        // Mark every mask tile as not-covered so culling is a complete no-op.
        Span<RenderImage> tileImages =
        [
            _tileCoverage,
            _tileCoverageEroded,
        ];

        foreach (var image in tileImages)
        {
            commandBuffer.PipelineBarrier2(image, ImageBarrierInfo.Presets.TransferDst);
            commandBuffer.ClearColorImage(
                image.Image,
                VkImageLayout.TransferDstOptimal,
                &clearColor,
                [image.GetFullRange()]);
            commandBuffer.PipelineBarrier2(image, ImageBarrierInfo.Presets.StorageReadFc);
        }

        _tileMasksCleared = true;
    }

    private void UploadDrawData(ImDrawData drawData, int frameIndex)
    {
        // Byte sizes cover all command lists; for example, 20,000 vertices of 20 bytes give
        // 400,000 bytes.
        var vertexSize = ByteSize.Of<ImDrawVert>((ElementCount)drawData.TotalVtxCount);
        var indexSize = ByteSize.Of<ushort>((ElementCount)drawData.TotalIdxCount);

        // Grows only this frame's buffers, and only when they are too small.
        EnsureBufferCapacity(frameIndex, vertexSize, indexSize);

        var vertexDestination = _vertexMemory[frameIndex].AsSpan<ImDrawVert>();
        var indexDestination = _indexMemory[frameIndex].AsSpan<ushort>();

        var vertexOffset = 0;
        var indexOffset = 0;

        // Lists are copied back to back; the running offsets match the global offsets that
        // ReplayDrawData adds to each command.
        foreach (var commandList in drawData.CmdLists)
        {
            commandList.VtxBuffer.Data.AsSpan((ElementCount)commandList.VtxBuffer.Count)
                .CopyTo(vertexDestination[vertexOffset..]);
            commandList.IdxBuffer.Data.AsSpan((ElementCount)commandList.IdxBuffer.Count)
                .CopyTo(indexDestination[indexOffset..]);

            vertexOffset += commandList.VtxBuffer.Count;
            indexOffset += commandList.IdxBuffer.Count;
        }
    }

    private void EnsureBufferCapacity(int frameIndex, ByteSize vertexSize, ByteSize indexSize)
    {
        // Allocates twice the request, with a 256 KiB floor, so small changes do not reallocate;
        // for example, 400,000 bytes needed allocates 800,000.
        if (_vertexBufferSizes[frameIndex].Bytes < vertexSize.Bytes)
        {
            // Size zero means the slot was never allocated, so there is nothing to release.
            if (_vertexBufferSizes[frameIndex].Bytes > 0)
            {
                _vertexMemory[frameIndex].Dispose();
                _vertexBuffers[frameIndex].Dispose();
            }

            var allocationSize = ByteSize.Max(vertexSize * 2, ByteSize.FromKilobytes(256));

            _vertexBuffers[frameIndex] = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = $"{NAME} Vertex Buffer {frameIndex}",
                BufferUsage = VkBufferUsageFlags.VertexBuffer,
                BufferSize = allocationSize,
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
            });

            _vertexMemory[frameIndex] = _vertexBuffers[frameIndex].Map();
            _vertexBufferSizes[frameIndex] = allocationSize;
        }

        // Indices use the same rule with a 64 KiB floor; for example, 30,000 ushort indices need
        // 60,000 bytes and allocate 120,000.
        if (_indexBufferSizes[frameIndex].Bytes < indexSize.Bytes)
        {
            if (_indexBufferSizes[frameIndex].Bytes > 0)
            {
                _indexMemory[frameIndex].Dispose();
                _indexBuffers[frameIndex].Dispose();
            }

            var allocationSize = ByteSize.Max(indexSize * 2, ByteSize.FromKilobytes(64));

            _indexBuffers[frameIndex] = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = $"{NAME} Index Buffer {frameIndex}",
                BufferUsage = VkBufferUsageFlags.IndexBuffer,
                BufferSize = allocationSize,
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
            });

            _indexMemory[frameIndex] = _indexBuffers[frameIndex].Map();
            _indexBufferSizes[frameIndex] = allocationSize;
        }
    }

    /// <summary>
    /// Clears the mask to zero coverage, draws every eligible ImGui command, then adds the
    /// registered occluders before ending rendering.
    /// </summary>
    private void ReplayDrawData(CommandBuffer commandBuffer, ImDrawData drawData, int frameIndex, int framebufferWidth, int framebufferHeight)
    {
        _maskTarget.BeginRendering(
            commandBuffer,
            new VkClearValue { Color = new VkClearColorValue { Float32 = float4.Zero } },
            default, VkAttachmentLoadOp.Clear);

        commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _replayPipeline);
        commandBuffer.BindVertexBuffer(0, _vertexBuffers[frameIndex]);
        commandBuffer.BindIndexBuffer(_indexBuffers[frameIndex], VkIndexType.Uint16);

        commandBuffer.SetViewport(new VkViewport
        {
            Width = framebufferWidth,
            Height = framebufferHeight,
            MinDepth = 0.0f,
            MaxDepth = 1.0f
        });

        // NDC = (pos - DisplayPos) * 2 / DisplaySize - 1; for example, with DisplayPos 0 and width
        // 1280, x = 640 maps to 0.
        commandBuffer.PushConstants(_replayPipelineLayout, VkShaderStageFlags.Vertex, ByteSize.Zero, new ReplayPushConstants
        {
            Scale = new float2(2.0f / drawData.DisplaySize.X, 2.0f / drawData.DisplaySize.Y),
            Translate = new float2(
                -1.0f - drawData.DisplayPos.X * (2.0f / drawData.DisplaySize.X),
                -1.0f - drawData.DisplayPos.Y * (2.0f / drawData.DisplaySize.Y))
        });

        // The set is rebuilt here on every replay.
        _trustedTexIds.Clear();
        if (drawData.Textures.IsNotNull())
        {
            foreach (var texture in drawData.Textures.Value)
            {
                if (texture.Status == ImTextureStatus.Ok)
                {
                    _trustedTexIds.Add(texture.TexID);
                }
            }
        }

        var clipOffset = drawData.DisplayPos;
        var clipScale = drawData.FramebufferScale;
        // Starts as a null handle, so the first eligible command always binds.
        var boundTextureView = new VkDescriptorSet();
        var globalVertexOffset = 0;
        var globalIndexOffset = 0;

        foreach (var commandList in drawData.CmdLists)
        {
            for (var commandIndex = 0; commandIndex < commandList.CmdBuffer.Count; commandIndex++)
            {
                var command = commandList.CmdBuffer[commandIndex];

                // Callback commands and commands whose texture is missing or not in Ok status add
                // no coverage.
                if (command.UserCallback != 0 || !_trustedTexIds.Contains(command.GetTexID()))
                {
                    continue;
                }

                // ClipRect is moved into framebuffer pixels; for example, (-10,5)-(100,50) at
                // scale 2 gives (-20,10)-(200,100), which clamps to (0,10)-(200,100).
                var clipMin = new float2(
                    (command.ClipRect.X - clipOffset.X) * clipScale.X,
                    (command.ClipRect.Y - clipOffset.Y) * clipScale.Y);
                var clipMax = new float2(
                    (command.ClipRect.Z - clipOffset.X) * clipScale.X,
                    (command.ClipRect.W - clipOffset.Y) * clipScale.Y);

                clipMin = float2.Max(clipMin, float2.Zero);
                clipMax = float2.Min(clipMax, new float2(framebufferWidth, framebufferHeight));

                // Empty or inverted clip regions would produce an invalid scissor, so those
                // commands are skipped.
                if (clipMax.X <= clipMin.X || clipMax.Y <= clipMin.Y)
                {
                    continue;
                }

                commandBuffer.SetScissor(new VkRect2D
                {
                    Offset = new VkOffset2D
                    {
                        X = (int)clipMin.X,
                        Y = (int)clipMin.Y
                    },
                    Extent = new VkExtent2D
                    {
                        Width = (int)(clipMax.X - clipMin.X),
                        Height = (int)(clipMax.Y - clipMin.Y)
                    }
                });

                // The ImGui texture ID is used directly as the descriptor set handle for set 0.
                var textureView = new VkDescriptorSet(command.GetTexID());
                
                Span<VkDescriptorSet> descriptorSets = [textureView];
                
                // The bind is skipped when consecutive commands share the same texture set.
                if (descriptorSets[0].VkHandle != boundTextureView.VkHandle)
                {
                    commandBuffer.BindDescriptorSets(
                        VkPipelineBindPoint.Graphics,
                        _replayPipelineLayout,
                        0,
                        descriptorSets);
                }

                boundTextureView = descriptorSets[0];

                // Per-command offsets are relative to their own list, so the offsets of all
                // earlier lists are added.
                commandBuffer.DrawIndexed(
                    (int)command.ElemCount,
                    1,
                    (int)command.IdxOffset + globalIndexOffset,
                    (int)command.VtxOffset + globalVertexOffset,
                    0);
            }

            globalIndexOffset += commandList.IdxBuffer.Count;
            globalVertexOffset += commandList.VtxBuffer.Count;
        }

        // Registered occluder rects are drawn into the mask after the UI commands.
        if (_occluderRects.Count > 0)
        {
            commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _rectPipeline);
            commandBuffer.SetScissor(new VkRect2D
            {
                Offset = new VkOffset2D { X = 0, Y = 0 },
                Extent = new VkExtent2D { Width = framebufferWidth, Height = framebufferHeight }
            });

            var framebufferSize = new float2(framebufferWidth, framebufferHeight);

            foreach (var rect in _occluderRects)
            {
                // Occluders are given in the same display coordinates as ClipRect and get the same
                // offset, scale and clamping.
                var clipMin = float2.Max((rect.XY - clipOffset) * clipScale, float2.Zero);
                var clipMax = float2.Min((rect.ZW - clipOffset) * clipScale, framebufferSize);

                if (clipMax.X <= clipMin.X || clipMax.Y <= clipMin.Y)
                {
                    continue;
                }

                // For example, with a width of 1920, x = 480 becomes 480 / 1920 * 2 - 1 = -0.5.
                commandBuffer.PushConstants(_rectPipelineLayout, VkShaderStageFlags.Vertex, ByteSize.Zero, new RectPushConstants
                {
                    MinNdc = clipMin / framebufferSize * 2.0f - new float2(1.0f),
                    MaxNdc = clipMax / framebufferSize * 2.0f - new float2(1.0f)
                });
                commandBuffer.Draw(4, 1, 0, 0);
            }

            // The list is emptied after drawing, so occluders must be registered again each frame.
            _occluderRects.Clear();
        }

        // Ends the pass and leaves the mask readable for the reduce dispatch and other sampling
        // stages.
        _maskTarget.EndRendering(commandBuffer, ImageBarrierInfo.Presets.StorageReadFc, ImageBarrierInfo.Presets.DepthSampledReadVfc);
    }

    /// <summary>
    /// The timings and images are shown only while DebugVisualize is set; the images appear only on
    /// active frames, when the masks hold real data.
    /// </summary>
    public void DrawDebugUi()
    {
        if (!DebugVisualize) return;

        var open = true;

        if (ImGui.Begin("UI Coverage Mask", ref open))
        {
            ImGui.Text(ActiveThisFrame ? "Status: ACTIVE" : "Status: INACTIVE (mask cleared)");
            ImGui.Checkbox("Enable UI pixel culling", ref GameSettings.Current.Graphics.UiPixelCulling);

            ImGui.SeparatorText("GPU timings (rolling avg)");
            for (var section = 0; section < UiCullingProfiler.SECTION_COUNT; section++)
            {
                ImGui.Text($"{UiCullingProfiler.SectionNames[section]}: {Profiler.AverageMillis[section]:F3} ms");
            }

            if (ActiveThisFrame)
            {
                CreateDebugTextures();

                var available = ImGui.GetContentRegionAvail();
                var extent = _maskTarget.Extent;
                // Image height follows the mask aspect ratio; for example, 1920x1080 with 400
                // available gives 400x225.
                var aspect = (float)extent.Height / extent.Width;
                var size = new float2(available.X, available.X * aspect);

                ImGui.Text("Eroded tile mask (consumed by culling):");
                ImGui.Image(_debugTileTexture, size);

                ImGui.Text("Full-resolution coverage:");
                ImGui.Image(_debugMaskTexture, size);
            }
        }

        ImGui.End();
        DebugVisualize = open;
    }

    /// <summary>
    /// Registers each image with the ImGui backend on first use only; DisposeSizedResources removes
    /// the registrations on rebuild.
    /// </summary>
    private void CreateDebugTextures()
    {
        if (_debugMaskTexture._TexID == ImTextureID.Invalid)
        {
            _debugMaskTexture = ImGuiBackend.Vulkan.AddTexture(
                Program.PointClampedSampler,
                _maskTarget.ColorImage.ImageView,
                VkImageLayout.General);
        }

        if (_debugTileTexture._TexID == ImTextureID.Invalid)
        {
            _debugTileTexture = ImGuiBackend.Vulkan.AddTexture(
                Program.PointClampedSampler,
                _tileCoverageEroded.ImageView,
                VkImageLayout.General);
        }
    }

    /// <summary>
    /// Unregisters and marks each texture Invalid, so CreateDebugTextures registers it again
    /// against the new views.
    /// </summary>
    private void DestroyDebugTextures()
    {
        if (_debugMaskTexture._TexID != ImTextureID.Invalid)
        {
            ImGuiBackend.Vulkan.RemoveTexture(_debugMaskTexture);
            _debugMaskTexture._TexID = ImTextureID.Invalid;
        }

        if (_debugTileTexture._TexID != ImTextureID.Invalid)
        {
            ImGuiBackend.Vulkan.RemoveTexture(_debugTileTexture);
            _debugTileTexture._TexID = ImTextureID.Invalid;
        }
    }

    /// <summary>
    /// Sized resources, which include the debug textures, are released before the mask target;
    /// pipeline objects are destroyed only when non-null, and buffers only where a size was
    /// recorded.
    /// </summary>
    public void Dispose()
    {
        Profiler.Dispose();
        DisposeSizedResources();
        _maskTarget?.Dispose();

        var device = _renderer.Device;

        if (_replayPipeline.IsNotNull())
        {
            device.DestroyPipeline(_replayPipeline);
        }

        if (_rectPipeline.IsNotNull())
        {
            device.DestroyPipeline(_rectPipeline);
        }

        if (_rectPipelineLayout.IsNotNull())
        {
            device.DestroyPipelineLayout(_rectPipelineLayout);
        }

        if (_stampPipeline.IsNotNull())
        {
            device.DestroyPipeline(_stampPipeline);
        }

        if (_stampPipelineLayout.IsNotNull())
        {
            device.DestroyPipelineLayout(_stampPipelineLayout);
        }

        device.DestroyPipelineLayout(_replayPipelineLayout);
        device.DestroyDescriptorSetLayout(_replayTextureSetLayout);
        device.DestroyDescriptorSetLayout(MaskSetLayout);
        device.DestroyDescriptorPool(_maskDescriptorPool);

        for (var index = 0; index < _vertexBuffers.Length; index++)
        {
            if (_vertexBufferSizes[index].Bytes > 0)
            {
                _vertexMemory[index].Dispose();
                _vertexBuffers[index].Dispose();
            }

            if (_indexBufferSizes[index].Bytes > 0)
            {
                _indexMemory[index].Dispose();
                _indexBuffers[index].Dispose();
            }
        }
    }
}
