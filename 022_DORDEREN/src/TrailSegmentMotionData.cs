using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Where a segment was one simulation step ago, relative to this frame's camera, for motion
/// vectors; laid out as TrailSegmentData's Start and End. 32 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct TrailSegmentMotionData
{
    /// <summary>
    /// Previous start position in xyz, previous start radius in w.
    /// </summary>
    public float4 PreviousStart;

    /// <summary>
    /// Previous end position in xyz, previous end radius in w.
    /// </summary>
    public float4 PreviousEnd;
}
