using System;
using Core;
using RenderCore;
using RenderCore.Animation;

namespace DORDEREN;

/// <summary>
/// A loaded animation clip and the skeleton it animates. It samples as the clip does.
/// </summary>
public class AnimationAssetRef : LoadedAssetRef, IAnimation
{
    public readonly SkeletalAnimClip AnimationData;
    public readonly AnimSkeletonAssetRef Skeleton;

    public AnimationAssetRef(AssetName id, SkeletalAnimClip clip, AnimSkeletonAssetRef skeleton)
    {
        Id = id;
        AnimationData = clip;
        Skeleton = skeleton;
    }

    public float AnimLength => AnimationData.Length;
    public float LoopPeriod => AnimationData.LoopPeriod;

    public void Sample(float time, Span<TransformTRS> output) => AnimationData.Sample(time, output);

    public void SampleRotations(float time, Span<TransformTRS> output) => AnimationData.SampleRotations(time, output);

    /// <summary>
    /// The clip is this asset's own; the skeleton stays with its system.
    /// </summary>
    protected override void Destroy() => AnimationData.Dispose();
}
