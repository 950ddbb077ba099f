using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// One segment of a bucket as captured by TrailSegmentLodFrame, in chain order.
/// </summary>
public struct TrailSegmentLodSource
{
    public bool IsOpen;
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
}
