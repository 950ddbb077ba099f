using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Atmosphere.Rendering.ShaderStructs;

/// <summary>
/// Moves last frame's shadow volume into the new placement: each texel of the current volume finds
/// its sample in the previous one.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct CloudShadowVolumeResamplingData
{
    public float4x4 CurrentVolumeToWorld;
    public float4x4 WorldToPreviousVolume;
    public float4 PreviousVolumeOrigin;
    public float4 CurrentVolumeOrigin;
    public float PreviousBottomVolumeRadius;
    public float PreviousTopVolumeRadius;
    public float CurrentBottomVolumeRadius;
    public float CurrentTopVolumeRadius;
}
