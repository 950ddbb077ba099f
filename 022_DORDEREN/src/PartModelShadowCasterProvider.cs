using System;
using DORDEREN.Rendering.Lighting;
using Ellatix;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN;

// Casts PartModel depth into the shadow maps of the casting lights. The per-light draws are built in the update phase.
public class PartModelShadowCasterProvider(Viewport viewport) : IShadowCasterProvider
{
    private readonly Viewport _viewport = viewport;
    private bool _hasDraws;
    private bool _pipelineBound;

    public string DebugName => "PartModel";

    public ProfilerTag ShadowTag => Profiler.GpuTag.LightShadowPartModel;

    public bool HasDraws => _hasDraws;

    /// <summary>
    /// Per-light draws are built here during the update phase, ahead of drawing.
    /// </summary>
    public bool PreparesInUpdatePhase => true;

    // Prepare = per-light shadow draw building
    public CpuPhaseTimer TimerPrepare { get; } = new(60);

    // Draw = per-light shadow depth drawing
    public CpuPhaseTimer TimerDraw { get; } = new(60);

    public bool PrepareShadowCasters(ReadOnlySpan<Light> inCastingLights, int inFrameIndex)
    {
        TimerPrepare.Start();

        _pipelineBound = false;

        // Stored so that HasDraws reports the last prepare's result without building again.
        _hasDraws = PartModelRenderer.DepthData.BuildShadowDraws(_viewport, inCastingLights, inFrameIndex);

        TimerPrepare.Stop(false);

        return _hasDraws;
    }

    /// <summary>
    /// The light-system pipeline and the shared mesh buffers are bound once, on the first light
    /// with draws; each face then takes its viewport, scissor and view-projection slot (set 0 with
    /// the face's dynamic offset) before the light's instances are drawn.
    /// </summary>
    public void DrawShadowCastersForLight(CommandBuffer inCmdBuffer, VkDescriptorSet inVpSet, ReadOnlySpan<ShadowFaceDrawInfo> inFaces, int inLightIndex, int inFrameIndex)
    {
        if (!PartModelRenderer.DepthData.LightHasShadowDraws(_viewport, inLightIndex))
            return;

        TimerDraw.Start();

        if (!_pipelineBound)
        {
            inCmdBuffer.BindPipeline(VkPipelineBindPoint.Graphics, PartModelRenderer.DepthData.LightSystemPipeline);
            PartModelRenderer.DepthData.BindSharedBuffers(inCmdBuffer);
            _pipelineBound = true;
        }

        foreach (ref readonly var face in inFaces)
        {
            inCmdBuffer.SetViewport(face.Viewport);
            inCmdBuffer.SetScissor(face.Scissor);
            inCmdBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PartModelRenderer.DepthData.LightSystemPipelineLayout, 0,
                [inVpSet], [(ByteSize32)face.VpDynamicOffset]);
            PartModelRenderer.DepthData.AddSetAndDrawShadowCommands(inCmdBuffer, _viewport, inFrameIndex, inLightIndex);
        }

        TimerDraw.Stop(false);
    }

    public void FinishShadowCasters()
    {
        // The next frame's draws bind the pipeline again; other providers bind theirs in between.
        _pipelineBound = false;
        TimerDraw.FinishFrame();
    }

    /// <summary>
    /// Both timers are reset together, so their worst-case figures cover the same span.
    /// </summary>
    public void ResetWorstTimer()
    {
        TimerDraw.ResetWorst();
        TimerPrepare.ResetWorst();
    }
}
