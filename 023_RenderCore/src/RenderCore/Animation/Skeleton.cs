/*
 * Holds per-bone data in parallel native lists of hierarchy info, local matrices and world
 * matrices, each created with its count already set to the bone count. A pose is written either by
 * SetDefaultPose or by UpdateLocalTransforms, which turns one TRS per bone into a local matrix.
 */
using System.Collections.Generic;
using Ellatix.Collections;
using Ellatix.Numerics;

namespace RenderCore.Animation;

public class Skeleton : IDisposable, IPackedTransformHierarchy
{
    public readonly NativeList<TransformNodeInfo> BoneInfoList;
    public readonly NativeList<float4x4> LocalTransformList;
    public readonly NativeList<float4x4> WorldTransformList;
    public NativeList<float4x4> InverseBindPose;
    public NativeList<float4x4> DefaultLocalPose;
    public List<string> BoneNames;

    public int BoneCount => (int)BoneInfoList.Count;

    public Span<float4x4> LocalTransforms => LocalTransformList.AsSpan();
    public Span<float4x4> WorldTransforms => WorldTransformList.AsSpan();

    public Span<TransformNodeInfo> NodeInfo => BoneInfoList.AsSpan();

    public int NodeCount
    {
        get => (int)BoneInfoList.Count;
        // Resizes all three per-bone lists together so their indices stay aligned.
        set
        {
            LocalTransformList.Count = value;
            WorldTransformList.Count = value;
            BoneInfoList.Count = value;
        }
    }

    public Skeleton(int boneCount)
    {
        LocalTransformList = new NativeList<float4x4>(boneCount)
        {
            Count = boneCount
        };

        WorldTransformList = new NativeList<float4x4>(boneCount)
        {
            Count = boneCount
        };

        BoneInfoList = new NativeList<TransformNodeInfo>(boneCount)
        {
            Count = boneCount
        };
    }

    public void Dispose()
    {
        LocalTransformList.Dispose();
        WorldTransformList.Dispose();
        BoneInfoList.Dispose();
    }

    public TransformNodeInfo GetBoneInfo(int index)
    {
        return BoneInfoList[index];
    }

    public void SetDefaultPose()
    {
        // CopyTo throws if DefaultLocalPose is longer than the local list; a shorter one leaves
        // the remaining bones unchanged.
        if (DefaultLocalPose is not null) DefaultLocalPose.AsSpan().CopyTo(LocalTransformList.AsSpan());
        else LocalTransformList.AsSpan().Fill(float4x4.Identity);
    }

    public void UpdateLocalTransforms(Span<TransformTRS> trs)
    {
        var count = (int)LocalTransformList.Count;
        // Requires exactly one TRS per local transform; any other count throws before anything is
        // written.
        if (trs.Length != count) throw new Exception("Bone count mismatch");

        var localSpan = LocalTransformList.AsSpan();

        for (var i = 0; i < count; i++)
        {
            localSpan[i] = trs[i].CreateMatrix();
        }
    }

    /// <summary>
    /// Returns empty when there are no names or the entry is null; an out-of-range index still
    /// throws.
    /// </summary>
    public string GetBoneName(int index) => BoneNames?[index] ?? string.Empty;
}
