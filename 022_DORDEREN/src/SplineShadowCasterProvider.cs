using DORDEREN.Rendering.Lighting;

namespace DORDEREN;

public class SplineShadowCasterProvider : IShadowCasterProvider
{
    private bool _hasDraws;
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

    /// <summary>
    /// Asks the spline depth data whether this viewport has any draws for the frame. HasDraws keeps
    /// that answer until the next call.
    /// </summary>
    public bool PrepareShadowCasters( ReadOnlySpan<Light> inCastingLights, int inFrameIndex )
    {
        TimerPrepare.Start();
        // Reset on every prepare so binding state never carries over from an earlier frame.
        _pipelineBound = false;
        _hasDraws = SplineRenderer.DepthData.GetDrawCount( _viewport, inFrameIndex ) > 0;
        TimerPrepare.Stop( false );
        return _hasDraws;
    }

    public void FinishShadowCasters()
    {
        TimerDraw.FinishFrame();
    }

    public void ResetWorstTimer()
    {
        TimerDraw.ResetWorst();
        TimerPrepare.ResetWorst();
    }
}
