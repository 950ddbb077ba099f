using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Atmosphere.Rendering.ShaderStructs;

/// <summary>
/// The shadow volume's placement for one frame, for the passes that sample it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct CloudShadowVolumeData
{
    public float4x4 VolumeToCameraEgo;
    public float4x4 EgoToVolume;
    public float4 VolumeOrigin;
    public float BottomVolumeRadius;
    public float TopVolumeRadius;
    private float _pad0;
    private float _pad1;
}
