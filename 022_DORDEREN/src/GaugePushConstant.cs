using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Pushed to the gauge shaders: the gauge rotation, the scale from gauge units to pixels, the
/// canvas size in pixels, and the bundle's placement in NDC and tint, set per draw. 112 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct GaugePushConstant
{
    public float4x4 Rotation;
    public float Scale;
    /// <summary>
    /// Scale and the canvas size share the last 16-byte row; the pad closes it.
    /// </summary>
    private float _pad0;
    public float2 CanvasSize;
    public float2 NdcScale;
    public float2 NdcOffset;
    public float4 Tint;

    public GaugePushConstant(float4x4 rotation, float scale, float2 canvasSize)
    {
        Rotation = rotation;
        Scale = scale;
        CanvasSize = canvasSize;
    }
}
