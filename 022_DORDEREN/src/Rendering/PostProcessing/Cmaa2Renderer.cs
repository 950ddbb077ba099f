/*
 * Builds and owns the GPU resources for an edge-based anti-aliasing pass that runs on an 8-bit
 * copy of the scene. When the game setting is on, the offscreen scene color is composited into an
 * R8G8B8A8 target. Four compute pipelines are bound to that target, to half-resolution edge and
 * blend-head images, and to candidate, blend-list, control and indirect-argument buffers. A final
 * screenspace blit then draws the LDR target into the caller's final pass. Everything is created
 * together and torn down together, so a resize or a settings change means calling
 * RebuildResources, which re-reads the setting.
 */
using System;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;
using RenderCore.Pipelines;

namespace DORDEREN.Rendering.PostProcessing;

/// <summary>
/// Resource fields stay null while the pass is disabled, and RenderFinalBlit checks _enabled before
/// touching them.
/// </summary>
public class Cmaa2Renderer : IDisposable
{
    private const int CONTROL_BUFFER_ELEMENTS = 16;
    private const int INDIRECT_ARGS_ELEMENTS = 4;
    private const int EDGES_OUTPUT_PIXELS_PER_GROUP = 28;
    private const int DEBUG_DRAW_EDGES_GROUP_SIZE = 16;
    private const bool DEBUG_DRAW_EDGES = false;

    private readonly Renderer _renderer;
    private readonly string _name;
    private readonly int _frameCount;
    private readonly ShaderReference[] _compositeShaders;
    private readonly VkPushConstantRange _compositePushConstantRange;
    private readonly VkSampler _compositeSampler;
    private readonly ShaderReference[] _blitShaders;
    private readonly VkPushConstantRange _blitPushConstantRange;

    /// <summary>
    /// Holds the setting as read by the last CreateResourcesIfNeeded, not the live setting.
    /// </summary>
    private bool _enabled;
    private VkExtent2D _extent;

    private RenderTarget? _sceneLdrTarget;
    private RenderImage? _workingEdges;
    private RenderImage? _blendItemHeads;

    private BufferEx? _shapeCandidatesBuffer;
    private BufferEx? _blendLocationListBuffer;
    private BufferEx? _blendItemListBuffer;
    private BufferEx? _controlBuffer;
    private BufferEx? _indirectArgsBuffer;

    private uint _candidateCapacity;
    private uint _blendLocationCapacity;
    private uint _blendItemCapacity;

    private DescriptorPoolEx? _descriptorPool;
    private SimpleComputePipeline? _edgesPipeline;
    private SimpleComputePipeline? _dispatchArgsPipeline;
    private SimpleComputePipeline? _processCandidatesPipeline;
    private SimpleComputePipeline? _deferredApplyPipeline;
    private SimpleComputePipeline? _debugDrawEdgesPipeline;
    private ScreenspaceRenderer? _sceneLdrComposite;
    private ScreenspaceRenderer? _finalBlit;

    /// <summary>
    /// Reflects the setting at the last build or rebuild, so a settings change only shows here
    /// after RebuildResources.
    /// </summary>
    public bool Enabled => _enabled;

    public Cmaa2Renderer(
        Renderer renderer,
        string name,
        int frameCount,
        RenderTarget offscreenTarget,
        IRenderPassInfo finalPassInfo,
        ShaderReference[] compositeShaders,
        VkPushConstantRange compositePushConstantRange,
        VkSampler compositeSampler)
    {
        _renderer = renderer;
        _name = name;
        _frameCount = frameCount;
        _compositeShaders = compositeShaders;
        _compositePushConstantRange = compositePushConstantRange;
        _compositeSampler = compositeSampler;

        // The blit's vertex and fragment shaders are fixed here, while the composite shaders come
        // from the caller.
        _blitShaders = new[]
        {
            ModLibrary.Get<ShaderReference>("ScreenspaceVert"),
            ModLibrary.Get<ShaderReference>("Cmaa2Blit"),
        };
        // The range covers exactly one Cmaa2BlitData for the fragment stage, which matches what
        // RenderFinalBlit pushes.
        _blitPushConstantRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Fragment,
            Offset = ByteSize.Zero,
            Size = ByteSize.Of<Cmaa2BlitData>(),
        };

        CreateResourcesIfNeeded(offscreenTarget, finalPassInfo);
    }

    /// <summary>
    /// Disposal runs first so that no old image, buffer or descriptor set outlives the rebuild. If
    /// the setting has been turned off, the fields are left null.
    /// </summary>
    public void RebuildResources(RenderTarget offscreenTarget, IRenderPassInfo finalPassInfo)
    {
        DisposeResources();
        CreateResourcesIfNeeded(offscreenTarget, finalPassInfo);
    }

    /// <summary>
    /// When the setting is off this returns before allocating anything, which leaves every resource
    /// field null.
    /// </summary>
    private void CreateResourcesIfNeeded(RenderTarget offscreenTarget, IRenderPassInfo finalPassInfo)
    {
        _enabled = GameSettings.IsCmaa2Enabled();
        if (!_enabled)
            return;

        _extent = offscreenTarget.Extent;
        var width = _extent.Width;
        var height = _extent.Height;

        _sceneLdrTarget = new RenderTarget(
            _renderer,
            _name + " Scene LDR",
            _extent,
            VkFormat.R8G8B8A8Unorm,
            VkFormat.Undefined,
            1,
            VkSampleCountFlags.Count1,
            true);

        // Stores one texel per horizontal pixel pair and rounds odd widths up, so width 1281 gives
        // 641 columns and 1920x1080 gives 960x1080.
        _workingEdges = RenderImage.CreateColorStorage(
            _renderer,
            _name + " Working Edges",
            new VkExtent2D((width + 1) >> 1, height),
            VkFormat.R8Uint);

        // Halved in both axes with rounding up, so 1920x1080 gives 960x540.
        _blendItemHeads = RenderImage.CreateColorStorage(
            _renderer,
            _name + " Blend Item Heads",
            new VkExtent2D((width + 1) >> 1, (height + 1) >> 1),
            VkFormat.R32Uint);

        // At 1920x1080 (2,073,600 pixels) the capacities are 518,400 candidates, 345,600 blend
        // locations and 1,036,800 blend items. Math.Max keeps each at least 1 for tiny extents
        // such as 1x1, where the divisions would otherwise give 0.
        _candidateCapacity = Math.Max(1u, (uint)(width * height / 4));
        _blendLocationCapacity = Math.Max(1u, (uint)((width * height + 3) / 6));
        _blendItemCapacity = Math.Max(1u, (uint)(width * height / 2));

        _shapeCandidatesBuffer = CreateStorageBuffer(_name + " Shape Candidates",
            ByteSize.Of<uint>((int)_candidateCapacity));
        _blendLocationListBuffer = CreateStorageBuffer(_name + " Blend Location List",
            ByteSize.Of<uint>((int)_blendLocationCapacity));
        // Two uint slots are reserved per blend item, so this buffer is twice _blendItemCapacity
        // elements long.
        _blendItemListBuffer = CreateStorageBuffer(_name + " Blend Item List",
            ByteSize.Of<uint>((int)_blendItemCapacity * 2));
        // TransferDst is added because InitializeControlData zero-fills this buffer with a
        // transfer command.
        _controlBuffer = CreateStorageBuffer(_name + " Control Buffer", ByteSize.Of<uint>(CONTROL_BUFFER_ELEMENTS),
            VkBufferUsageFlags.TransferDst);
        // IndirectBuffer usage is added beside storage so that the same buffer can be written by a
        // shader and read as indirect dispatch arguments.
        _indirectArgsBuffer = CreateStorageBuffer(_name + " Indirect Args", ByteSize.Of<uint>(INDIRECT_ARGS_ELEMENTS),
            VkBufferUsageFlags.IndirectBuffer | VkBufferUsageFlags.TransferDst);

        // Must follow creation of the control and indirect buffers, since it fills both.
        InitializeControlData();

        // FreeDescriptorSet is needed because DisposePipeline returns sets individually. The four
        // pipelines built below bind 2 combined samplers, 6 storage images and 11 storage buffers,
        // which fits these counts.
        _descriptorPool = _renderer.Device.CreateDescriptorPool(new()
        {
            MaxSets = 8,
            Flags = VkDescriptorPoolCreateFlags.FreeDescriptorSet,
            PoolSizes =
            [
                new VkDescriptorPoolSize { Type = VkDescriptorType.CombinedImageSampler, DescriptorCount = 4 },
                new VkDescriptorPoolSize { Type = VkDescriptorType.StorageImage, DescriptorCount = 12 },
                new VkDescriptorPoolSize { Type = VkDescriptorType.StorageBuffer, DescriptorCount = 16 },
            ],
        });

        CreateComputePipelines();

        _sceneLdrComposite = new ScreenspaceRenderer(
            _renderer,
            _sceneLdrTarget,
            _compositeShaders,
            1,
            0,
            _frameCount,
            _compositeSampler,
            Presets.BlendState.BlendColorAlpha,
            [_compositePushConstantRange],
            VkDescriptorType.CombinedImageSampler);
        // The composite samples the offscreen color image and writes into the LDR target,
        // producing the image that the compute pipelines read.
        _sceneLdrComposite.AddImage(offscreenTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _sceneLdrComposite.Build();

        _finalBlit = new ScreenspaceRenderer(
            _renderer,
            finalPassInfo,
            _blitShaders,
            1,
            0,
            _frameCount,
            _compositeSampler,
            Presets.BlendState.BlendColorAlpha,
            [_blitPushConstantRange],
            VkDescriptorType.CombinedImageSampler);
        // The blit reads the LDR target and draws into the final pass, so the LDR target must be
        // finished before RenderFinalBlit runs.
        _finalBlit.AddImage(_sceneLdrTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _finalBlit.Build();
    }

    /// <summary>
    /// Every buffer is device-local with storage usage, and callers OR in any extra usage they
    /// need.
    /// </summary>
    private BufferEx CreateStorageBuffer(string name, ByteSize size,
        VkBufferUsageFlags extraUsage = default)
    {
        return _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = name,
            BufferSize = size,
            BufferUsage = VkBufferUsageFlags.StorageBuffer | extraUsage,
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
        });
    }

    /// <summary>
    /// Uses a one-off command buffer and blocks on a fence until the GPU has zeroed both buffers.
    /// This stalls the CPU, but it guarantees the counters start at zero before any compute work
    /// can read them.
    /// </summary>
    private void InitializeControlData()
    {
        var device = _renderer.Device;
        var commandBuffer = device.AllocateCommandBuffer(new()
        {
            CommandPool = _renderer.GraphicsAndComputeCommandPool,
            Level = VkCommandBufferLevel.Primary,
        });

        commandBuffer.Begin();
        commandBuffer.FillBuffer(_controlBuffer!.Value.VkBuffer, ByteSize.Zero, ByteSize.Of<uint>(CONTROL_BUFFER_ELEMENTS), 0);
        commandBuffer.FillBuffer(_indirectArgsBuffer!.Value.VkBuffer, ByteSize.Zero, ByteSize.Of<uint>(INDIRECT_ARGS_ELEMENTS), 0);
        // Makes the transfer writes visible to later compute-shader reads and writes on the same
        // queue.
        InsertBarrier(commandBuffer, VkPipelineStageFlags2.Transfer, VkAccessFlags2.TransferWrite, VkPipelineStageFlags2.ComputeShader, VkAccessFlags2.ShaderRead | VkAccessFlags2.ShaderWrite);
        commandBuffer.End();

        var fence = device.CreateFence();
        _renderer.Graphics.Submit([], [], [commandBuffer], [], fence);
        // The fence and command buffer can only be released once the wait has returned.
        device.WaitForFence(fence);
        device.DestroyFence(fence);
        device.FreeCommandBuffers(_renderer.GraphicsAndComputeCommandPool, [commandBuffer]);
    }

    /// <summary>
    /// Issues one global memory barrier, not a buffer- or image-specific one, so it covers every
    /// resource between the two stages.
    /// </summary>
    private static void InsertBarrier(CommandBuffer commandBuffer, VkPipelineStageFlags2 srcStage, VkAccessFlags2 srcAccess, VkPipelineStageFlags2 dstStage, VkAccessFlags2 dstAccess)
    {
        BarrierBatch barrier = new(stackalloc VkMemoryBarrier2[1], default, default);
        barrier.Add(new VkMemoryBarrier2
        {
            SrcStageMask = srcStage,
            SrcAccessMask = srcAccess,
            DstStageMask = dstStage,
            DstAccessMask = dstAccess,
        });
        barrier.SubmitAndFlush(commandBuffer);
    }

    /// <summary>
    /// Binding numbers are kept consistent across pipelines: 0 sampled scene, 1 scene as storage, 2
    /// working edges, 3 candidates, 4 blend locations, 5 blend items, 6 blend heads, 7 control, 8
    /// indirect args. Each pipeline binds only the slots its shader uses.
    /// </summary>
    private void CreateComputePipelines()
    {
        var device = _renderer.Device;
        var sceneView = _sceneLdrTarget!.ColorImage.ImageView;

        // For each pipeline, the shader and push constants are set first, then the bindings.
        // CreateLayoutsAndSets allocates from _descriptorPool, so the pool must exist before this
        // method runs.
        _edgesPipeline = new SimpleComputePipeline(device);
        Utils.SetShaderFromMod(_edgesPipeline, device, "Cmaa2EdgesColor", false);
        _edgesPipeline.SetPushConstant<Cmaa2Data>(VkShaderStageFlags.Compute);
        _edgesPipeline.SetTexture(0, sceneView, _compositeSampler, VkDescriptorType.CombinedImageSampler,
            VkImageLayout.ShaderReadOnlyOptimal);
        _edgesPipeline.SetTexture(2, _workingEdges!.ImageView, default, VkDescriptorType.StorageImage,
            VkImageLayout.General);
        _edgesPipeline.SetBuffer<uint>(3, _shapeCandidatesBuffer!.Value, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _edgesPipeline.SetTexture(6, _blendItemHeads!.ImageView, default, VkDescriptorType.StorageImage,
            VkImageLayout.General);
        _edgesPipeline.SetBuffer<uint>(7, _controlBuffer!.Value, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _edgesPipeline.CreateLayoutsAndSets(_descriptorPool!);
        _edgesPipeline.RecreatePipeline(_renderer);

        _dispatchArgsPipeline = new SimpleComputePipeline(device);
        Utils.SetShaderFromMod(_dispatchArgsPipeline, device, "Cmaa2ComputeDispatchArgs", false);
        _dispatchArgsPipeline.SetPushConstant<Cmaa2Data>(VkShaderStageFlags.Compute);
        _dispatchArgsPipeline.SetBuffer<uint>(7, _controlBuffer!.Value, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _dispatchArgsPipeline.SetBuffer<uint>(8, _indirectArgsBuffer!.Value, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _dispatchArgsPipeline.CreateLayoutsAndSets(_descriptorPool!);
        _dispatchArgsPipeline.RecreatePipeline(_renderer);

        _processCandidatesPipeline = new SimpleComputePipeline(device);
        Utils.SetShaderFromMod(_processCandidatesPipeline, device, "Cmaa2ProcessCandidates", false);
        _processCandidatesPipeline.SetPushConstant<Cmaa2Data>(VkShaderStageFlags.Compute);
        _processCandidatesPipeline.SetTexture(0, sceneView, _compositeSampler, VkDescriptorType.CombinedImageSampler,
            VkImageLayout.ShaderReadOnlyOptimal);
        _processCandidatesPipeline.SetTexture(2, _workingEdges!.ImageView, default, VkDescriptorType.StorageImage,
            VkImageLayout.General);
        _processCandidatesPipeline.SetBuffer<uint>(3, _shapeCandidatesBuffer!.Value, ByteSize.Zero,
            VkDescriptorType.StorageBuffer);
        _processCandidatesPipeline.SetBuffer<uint>(4, _blendLocationListBuffer!.Value, ByteSize.Zero,
            VkDescriptorType.StorageBuffer);
        _processCandidatesPipeline.SetBuffer<uint>(5, _blendItemListBuffer!.Value, ByteSize.Zero,
            VkDescriptorType.StorageBuffer);
        _processCandidatesPipeline.SetTexture(6, _blendItemHeads!.ImageView, default, VkDescriptorType.StorageImage,
            VkImageLayout.General);
        _processCandidatesPipeline.SetBuffer<uint>(7, _controlBuffer!.Value, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _processCandidatesPipeline.CreateLayoutsAndSets(_descriptorPool!);
        _processCandidatesPipeline.RecreatePipeline(_renderer);

        _deferredApplyPipeline = new SimpleComputePipeline(device);
        Utils.SetShaderFromMod(_deferredApplyPipeline, device, "Cmaa2DeferredColorApply", false);
        _deferredApplyPipeline.SetPushConstant<Cmaa2Data>(VkShaderStageFlags.Compute);
        // Here the scene image is bound as a storage image in General layout rather than sampled,
        // so the apply step writes its results back into the LDR target.
        _deferredApplyPipeline.SetTexture(1, sceneView, default, VkDescriptorType.StorageImage, VkImageLayout.General);
        _deferredApplyPipeline.SetBuffer<uint>(4, _blendLocationListBuffer!.Value, ByteSize.Zero,
            VkDescriptorType.StorageBuffer);
        _deferredApplyPipeline.SetBuffer<uint>(5, _blendItemListBuffer!.Value, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _deferredApplyPipeline.SetTexture(6, _blendItemHeads!.ImageView, default, VkDescriptorType.StorageImage,
            VkImageLayout.General);
        _deferredApplyPipeline.SetBuffer<uint>(7, _controlBuffer!.Value, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _deferredApplyPipeline.CreateLayoutsAndSets(_descriptorPool!);
        _deferredApplyPipeline.RecreatePipeline(_renderer);
    }

    /// <summary>
    /// Does nothing when disabled, so callers can invoke it every frame whatever the setting.
    /// </summary>
    public void RenderFinalBlit(CommandBuffer commandBuffer, int frameIndex)
    {
        if (!_enabled)
            return;

        using var _ = commandBuffer.TagRegion(Profiler.GpuTag.Cmaa2Blit);
        var pushData = new Cmaa2BlitData
        {
            RtMetrics = new float4(1.0f / _extent.Width, 1.0f / _extent.Height, _extent.Width, _extent.Height),
        };
        _finalBlit!.Render(commandBuffer, frameIndex, pushData);
    }

    /// <summary>
    /// Screenspace renderers go first. Pipelines are then disposed before the descriptor pool,
    /// because DisposePipeline only frees a pipeline's set while _descriptorPool is still non-null.
    /// Each field is nulled, so calling this twice, or on a disabled instance, is harmless.
    /// </summary>
    private void DisposeResources()
    {
        _sceneLdrComposite?.Dispose();
        _sceneLdrComposite = null;
        _finalBlit?.Dispose();
        _finalBlit = null;
        DisposePipeline(ref _edgesPipeline);
        DisposePipeline(ref _dispatchArgsPipeline);
        DisposePipeline(ref _processCandidatesPipeline);
        DisposePipeline(ref _deferredApplyPipeline);
        DisposePipeline(ref _debugDrawEdgesPipeline);
        _descriptorPool?.Dispose();
        _descriptorPool = null;
        _sceneLdrTarget?.Dispose();
        _sceneLdrTarget = null;
        _workingEdges?.Dispose();
        _workingEdges = null;
        _blendItemHeads?.Dispose();
        _blendItemHeads = null;
        _shapeCandidatesBuffer?.Dispose();
        _shapeCandidatesBuffer = null;
        _blendLocationListBuffer?.Dispose();
        _blendLocationListBuffer = null;
        _blendItemListBuffer?.Dispose();
        _blendItemListBuffer = null;
        _controlBuffer?.Dispose();
        _controlBuffer = null;
        _indirectArgsBuffer?.Dispose();
        _indirectArgsBuffer = null;
    }

    /// <summary>
    /// Takes the field by ref so it can null the caller's field directly. If the pool is already
    /// gone, the set is not freed separately.
    /// </summary>
    private void DisposePipeline(ref SimpleComputePipeline? pipeline)
    {
        if (pipeline is null)
            return;

        if (_descriptorPool is not null)
            pipeline.FreeDescriptorSet(_descriptorPool);
        pipeline.Dispose();
        pipeline = null;
    }

    /// <summary>
    /// Releases the same resources as a rebuild; there is no separate finalizer path.
    /// </summary>
    public void Dispose() => DisposeResources();
}
