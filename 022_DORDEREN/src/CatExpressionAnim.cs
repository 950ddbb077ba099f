/*
 * Blends the whole expression subtree, root included, toward a pose sampled once from an
 * expression animation, and can collapse one bone in the final world transforms.
 */
using System;
using Ellatix.Numerics;
using RenderCore;
using RenderCore.Animation;

namespace DORDEREN;

public class CatExpressionAnim : CatPostAnim
{
    public AnimationAssetRef ExpressionAnim;
    private TransformTRS[] _expressionPose;
    public float ExpressionWeight = 0f;
    public int HideBone = -1;

    public override void UpdateLocalPose(float4x4 transform, Skeleton skeleton, Span<TransformTRS> localPose, float dt)
    {
        // A weight of zero or less skips both the sampling and the blend.
        if (ExpressionAnim == null || ExpressionWeight <= 0f) return;

        if (_expressionPose == null || !CanCacheAnimation)
        {
            _expressionPose = new TransformTRS[skeleton.WorldTransforms.Length];
            ExpressionAnim.AnimationData.SampleStepped(1, _expressionPose.AsSpan());
        }

        MixPoseLocal(skeleton, localPose, _expressionPose.AsSpan(), CharacterAvatar.Expressions.ExpressionRootIndex, ExpressionWeight);
    }

    public override void UpdateSkeleton(float4x4 transform, Skeleton skeleton, float dt)
    {
        if (HideBone < 0) return;
        // A zero-scale matrix collapses this bone's world transform to a point; HideBone must be a
        // valid world-transform index, and -1 turns this off.
        skeleton.WorldTransforms[HideBone] = float4x4.CreateScale(0);
    }
}
