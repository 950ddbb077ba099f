/*
 * Samples a pose by blending the four clips at the corners of the cell nearest to
 * BlendSamplePosition, weighting each clip by that position's clamped barycentric coordinates.
 * Each clip's time is scaled by its loop period over MaxLength, so every clip completes one loop
 * together and the sampler itself loops over MaxLength. Rotations of clips weighted at least
 * MIN_BLEND_WEIGHT go into one pooled buffer, which is averaged by AnimationUtils against a
 * reference pose. That reference pose comes from the skeleton's default local pose when there is
 * one, otherwise from the first frame of the cell's first clip, and it is cached between calls.
 */
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance.Buffers;
using MIConvexHull;
using RenderCore;
using RenderCore.Animation;

namespace DORDEREN.Rendering;

public class AnimationDirectionalBlendSampler : IAnimation
{
    /// <summary>
    /// Barycentric weights below this count as zero, and their clips are not sampled at all.
    /// </summary>
    private const float MIN_BLEND_WEIGHT = 0.00001f;

    /// <summary>
    /// Reference position for finding the containing blending container.
    /// </summary>
    public float3 BlendSamplePosition;

    public readonly AnimationDirectionalBlend BlendData;
    public readonly float MaxLength;

    private TransformTRS[]? _referencePose;
    private IAnimation? _referencePoseSource;

    public AnimationDirectionalBlendSampler(AnimationDirectionalBlend blendData)
    {
        this.BlendData = blendData;
        // MaxLength is the longest loop period among all candidates and stays 0 when there are
        // none.
        var maxLen = 0f;
        foreach (var candidate in blendData.BlendCandidates)
        {
            maxLen = float.Max(maxLen, candidate.Animation.LoopPeriod);
        }
        this.MaxLength = maxLen;
    }

    /// <summary>
    /// Blends one corner clip into output. A weight at or below zero leaves output untouched, and a
    /// weight of 1 or more overwrites output with the clip. Anything in between samples the clip
    /// into scratchPad, which must be at least as long as output, and lerps output toward it.
    /// </summary>
    public void Sample(AnimationDirectionalBlend.BlendCell cell, float4 weights,
        int index, float time, Span<TransformTRS> scratchPad, Span<TransformTRS> output)
    {
        var weight = weights[index];

        // no influence, abort
        if (weight <= 0f) return;

        var anim = cell.Vertices[index].Animation;
        // Example: a 1 s clip with MaxLength 2 s gives ratio 0.5, so at time 2 it is sampled at 1
        // s, the end of its own loop.
        var ratio = anim.LoopPeriod / MaxLength;
        
        if (weight >= 1f)
        {
            anim.Sample(time * ratio, output);
        }
        else
        {
            anim.Sample(time * ratio, scratchPad);

            for (var i = 0; i < output.Length; i++)
            {
                output[i] = TransformTRS.Lerp(output[i], scratchPad[i], weight);
            }
        }
    }

    public void Sample(float time, Span<TransformTRS> output)
    {
        var cell = BlendData.GetNearestCell(BlendSamplePosition)!;
        var weights = cell.GetBaryCentricClamped(BlendSamplePosition);
        var weightSpan = weights.AsSpan();

        var boneCount = output.Length;
        const int CLIPS_COUNT = 4; // tetrahedron has four points

        // Clip i uses entries i*boneCount up to (i+1)*boneCount. With 30 bones, clip 2 fills
        // entries 60 to 89, and skipped clips leave their block unwritten.
        using var buffer = SpanOwner<TransformTRS>.Allocate(boneCount * CLIPS_COUNT);
        var allRotations = buffer.Span;

        // sample only the rotations of the clips that have an influence
        for (var i = 0; i < CLIPS_COUNT; i++)
        {
            if (weightSpan[i] < MIN_BLEND_WEIGHT)
            {
                weightSpan[i] = 0f;
                continue;
            }

            var clipOutput = allRotations.Slice(i * boneCount, boneCount);
            clipOutput[0] = new TransformTRS();
            var anim = cell.Vertices[i].Animation;
            var ratio = anim.LoopPeriod / MaxLength;
            anim.SampleRotations(time * ratio, clipOutput);
        }

        // interpolate the rotations and apply them to the output span's rotation
        var referencePose = GetReferencePose(cell, boneCount);
        AnimationUtils.weighted_average_rotations_ref(output, referencePose, allRotations, weightSpan);
    }

    private Span<TransformTRS> GetReferencePose(AnimationDirectionalBlend.BlendCell cell, int count)
    {
        var defaultPose = BlendData.Skeleton?.DefaultLocalPose;
        if (defaultPose is not null)
        {
            // The skeleton pose does not depend on the cell, so it is converted from matrices once
            // and rebuilt only when a larger bone count is asked for.
            if (_referencePose == null || _referencePose.Length < count)
            {
                var matrices = defaultPose.AsSpan();
                _referencePose = new TransformTRS[matrices.Length];
                for (var i = 0; i < matrices.Length; i++)
                {
                    _referencePose[i] = TransformTRS.FromMatrix(matrices[i]);
                }
            }
            return _referencePose.AsSpan(0, count);
        }

        // no skeleton, use the first pose of the cell's first clip
        var source = cell.Vertices[0].Animation;
        // Without a skeleton the pose depends on the cell's first clip, so it is resampled at time
        // 0 whenever that clip changes or more bones are needed.
        if (_referencePose == null || _referencePose.Length < count || !ReferenceEquals(_referencePoseSource, source))
        {
            _referencePose = new TransformTRS[count];
            for (var i = 0; i < count; i++) _referencePose[i] = new TransformTRS();
            source.Sample(0f, _referencePose);
            _referencePoseSource = source;
        }
        return _referencePose.AsSpan(0, count);
    }

    public float AnimLength => MaxLength;

    /// <summary>
    /// The clips progress together over the longest period.
    /// </summary>
    public float LoopPeriod => MaxLength;

    /// <summary>
    /// Sample blends rotations only already.
    /// </summary>
    public void SampleRotations(float time, Span<TransformTRS> output) => Sample(time, output);
}
