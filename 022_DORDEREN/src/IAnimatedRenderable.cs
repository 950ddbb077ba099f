/*
 * Skeletal animation contracts: IAnimProcessor updates a local pose or a whole skeleton from a
 * transform and time step, with a priority and update and caching flags, while IAnimatedRenderable
 * exposes a glTF asset, an animation index and per-bone positions and transforms by index.
 */
using Ellatix.Numerics;
using RenderCore.Animation;

namespace DORDEREN;

public interface IAnimProcessor
{
    /// <summary>
    /// The pose is written into the caller's localPose span rather than returned.
    /// </summary>
    void UpdateLocalPose(float4x4 transform, Skeleton skeleton, Span<RenderCore.TransformTRS> localPose, float dt);
    void UpdateSkeleton(float4x4 transform, Skeleton skeleton, float dt);
    float Priority { get; }
    bool ShouldUpdate { get; set; }
    bool CanCacheAnimation { get; }
}

public interface IAnimatedRenderable : IRenderable
{
    GltfPbrAssetRef GltfAssetRef { get; }
    float3 GetBonePosition(int boneIdx);
    float3 GetBoneLocalPosition(int boneIdx);
    float4x4 GetBoneTransform(int boneIdx);
    int AnimationIndex { get; }
}
