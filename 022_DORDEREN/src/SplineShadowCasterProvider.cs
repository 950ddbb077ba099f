/*
 * Supplies spline tube depth draws to the shadow pass. PrepareShadowCasters checks whether the
 * viewport has spline draws for the frame and clears the pipeline flag. DrawShadowCastersForLight
 * then binds the light-system pipeline on its first call with draws and records draws for each
 * face of each light. FinishShadowCasters clears the flag again and ends the draw timer's frame.
 */
using System;
using DORDEREN.Rendering.Lighting;
using Ellatix;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN;

public class SplineShadowCasterProvider : IShadowCasterProvider
{
    /// <summary>
    /// Set only in PrepareShadowCasters; while false, DrawShadowCastersForLight returns before
    /// timing or recording anything.
    /// </summary>
    private bool _hasDraws;
    /// <summary>
    /// Shared across all lights in one frame, so later lights reuse the pipeline bound for the
    /// first one.
    /// </summary>
    private bool _pipelineBound;

    public string         DebugName   => "Spline";
    public ProfilerTag    ShadowTag   => Profiler.GpuTag.LightShadowSpline;
    public bool           HasDraws    => _hasDraws;
    private readonly Viewport _viewport;

    public CpuPhaseTimer TimerPrepare { get; } = new(60);
    public CpuPhaseTimer TimerDraw { get; } = new(60);

    public SplineShadowCasterProvider( Viewport viewport )
    {
        _viewport = viewport;
    }

    public bool PrepareShadowCasters( ReadOnlySpan<Light> inCastingLights, int inFrameIndex )
    {
        TimerPrepare.Start();
        // Cleared here so a new frame's command buffer gets the pipeline bound again.
        _pipelineBound = false;
        _hasDraws = SplineRenderer.DepthData.GetDrawCount( _viewport, inFrameIndex ) > 0;
        TimerPrepare.Stop( false );
        return _hasDraws;
    }

    /// <summary>
    /// The tubes are drawn for every light (the spline draw list is not culled per light): the
    /// light-system pipeline is bound once, and each face takes its viewport, scissor and
    /// view-projection slot (set 0 with the face's dynamic offset) before the indirect draw.
    /// </summary>
    public void DrawShadowCastersForLight( CommandBuffer inCmdBuffer, VkDescriptorSet inVpSet, ReadOnlySpan<ShadowFaceDrawInfo> inFaces, int inLightIndex, int inFrameIndex )
    {
        if( !_hasDraws )
            return;

        TimerDraw.Start();

        if( !_pipelineBound )
        {
            inCmdBuffer.BindPipeline( VkPipelineBindPoint.Graphics, SplineRenderer.DepthData.LightSystemPipeline );
            _pipelineBound = true;
        }

        foreach( ref readonly var face in inFaces )
        {
            inCmdBuffer.SetViewport( face.Viewport );
            inCmdBuffer.SetScissor( face.Scissor );
            inCmdBuffer.BindDescriptorSets( VkPipelineBindPoint.Graphics, SplineRenderer.DepthData.LightSystemPipelineLayout, 0,
                [inVpSet], [(ByteSize32)face.VpDynamicOffset] );
            // Records the same viewport draw list into every face.
            SplineRenderer.DepthData.AddSetAndDrawCommands( inCmdBuffer, _viewport, inFrameIndex );
        }

        TimerDraw.Stop( false );
    }

    public void FinishShadowCasters()
    {
        _pipelineBound = false;
        TimerDraw.FinishFrame();
    }

    public void ResetWorstTimer()
    {
        TimerDraw.ResetWorst();
        TimerPrepare.ResetWorst();
    }
}
