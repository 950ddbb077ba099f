namespace RenderCore;

/// <summary>
/// A pose source sampled in time: a clip, or a blend of clips. Sample writes one transform per
/// bone into the output; SampleRotations writes only the rotations.
/// </summary>
public interface IAnimation
{
    float AnimLength { get; }

    /// <summary>
    /// Time after which playback repeats.
    /// </summary>
    float LoopPeriod { get; }

    void Sample(float time, Span<TransformTRS> output);

    void SampleRotations(float time, Span<TransformTRS> output);
}
