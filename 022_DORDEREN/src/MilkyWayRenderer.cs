/*
 * Draws an additive screen-space sky layer from a single four-vertex triangle strip that uses no
 * vertex buffer. BuildPipeline runs whenever frame resources are rebuilt. It compiles a
 * screen-space vertex shader and a fragment shader, with a quality value from the game settings as
 * a specialization constant, and creates the graphics pipeline for this technique's subpass.
 * RenderMilkyWay binds that pipeline, the shared global descriptor set and a texture set, then
 * draws. GenerateNoise fills a half-float storage image with one compute dispatch and blocks on a
 * fence until the GPU is done. Dispose releases the texture set layout and the noise image, then
 * defers to the base class.
 */
using Ellatix.VulkanApi;

namespace DORDEREN;
using Ellatix.Numerics;

using Ellatix.ShaderCApi;
using Ellatix.VulkanApi.Abstractions;

public sealed partial class MilkyWayRenderer : RenderCore.RenderTechnique
{
    /// <summary>
    /// Width and height in texels of the square noise image, used both for the image extent and for
    /// the thread-group count with a group size of 8.
    /// </summary>
    private const int NOISE_DIMENSION = 256;

    private readonly RenderCore.SimpleVkTexture _milkyWayTexture;
    private Rendering.RenderImage _noiseImage;

    private readonly DescriptorSetLayoutEx _textureSetLayout;
    private readonly VkDescriptorSet _textureSet;
    private ShaderStages _milkyWayShaders;

    /// <summary>
    /// No vertex attributes are declared, so the four vertices drawn carry no buffer data.
    /// </summary>
    protected override VertexInput MakeVertexInput() => null;
    /// <summary>
    /// The pipeline, and with it the quality constant read from the settings, is rebuilt only here,
    /// so a changed quality takes effect after a frame-resource rebuild.
    /// </summary>
    protected override void OnRebuildFrameResources() => BuildPipeline();

    public void RenderMilkyWay(CommandBuffer inCommandBuffer, Viewport viewport, int inFrameIndex)
    {
        using var _ = inCommandBuffer.TagRegion(Profiler.GpuTag.MilkyWay);
        {
            inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, Pipeline);
            Program.SetViewport(inCommandBuffer);

            // Set 0 is the global bindings set and set 1 the texture set, and the single dynamic
            // offset picks the global data slice for viewport.Index; this order must match the
            // pipeline layout.
            inCommandBuffer.BindDescriptorSets(
                VkPipelineBindPoint.Graphics,
                PipelineLayout,
                0,
                [GlobalShaderBindings.DescriptorSet, _textureSet],
                [(ByteSize32)GlobalShaderBindings.DynamicOffset(viewport.Index)]
            );

            // Four vertices in a triangle strip form two triangles, one quad.
            inCommandBuffer.Draw(4);
        }
    }

    unsafe void BuildPipeline()
    {
        // Maps specialization constant 0 to the first four bytes of the data block, which hold one
        // int.
        var entry = new VkSpecializationMapEntry
        {
            ConstantID = 0, // matches constant_id in shader
            Offset = (ByteSize32)ByteSize.Zero,
            Size = (ByteSize64)ByteSize.Of<int>()
        };

        // Both quality and entry are stack locals whose addresses go into specInfo, so specInfo is
        // only usable inside this method, where shader stages and the pipeline are both created.
        int quality = GameSettings.GetMilkyWayQuality();

        var specInfo = new VkSpecializationInfo
        {
            MapEntryCount = 1,
            MapEntries = &entry,
            DataSize = (ByteSize64)ByteSize.Of<int>(),
            Data = &quality
        };

        // The shader array and the specialization array are matched by index, so the vertex stage
        // gets an empty specialization and the fragment stage gets the quality value.
        ShaderReference[] shaders = [ModLibrary.Get<ShaderReference>("ScreenspaceVert"), ModLibrary.Get<ShaderReference>("MilkyWayFrag")];

        _milkyWayShaders = CreateShaderStages(Renderer.Device, shaders,
            [new VkSpecializationInfo(), specInfo]
        );

        var inputAssemblyState = new VkPipelineInputAssemblyStateCreateInfo
        {
            Topology = VkPrimitiveTopology.TriangleStrip
        };
        // Culling is off, so the quad draws whatever its winding.
        var rasterizationState = new VkPipelineRasterizationStateCreateInfo()
        {
            CullMode = VkCullModeFlags.None,
            FrontFace = VkFrontFace.CounterClockwise,
            PolygonMode = VkPolygonMode.Fill,
            LineWidth = 1.0f,
        };

        // Depth is tested against the reverse-Z buffer but not written, and additive blending adds
        // the sky on top of the existing colour.
        VkGraphicsPipelineCreateInfo pipelineInfo = new()
        {
            Layout = PipelineLayout,
            StageCount = _milkyWayShaders.Count,
            Stages = _milkyWayShaders,
            DynamicState = Renderer.DynamicStateInfo,
            ViewportState = Renderer.ViewportState,
            VertexInputState = Presets.VertexInput.None.Ptr,
            InputAssemblyState = &inputAssemblyState,
            RasterizationState = &rasterizationState,
            DepthStencilState = RenderingPresets.ReverseZDepthStencil.DepthTestNoWrite,
            ColorBlendState = RenderingPresets.BlendState.BlendAdditive,
            Subpass = _subpassIndex
        };
        // The render pass description completes the create info before the pipeline is created
        // from it.
        RenderPassInfo.SetupGraphicsPipeline(ref pipelineInfo);

        Pipeline = Renderer.Device.CreateGraphicsPipeline(default, pipelineInfo);
    }

    private void GenerateNoise()
    {
        // A single-channel 16-bit float storage image, 256 by 256.
        _noiseImage = Rendering.RenderImage.CreateColorStorage(Renderer, "MilkyWayRenderer.Noise", new VkExtent2D(NOISE_DIMENSION, NOISE_DIMENSION), VkFormat.R16Sfloat);
        // This wrapper exists only for the one dispatch below and is destroyed at the end of the
        // method.
        var computePipeline = new Rendering.ComputePipelineWrapper(
            storageImages: [_noiseImage],
            depthImages: [],
            intermediateImages: [],
            pointSampledImages: [],
            compShader: ModLibrary.Get<ShaderReference>("GenerateSimplexNoiseCompute"),
            setLayouts: [],
            pushConstantRanges: [],
            framesInFlight: Renderer.MaxFramesInFlight,
            renderer: Renderer,
            debugName: "MilkyWayRenderer.NoisePass",
            clampSampler: Program.LinearClampedSampler,
            repeatSampler: Program.LinearClampedSampler,
            stages: VkShaderStageFlags.Compute);

        var commandBuffer = Renderer.Device.AllocateCommandBuffer(new VkCommandBufferAllocateInfo
        {
            CommandPool = Renderer.GraphicsAndComputeCommandPool, 
            Level = VkCommandBufferLevel.Primary
        });

        var groups = Rendering.Utils.GetComputeThreadGroups(new int2(NOISE_DIMENSION, NOISE_DIMENSION), 8);

        commandBuffer.Begin();

        // One barrier slot on the stack, reused for both transitions; each SubmitAndFlush records
        // the queued barrier into the command buffer.
        var barrierBatch = new Rendering.BarrierBatch(stackalloc VkImageMemoryBarrier2[1]);

        // Moves the image into a state for compute storage writes before the dispatch.
        barrierBatch.Add(_noiseImage, Rendering.ImageBarrierInfo.Presets.StorageWriteC);
        barrierBatch.SubmitAndFlush(commandBuffer);

        computePipeline.BindPipeline(commandBuffer);
        
        commandBuffer.Dispatch(groups.X, groups.Y, 1);

        // Then into a state for sampled reads once the dispatch has written it.
        barrierBatch.Add(_noiseImage, Rendering.ImageBarrierInfo.Presets.SampledReadF);
        barrierBatch.SubmitAndFlush(commandBuffer);

        commandBuffer.End();

        var fence = Renderer.Device.CreateFence();
        
        Renderer.Graphics.Submit(
            [],
            [],
            [commandBuffer],
            [],
            fence
        );

        // The CPU waits here for the submission, so the command buffer and the compute pipeline
        // are released only after the GPU has finished with them.
        Renderer.Device.WaitForFence(fence);
        Renderer.Device.DestroyFence(fence);
        Renderer.Device.FreeCommandBuffers(Renderer.GraphicsAndComputeCommandPool, [commandBuffer]);
        computePipeline.Destroy(Renderer.Device);
    }

    /// <summary>
    /// Releases the layout and the noise image before the base class tears down its own resources.
    /// </summary>
    public override void Dispose()
    {
        Renderer.Device.DestroyDescriptorSetLayout(_textureSetLayout);
        _noiseImage.Dispose();
        base.Dispose();
    }
}
