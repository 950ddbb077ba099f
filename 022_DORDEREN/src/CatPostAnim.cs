/*
 * Base for character post-animation steps: both IAnimProcessor hooks do nothing unless overridden,
 * and MixPoseLocal gives subclasses a subtree blend over the local pose.
 */
using System;
using Ellatix.Numerics;
using RenderCore;
using RenderCore.Animation;

namespace DORDEREN;

public abstract class CatPostAnim : IAnimProcessor
{
    public required CharacterAvatar CharacterAvatar;

    public virtual void UpdateLocalPose(float4x4 transform, Skeleton skeleton, Span<TransformTRS> localPose, float dt)
    {
    }

    public virtual void UpdateSkeleton(float4x4 transform, Skeleton skeleton, float dt)
    {
    }

    protected void MixPoseLocal(Skeleton skeleton, Span<TransformTRS> localPose, Span<TransformTRS> pose, int rootBone, float weight = 1f)
    {
        // Depth-first walk with an explicit stack of pending bone indices. A bone's children are
        // taken as the ChildCount indices starting at ChildStartIndex, and MaxBones bounds how
        // many bones can wait on the stack at once.
        Span<int> stack = stackalloc int[CharacterAvatar.Core.MaxBones];
        int ptr = 0;
        stack[ptr++] = rootBone;

        while (ptr > 0)
        {
            int bone = stack[--ptr];
            TransformNodeInfo info = skeleton.GetBoneInfo(bone);

            for (int i = 0; i < info.ChildCount; ++i)
                stack[ptr++] = i + info.ChildStartIndex;

            // Each visited bone, root included, moves from its current local transform toward the
            // matching entry of pose by weight.
            localPose[bone] = TransformTRS.Lerp(localPose[bone], pose[bone], weight);
        }
    }

    public float Priority { get; set; } = 1f;
    public bool ShouldUpdate { get; set; } = true;
    public bool CanCacheAnimation { get; } = true;
}
