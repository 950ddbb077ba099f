using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// One trail segment as the volumetric trail shaders read it, 48 bytes. Positions are camera
/// relative.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct TrailSegmentData
{
    /// <summary>
    /// Start position in xyz, start radius in w.
    /// </summary>
    public float4 Start;

    /// <summary>
    /// End position in xyz, end radius in w.
    /// </summary>
    public float4 End;

    /// <summary>
    /// The start endpoint's profile in xy, the end endpoint's in zw.
    /// </summary>
    public float4 Properties;
}
