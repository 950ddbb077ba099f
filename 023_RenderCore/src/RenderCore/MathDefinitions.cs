/*
 * Describes a transform hierarchy stored flat as spans of local matrices, world matrices and
 * parent and child index records, with NodeCount giving the node count.
 */
using Ellatix.Numerics;

namespace RenderCore;

public struct TransformNodeInfo
{
    public int ParentIndex;
    public int ChildCount;
    public int ChildStartIndex;
}

public interface IPackedTransformHierarchy
{
    Span<float4x4> LocalTransforms { get; }
    Span<float4x4> WorldTransforms { get; }
    Span<TransformNodeInfo> NodeInfo { get; }
    int NodeCount { get; set; }
}
