/*
 * Records the opaque and translucent depth-normal pre-passes into two PrePassData targets each
 * frame, and checks the opaque depth with a small compute validator. Render begins each target
 * with a clear, records the UI depth stamp first and then the scene renderers, and ends by
 * transitioning color and depth for sampling. After the opaque pass, the validator's Dispatch
 * result becomes OpaqueHasValidDepth. Build creates the targets before the validator, Rebuild
 * disposes the validator, resizes the targets in place and builds it again, and Dispose releases
 * the validator before the targets.
 */
using System;
using System.Runtime.CompilerServices;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Raytracing;
using static DORDEREN.Rendering.Utils;

namespace DORDEREN;

//PrePassRenderer
public partial class PrePassRenderer()
{
    public const bool ENABLE_OPAQUE_PRE_PASS = true;
    /// <summary>
    /// Gates building, rebuilding and disposing of the translucent target; the opaque target is
    /// always built.
    /// </summary>
    public const bool ENABLE_TRANSLUCENT_PRE_PASS = true;
    
    public PrePassData OpaquePrePassData = new PrePassData("OpaquePrePassData");
    public PrePassData TranslucentPrePassData = new PrePassData("TranslucentPrePassData");
    
    /// <summary>
    /// Whether the latest rendered opaque pre-pass contained valid depth values (not just sky / 1.0)
    /// </summary>
    public bool OpaqueHasValidDepth { get; private set; } = true;

    /// <summary>
    /// Whether the latest rendered translucent pre-pass contained valid depth values (not just sky / 1.0)
    /// </summary>
    public bool TranslucentHasValidDepth { get; private set; } = true;

    private readonly DepthValidator _depthValidator = new();

    private partial class DepthValidator
    {
        /// <summary>
        /// Each readback buffer has a matching mapping at the same index, and Dispose releases them
        /// in pairs, the mapping before its buffer.
        /// </summary>
        private BufferEx[]? _readbackBuffers = null;
        private MappedMemory[]? _readbackMapped = null;
        private VkPipelineLayout _pipelineLayout;
        private VkPipeline _pipeline;
        private DescriptorPoolEx? _DescriptorPool = null;
        private DescriptorSetLayoutEx? _DescriptorSetLayout = null;
        private VkDescriptorSet[]? _descriptorSets = null;
        private bool _firstFrame = true;
        private BufferEx _depthValidationBuffer;

        /// <summary>
        /// Points the frame's set at the given depth texture and at the whole validation buffer.
        /// The depth texture goes to binding 0, sampled through the linear clamped sampler in
        /// DepthStencilReadOnlyOptimal layout, and the validation buffer goes to binding 1. The
        /// writes hold pointers to the two local infos, which is why the method is unsafe. Those
        /// pointers stay valid because UpdateDescriptorSets runs before the method returns.
        /// </summary>
        private unsafe void UpdateDescriptorSet(Device device, int frameIndex, RenderImage depthTexture)
        {
            var depthImageInfo = new VkDescriptorImageInfo
            {
                Sampler = Program.LinearClampedSampler,
                ImageView = depthTexture.ImageView,
                ImageLayout = VkImageLayout.DepthStencilReadOnlyOptimal
            };

            var depthValidationBufferInfo = new VkDescriptorBufferInfo
            {
                Buffer = _depthValidationBuffer.VkBuffer,
                Offset = ByteSize.Zero,
                Range = _depthValidationBuffer.BufferSize
            };

            ReadOnlySpan<VkWriteDescriptorSet> writes =
            [
                new()
                {
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    DstBinding = 0,
                    DescriptorCount = 1,
                    DstSet = _descriptorSets![frameIndex],
                    ImageInfo = &depthImageInfo
                },
                new()
                {
                    DescriptorType = VkDescriptorType.StorageBuffer,
                    DstBinding = 1,
                    DescriptorCount = 1,
                    DstSet = _descriptorSets![frameIndex],
                    BufferInfo = &depthValidationBufferInfo
                }
            ];

            device.UpdateDescriptorSets(writes, default);
        }

        /// <summary>
        /// Requires Build to have run, because the readback arrays are dereferenced without checks.
        /// The pipeline, layout, pool and set layout go first, then each readback pair, then the
        /// validation buffer.
        /// </summary>
        public void Dispose()
        {
            var device = Program.GetRenderer().Device;
            device.DestroyPipeline(_pipeline);
            device.DestroyPipelineLayout(_pipelineLayout);
            device.DestroyDescriptorPool(_DescriptorPool);
            device.DestroyDescriptorSetLayout(_DescriptorSetLayout);

            for (int i = 0; i < _readbackBuffers!.Length; i++)
            {
                _readbackMapped![i].Dispose();
                _readbackBuffers![i].Dispose();
            }
            _depthValidationBuffer.Dispose();
        }

        private const int GROUP_SIZE = 8;
    }

    /// <summary>
    /// Must run before Render or Rebuild, because Rebuild calls Rebuild on targets that exist only
    /// after this.
    /// </summary>
    public void Build()
    {
        OpaquePrePassData.Build();
        
        if(ENABLE_TRANSLUCENT_PRE_PASS)
            TranslucentPrePassData.Build();

        _depthValidator.Build();
    }

    /// <summary>
    /// Rebuilds the targets in place at the current extent and sample count (their images stay the
    /// objects the passes reading them hold, with new views where the size changed) and the
    /// validator.
    /// </summary>
    public void Rebuild()
    {
        // The validator is torn down before the targets change and is built again only after both
        // targets are resized.
        _depthValidator.Dispose();
        OpaquePrePassData.Rebuild();

        if(ENABLE_TRANSLUCENT_PRE_PASS)
            TranslucentPrePassData.Rebuild();

        _depthValidator.Build();
    }

    /// <summary>
    /// Disposes the validator before the targets whose depth it samples.
    /// </summary>
    public void Dispose()
    {
        _depthValidator.Dispose();

        OpaquePrePassData.Dispose();
        
        if(ENABLE_TRANSLUCENT_PRE_PASS)
            TranslucentPrePassData.Dispose();
    }



    /// <summary>
    /// Both attachments use a Clear load op, so nothing from the previous frame survives, and color
    /// clears to all zeros.
    /// </summary>
    private static void BeginRendering(CommandBuffer inCmdBuffer, PrePassData inData)
    {
        inData.Target.BeginRendering(
            inCmdBuffer,
            new VkClearValue { Color = new VkClearColorValue() },
            new VkClearValue { DepthStencil = new VkClearDepthStencilValue() {Depth = 0,Stencil = 0}}, //0 depth for reverse-z
            VkAttachmentLoadOp.Clear, //load color op
            VkAttachmentLoadOp.Clear //load depth op
        );
    }

    /// <summary>
    /// Ends the pass with the color and depth images moved to the sampled-read presets that later
    /// readers of these targets rely on.
    /// </summary>
    private static void EndRendering(CommandBuffer inCmdBuffer, PrePassData inData) =>
        inData.Target.EndRendering(inCmdBuffer, ImageBarrierInfo.Presets.SampledReadVfc, ImageBarrierInfo.Presets.DepthSampledReadVfc);
    
    /// <summary>
    /// frameIndex goes to every renderer and to the validator. The opaque pass is always recorded
    /// before the translucent one, both into the same command buffer and inside one profiler
    /// region.
    /// </summary>
    public void Render(
        CommandBuffer commandBuffer, 
        Viewport renderedViewport,
        int frameIndex,
        SuperMeshRenderSystem superMeshRenderSystem,
        RaytracingRenderer raytracingRenderer
    )
    {
        using var prePassGpu = commandBuffer.TagRegion(DORDEREN.Profiler.GpuTag.DepthNormalPrePass);
        {
            //OPAQUE DEPTH NORMAL PREPASS
            bool enableOpaquePrePass = true;
            // The local flags are always true, so both passes are always recorded.
            if (enableOpaquePrePass)
            {
                using (var vesselPrePassOpaqueGpu = commandBuffer.TagRegion(DORDEREN.Profiler.GpuTag.VesselPrePassOpaque))
                {
                    BeginRendering(commandBuffer, OpaquePrePassData);

                    // Consume per-target UI depth-stamp markers first so they land in
                    // the captured depth buffer for post-FX.
                    DORDEREN.Program.Instance.UiCoverageMask.RecordDepthStamp(commandBuffer);

                    PartModelRenderer.PrePassData.WriteCommands(commandBuffer, renderedViewport, frameIndex);
                    StaticObjectRenderer.WriteCommandsPrePass(commandBuffer, renderedViewport, frameIndex);
                    GenericMeshRenderer.WriteCommandsPrePass(commandBuffer, renderedViewport, frameIndex);
                    SplineRenderer.WriteCommandsPrePass(commandBuffer, renderedViewport, frameIndex);
                    superMeshRenderSystem.RenderOpaquePrePass(commandBuffer);
                    // The raytracing rasterizer pre-pass runs only when raytracing is active and
                    // the main viewport is in IVA mode. The null-conditional call skips it when no
                    // rasterizer exists.
                    if(Program.Instance.IsRaytracingActive && Program.MainViewport.Mode==CameraMode.IVA) 
                        raytracingRenderer.RasterizerPrePassOpaque?.RenderRasterizationPrePass(commandBuffer, renderedViewport, frameIndex);

                    // The transitions recorded here come before the validator dispatch that
                    // samples DepthTextureForSampling, and that dispatch's result replaces
                    // OpaqueHasValidDepth every frame.
                    EndRendering(commandBuffer, OpaquePrePassData);
                }

                //Opaque validation
                OpaqueHasValidDepth = _depthValidator.Dispatch(commandBuffer, frameIndex, OpaquePrePassData.DepthTextureForSampling);
            }
            
            //TRANSLUCENT DEPTH NORMAL PREPASS
            bool enableTranslucentPrePass = true;
            if (enableTranslucentPrePass)
            {
                // This using declaration keeps the profiler region open until Render returns, not
                // just to the end of the block below.
                using var vesselPrePassTranslucentGpu = commandBuffer.TagRegion(DORDEREN.Profiler.GpuTag.VesselPrePassTranslucent);
                {
                    BeginRendering(commandBuffer, TranslucentPrePassData);
                    // The UI depth stamp is recorded into the translucent target as well, before
                    // its geometry, just as in the opaque pass.
                    DORDEREN.Program.Instance.UiCoverageMask.RecordDepthStamp(commandBuffer);
                    superMeshRenderSystem.RenderTranslucentPrePass(commandBuffer);
                    if(Program.Instance.IsRaytracingActive && Program.MainViewport.Mode==CameraMode.IVA) 
                        raytracingRenderer.RasterizerPrePassTranslucent?.RenderRasterizationPrePass(commandBuffer, renderedViewport, frameIndex);

                    EndRendering(commandBuffer, TranslucentPrePassData);
                }
            }
        }
    }
}
