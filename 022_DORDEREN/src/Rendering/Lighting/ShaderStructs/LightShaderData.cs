/*
 * Per-light record packed with Pack = 1. Each float3 is paired with a float: position with range,
 * direction with outer angle, color with intensity. Inner angle follows, then type, flags and
 * shadow index as uints.
 */
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.Lighting.ShaderStructs;

/// <summary>
///     Light Data for CPU → GPU.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct LightShaderData
{
    public float3 Position;
    public float Range;
    public float3 Direction;
    public float OuterAngle;
    public float3 Color;
    public float Intensity;
    public float InnerAngle;
    public uint Type;
    public uint Flags;
    public uint ShadowIndex;
}
