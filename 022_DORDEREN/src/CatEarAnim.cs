/*
 * Blends a listed set of ear bones toward one pose sampled from an expression animation, on top of
 * the local pose already produced for this frame. The sample is taken on first use into an array
 * sized to the skeleton's world transforms, and is taken again on each call only when
 * CanCacheAnimation is false.
 */
using System;
using System.Collections.Generic;
using Ellatix.Numerics;
using RenderCore;
using RenderCore.Animation;

namespace DORDEREN;

public class CatEarAnim : CatPostAnim
{
    public required List<int> EarBones;
    public AnimationAssetRef ExpressionAnim;
    private TransformTRS[] _expressionPose;
    public float ExpressionWeight = 0f;

    public override void UpdateLocalPose(float4x4 transform, Skeleton skeleton, Span<TransformTRS> localPose, float dt)
    {
        if (ExpressionAnim == null || EarBones == null) return;

        if (_expressionPose == null || !CanCacheAnimation)
        {
            _expressionPose = new TransformTRS[skeleton.WorldTransforms.Length];
            ExpressionAnim.AnimationData.SampleStepped(1, _expressionPose.AsSpan());
        }

        TransformNodeInfo info = skeleton.GetBoneInfo(CharacterAvatar.Expressions.ExpressionRootIndex);
        Span<int> stack = stackalloc int[CharacterAvatar.Core.MaxBones];
        int ptr = 0;

        // The expression root itself is never blended because the walk starts at its children. An
        // unlisted bone is skipped without pushing its children, so listed bones below it are
        // never reached.
        for (int i = 0; i < info.ChildCount; i++) stack[ptr++] = i + info.ChildStartIndex;
        while (ptr > 0)
        {
            int boneIndex = stack[--ptr];
            if (!EarBones.Contains(boneIndex)) continue;

            info = skeleton.GetBoneInfo(boneIndex);
            for (int i = 0; i < info.ChildCount; i++) stack[ptr++] = i + info.ChildStartIndex;

            localPose[boneIndex] = TransformTRS.Lerp(localPose[boneIndex], _expressionPose[boneIndex], ExpressionWeight);
        }
    }
}
