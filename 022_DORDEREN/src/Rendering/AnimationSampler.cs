/*
 * Two IAnimation wrappers. AnimationPairBlendSampler lerps an overlay clip onto a base clip by
 * Weight, with the overlay's time stretched to fit the base clip's loop. AnimationScrubSampler
 * plays a clip at a Time field set from outside and ignores the time it is given.
 */
namespace DORDEREN.Rendering;

using Ellatix.Numerics;
using RenderCore;

/// <summary>
/// Blend two clips with the same pivot. These animations
/// need to be sampled at the same times in the animation channels.
/// </summary>
public class AnimationPairBlendSampler : IAnimation
{
    private const float MIN_BLEND_WEIGHT = 0.00001f;

    private readonly IAnimation _baseAnim;
    private readonly IAnimation _overlayAnim;
    /// <summary>
    /// Holds the overlay pose and is reused across calls, growing only when a longer pose is
    /// requested.
    /// </summary>
    private TransformTRS[]? _scratch;

    public float Weight;

    public AnimationPairBlendSampler(IAnimation baseAnim, IAnimation overlayAnim)
    {
        this._baseAnim = baseAnim;
        this._overlayAnim = overlayAnim;
    }

    public float AnimLength => this._baseAnim.AnimLength;
    public float LoopPeriod => this._baseAnim.LoopPeriod;

    public void Sample(float time, Span<TransformTRS> output)
    {
        this._baseAnim.Sample(time, output);
        // Below MIN_BLEND_WEIGHT the overlay is never sampled, so output keeps the pure base pose.
        if (this.Weight < MIN_BLEND_WEIGHT) return;
        var overlay = this.GetScratch(output.Length);
        this._overlayAnim.Sample(this.OverlayTime(time), overlay);
        for (var i = 0; i < output.Length; i++)
            output[i] = TransformTRS.Lerp(output[i], overlay[i], this.Weight);
    }

    public void SampleRotations(float time, Span<TransformTRS> output)
    {
        this._baseAnim.SampleRotations(time, output);
        if (this.Weight < MIN_BLEND_WEIGHT) return;
        var overlay = this.GetScratch(output.Length);
        this._overlayAnim.SampleRotations(this.OverlayTime(time), overlay);
        for (var i = 0; i < output.Length; i++)
            output[i] = TransformTRS.Lerp(output[i], overlay[i], this.Weight);
    }

    /// <summary>
    /// Scales base time onto the overlay period and wraps it into [0, overlayLen). With a base of
    /// 2, an overlay of 1 and time 3, mapped is 1.5 and the result is 0.5. With both periods 1,
    /// time -0.5 also gives 0.5. A zero or negative period on either clip returns time unchanged.
    /// </summary>
    private float OverlayTime(float time)
    {
        var baseLen = this._baseAnim.LoopPeriod;
        var overlayLen = this._overlayAnim.LoopPeriod;
        if (baseLen <= 0f || overlayLen <= 0f) return time;
        var mapped = time * (overlayLen / baseLen);
        return mapped - overlayLen * float.Floor(mapped / overlayLen);
    }

    /// <summary>
    /// Grows the buffer only when it is too short, so shorter requests return a leading slice of
    /// the existing array.
    /// </summary>
    private Span<TransformTRS> GetScratch(int count)
    {
        if (this._scratch == null || this._scratch.Length < count)
            this._scratch = new TransformTRS[count];
        var span = this._scratch.AsSpan(0, count);
        span[0] = new TransformTRS();
        return span;
    }
}

/// <summary>
/// A sampler that plays a clip back at an externally set time.
/// </summary>
/// <param name="clip">The clip to be played back.</param>
public class AnimationScrubSampler(IAnimation clip) : IAnimation
{
    public float Time;

    public float AnimLength => clip.AnimLength;
    public float LoopPeriod => clip.LoopPeriod;

    /// <summary>
    /// The time argument is ignored, so the clip is always sampled at Time.
    /// </summary>
    public void Sample(float time, Span<TransformTRS> output) => clip.Sample(this.Time, output);
    public void SampleRotations(float time, Span<TransformTRS> output) => clip.SampleRotations(this.Time, output);
}
