using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// A node of a chain's merge tree: a leaf over one source segment, or a parent spanning its two
/// children's sources as one straight piece. The error fields grow going up the tree.
/// </summary>
public struct TrailSegmentLodNode
{
    public int FirstSourceIndex;
    public int LastSourceIndex;
    /// <summary>
    /// -1 on leaves.
    /// </summary>
    public int LeftChild;
    public int RightChild;
    public int Level;
    public bool CanMerge;
    public bool IsGroupOwned;
    public bool IsExpansionOnly;
    public double3 StartPositionCcf;
    public double3 EndPositionCcf;
    public double StartCreatedTime;
    public double EndCreatedTime;
    public float StartInitialRadius;
    public float EndInitialRadius;
    public float PreviousEndInitialRadius;
    public float StartExpandedRadius;
    public float EndExpandedRadius;
    public float PreviousEndExpandedRadius;
    public float MaximumRadius;
    public double CenterlineError;
    public float InitialRadiusInterpolationError;
    public float ExpandedRadiusInterpolationError;
    public double CreatedTimeError;
}
