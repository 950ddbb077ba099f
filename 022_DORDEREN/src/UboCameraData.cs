using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Per-viewport camera block of the global uniform buffer, in std140 order.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct UboCameraData
{
    public float4x4 View;
    public float4x4 Projection;
    public float4x4 ViewProjection;
    public float4x4 InverseView;
    public float4x4 InverseProjection;
    /// <summary>
    /// Camera position in ecliptic coordinates, w = 1.
    /// </summary>
    public float4 CameraPosition;
    public int ScreenWidth;
    public int ScreenHeight;
    public float AspectRatio;
    private float _padding;
}
