/*
 * Records the screen-space volumetric particle passes and owns the resources they need.
 * WriteCommandsColor chains five steps, each separated by a barrier: depth downscale, particle
 * gather, tile binning, raymarch into a low-resolution colour target, then a graphics composite.
 * CreateResources sizes the low-resolution targets and tile grid from the renderer's extent. It
 * builds one gather wrapper and one raymarch wrapper per frame in flight, while the depth
 * downscale, bin pass, targets, gather buffer and tile buffer are single and shared by every
 * frame. Dispose releases the screen-sized resources first, then the samplers, noise volume,
 * gather buffer and mapped range buffers.
 */
using System;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;

namespace DORDEREN.Rendering.Particles;

public partial class ScreenspaceParticleRenderer<TUpdate, TRender>
{
    /// <summary>
    /// Raymarches this frame's volumetric particles at a quarter of the resolution and composites
    /// them into the current colour pass: the scene depth is downscaled, the live particles are
    /// gathered, binned into screen tiles and raymarched per tile, then the result is drawn over
    /// the target with a full-screen triangle.
    /// </summary>
    public void WriteCommandsColor(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
    {
        // A zero return means there is nothing to draw this frame, so no pass or barrier is
        // recorded.
        if (WriteRangeBuffer(frameIndex) == 0) return;

        int viewportIndex = viewport.Index;
        int2 lowResGroups = Utils.GetComputeThreadGroups(_lowResDim, THREAD_GROUP_SIZE);
        // A capacity of two covers the most image barriers ever queued before one flush, which is
        // the pair before the composite.
        BarrierBatch barriers = new(stackalloc VkImageMemoryBarrier2[2]);

        // Each target is moved into the access its next pass needs, and the barrier is flushed
        // before that pass is bound and dispatched.
        barriers.Add(_lowResDepthTarget, ImageBarrierInfo.Presets.StorageWriteC);
        barriers.SubmitAndFlush(commandBuffer);
        _depthDownscaleWrapper.BindPipeline(commandBuffer, viewportIndex, [], []);
        commandBuffer.Dispatch(lowResGroups.X, lowResGroups.Y, 1);

        barriers.Add(_lowResDepthTarget, ImageBarrierInfo.Presets.StorageReadC);
        barriers.SubmitAndFlush(commandBuffer);
        // The gather and raymarch wrappers are picked by frame index because each is bound to that
        // frame's render and range buffers.
        _gatherWrappers[frameIndex].BindPipeline(commandBuffer, viewportIndex, [], [], new GatherPushData
        {
            LowResDim = _lowResDim,
            MaxParticlesPerEmitter = _dataBuffer.MaxParticlesPerEmitter,
        });
        // One thread per allocated particle, in a flat dispatch over groups of
        // LINEAR_THREAD_GROUP_SIZE.
        commandBuffer.Dispatch(Utils.GetComputeThreadGroups1D(_dataBuffer.AllocatedParticleCount, LINEAR_THREAD_GROUP_SIZE), 1, 1);
        // The bin pass reads the gather buffer, so its writes must be visible before the next
        // dispatch.
        BufferBarrier(commandBuffer, _gatherBuffer);

        _binWrapper.BindPipeline(commandBuffer, viewportIndex, [], [], new BinPushData
        {
            LowResDim = _lowResDim,
            TileGrid = _tileGrid,
        });
        // One thread per screen tile; for example, a 31 × 17 grid gives 527 threads.
        commandBuffer.Dispatch(Utils.GetComputeThreadGroups1D(_tileGrid.X * _tileGrid.Y, LINEAR_THREAD_GROUP_SIZE), 1, 1);
        // The raymarch reads the tile lists that the bin pass just wrote.
        BufferBarrier(commandBuffer, _tileBuffer);

        barriers.Add(_lowResColorTarget, ImageBarrierInfo.Presets.StorageWriteC);
        barriers.SubmitAndFlush(commandBuffer);
        // The raymarch covers the same low-resolution grid as the depth downscale, which is why
        // lowResGroups is reused.
        _raymarchWrappers[frameIndex].BindPipeline(commandBuffer, viewportIndex, [], [], new RaymarchPushData
        {
            MaxParticlesPerEmitter = _dataBuffer.MaxParticlesPerEmitter,
        });
        commandBuffer.Dispatch(lowResGroups.X, lowResGroups.Y, 1);

        // Both low-resolution images switch to sampled reads for the composite's fragment stage.
        barriers.Add(_lowResColorTarget, ImageBarrierInfo.Presets.SampledReadF);
        barriers.Add(_lowResDepthTarget, ImageBarrierInfo.Presets.SampledReadF);
        barriers.SubmitAndFlush(commandBuffer);

        commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _compositePipeline);
        commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, _compositePipelineLayout, 0,
            [GlobalShaderBindings.DescriptorSet, _compositeDescriptorSet],
            [GlobalShaderBindings.DynamicOffset(viewportIndex)]);
        // Three vertices and no vertex buffer: the pipeline's vertex input state is empty, so the
        // vertex shader forms the full-screen triangle from the vertex index.
        commandBuffer.Draw(3, 1, 0, 0);
    }

    public void Dispose()
    {
        // The samplers, noise volume, gather buffer and range buffers below are not made in
        // CreateResources, so they outlive a rebuild and are freed here.
        DestroyResources();
        DeviceEx device = _renderer.Device;
        device.DestroySampler(_pointClampSampler);
        device.DestroySampler(_linearClampSampler);
        device.DestroySampler(_noiseTextureSampler);
        _worleyNoise3DTarget.Dispose();
        _gatherBuffer.Dispose();
        for (int i = 0; i < _framesInFlight; i++)
        {
            // Each range buffer is unmapped before it is disposed.
            _rangeMaps[i].Unmap();
            _rangeBuffers[i].Dispose();
        }
    }

    /// <summary>
    /// Builds what depends on the screen size: the quarter-resolution targets, the tile lists and
    /// the compute passes over them (one gather and one raymarch pass per frame in flight, each
    /// reading that frame's render and range buffers), then the composite.
    /// </summary>
    private void CreateResources()
    {
        VkExtent2D extent = _renderer.Extent;
        // Ceiling division, so a partial block at the right or bottom edge still gets a texel. For
        // example, with DOWNSCALE 4, a width of 1921 gives (1921 + 3) / 4 = 481.
        _lowResDim = new int2((extent.Width + DOWNSCALE - 1) / DOWNSCALE, (extent.Height + DOWNSCALE - 1) / DOWNSCALE);
        // Tiles round up the same way: 481 low-resolution texels with TILE_SIZE 16 give (481 + 15)
        // / 16 = 31 columns.
        _tileGrid = new int2((_lowResDim.X + TILE_SIZE - 1) / TILE_SIZE, (_lowResDim.Y + TILE_SIZE - 1) / TILE_SIZE);

        var lowResExtent = new VkExtent2D(_lowResDim.X, _lowResDim.Y);
        _lowResColorTarget = RenderImage.CreateColorStorage(_renderer, "ScreenspaceVolumetricParticles Low Res Color", lowResExtent, VkFormat.R16G16B16A16Sfloat);
        _lowResDepthTarget = RenderImage.CreateColorStorage(_renderer, "ScreenspaceVolumetricParticles Low Res Depth", lowResExtent, VkFormat.R32Sfloat);

        // Holds TILE_SIZE_UINTS uints per tile in device-local memory. Only the bin and raymarch
        // passes bind it.
        _tileBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "ScreenspaceVolumetricParticles.TileBuffer",
            BufferSize = ByteSize.Of<uint>(TILE_SIZE_UINTS * _tileGrid.X * _tileGrid.Y),
            BufferUsage = VkBufferUsageFlags.StorageBuffer,
            AllocPreference = MemoryPreference.PreferGpu,
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
        });

        // Reads the full-resolution scene depth and writes the low-resolution depth target.
        _depthDownscaleWrapper = CreatePass(_downscaleDepthShader, "ScreenspaceVolumetricParticles.DownscaleDepth",
            images: [_lowResDepthTarget], externalImages: [Program.OffscreenTarget.DepthImage], pushConstantRange: [], externalBuffers: []);

        _gatherWrappers = new ComputePipelineWrapper[_framesInFlight];
        _raymarchWrappers = new ComputePipelineWrapper[_framesInFlight];
        for (int i = 0; i < _framesInFlight; i++)
        {
            // Names carry the frame index so each copy can be told apart in debug tools.
            _gatherWrappers[i] = CreatePass(_gatherShader, $"ScreenspaceVolumetricParticles.Gather[{i}]",
                images: [], externalImages: [_lowResDepthTarget], pushConstantRange: [_gatherPushConstantRange],
                externalBuffers: [_dataBuffer.ParticleRenderBuffers[i].VkBuffer, _rangeBuffers[i].VkBuffer, _gatherBuffer.VkBuffer]);
            _raymarchWrappers[i] = CreatePass(_raymarchShader, $"ScreenspaceVolumetricParticles.Raymarch[{i}]",
                images: [_lowResColorTarget], externalImages: [_lowResDepthTarget, _worleyNoise3DTarget], pushConstantRange: [_raymarchPushConstantRange],
                externalBuffers: [_dataBuffer.ParticleRenderBuffers[i].VkBuffer, _rangeBuffers[i].VkBuffer, _gatherBuffer.VkBuffer, _tileBuffer.VkBuffer]);
        }
        // Binning binds only shared resources (the gather buffer, tile buffer and low-resolution
        // depth), so one wrapper serves every frame.
        _binWrapper = CreatePass(_binShader, "ScreenspaceVolumetricParticles.Bin",
            images: [], externalImages: [_lowResDepthTarget], pushConstantRange: [_binPushConstantRange],
            externalBuffers: [_gatherBuffer.VkBuffer, _tileBuffer.VkBuffer]);

        CreateCompositeResources();
    }

    /// <summary>
    /// The images argument holds the images a pass writes as storage; externalImages go in as
    /// intermediate images. Both sampler slots receive clamping samplers, the point clamp and the
    /// linear clamp.
    /// </summary>
    private ComputePipelineWrapper CreatePass(ShaderReference shader, string debugName, RenderImage[] images,
        RenderImage[] externalImages, VkPushConstantRange[] pushConstantRange, VkBuffer[] externalBuffers) => new(
        storageImages: images,
        depthImages: [],
        intermediateImages: externalImages,
        pointSampledImages: [],
        compShader: shader,
        setLayouts: [],
        pushConstantRanges: pushConstantRange,
        framesInFlight: _framesInFlight,
        renderer: _renderer,
        debugName: debugName,
        clampSampler: _pointClampSampler,
        repeatSampler: _linearClampSampler,
        stages: VkShaderStageFlags.Compute,
        additionalViews: [],
        buffers: externalBuffers);

    /// <summary>
    /// A full-screen triangle that blends the low-resolution result over the colour target,
    /// upsampled against the full-resolution depth.
    /// </summary>
    private unsafe void BuildCompositePipeline()
    {
        var vertexShader = ModLibrary.Get<ShaderReference>("VolumetricParticlesCompositeVert");
        var fragmentShader = ModLibrary.Get<ShaderReference>("VolumetricParticlesCompositeFrag");
        Span<VkPipelineShaderStageCreateInfo> stages =
        [
            new VkPipelineShaderStageCreateInfo { Name = "main"u8.AsPointer(), Module = vertexShader.Shader.Value, Stage = vertexShader.Stage },
            new VkPipelineShaderStageCreateInfo { Name = "main"u8.AsPointer(), Module = fragmentShader.Shader.Value, Stage = fragmentShader.Stage },
        ];

        // The vertex input state is empty because the draw uses no vertex buffer.
        VkPipelineVertexInputStateCreateInfo vertexInput = new();
        VkPipelineInputAssemblyStateCreateInfo inputAssembly = new() { Topology = VkPrimitiveTopology.TriangleList };
        VkPipelineRasterizationStateCreateInfo rasterization = new()
        {
            PolygonMode = VkPolygonMode.Fill,
            CullMode = VkCullModeFlags.None,
            FrontFace = VkFrontFace.CounterClockwise,
            LineWidth = 1f,
        };
        // Left at its defaults, so depth test and depth write stay off and every rasterised pixel
        // is blended.
        VkPipelineDepthStencilStateCreateInfo depthStencil = new();
        // Premultiplied alpha over the scene.
        VkPipelineColorBlendAttachmentState blendAttachment = new()
        {
            BlendEnable = true,
            SrcColorBlendFactor = VkBlendFactor.One,
            DstColorBlendFactor = VkBlendFactor.OneMinusSrcAlpha,
            ColorBlendOp = VkBlendOp.Add,
            SrcAlphaBlendFactor = VkBlendFactor.One,
            DstAlphaBlendFactor = VkBlendFactor.OneMinusSrcAlpha,
            AlphaBlendOp = VkBlendOp.Add,
            ColorWriteMask = VkColorComponentFlags.All,
        };
        VkPipelineColorBlendStateCreateInfo colorBlend = new() { AttachmentCount = 1, Attachments = &blendAttachment };

        // The viewport and scissor are dynamic, set by the pass (its viewport state has none).
        VkGraphicsPipelineCreateInfo info = new() { DynamicState = Program.GetRenderer().DynamicStateInfo };
        // This call may fill fields of info; the stages, states and layout assigned after it
        // replace anything it wrote to those same fields.
        Program.GetRendererContext().RenderPassInfo.SetupGraphicsPipeline(ref info);
        info.StageCount = stages.Length;
        info.Stages = stages.AsPointer();
        info.VertexInputState = &vertexInput;
        info.InputAssemblyState = &inputAssembly;
        info.RasterizationState = &rasterization;
        info.DepthStencilState = &depthStencil;
        info.ColorBlendState = &colorBlend;
        info.Layout = _compositePipelineLayout;
        // Every create-info here is a local whose address is taken, so the pipeline must be
        // created before the method returns. The "main"u8 literals are null-terminated static data
        // and stay valid.
        _compositePipeline = _renderer.Device.CreateGraphicsPipeline(default(VkPipelineCache), info);
    }

    private static void BufferBarrier(CommandBuffer commandBuffer, BufferEx buffer)
    {
        // The barrier goes only from compute writes to compute reads, because the next pass reads
        // the buffer but does not write it.
        var barrier = Utils.CreateBarrier(buffer.VkBuffer, VkAccessFlags.ShaderWrite, VkAccessFlags.ShaderRead);
        commandBuffer.PipelineBarrier(VkPipelineStageFlags.ComputeShader, VkPipelineStageFlags.ComputeShader, bufferMemoryBarriers: [barrier]);
    }
}
