using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Atmosphere.Rendering.ShaderStructs;

/// <summary>
/// Pushed to the shadow volume passes, once per cloud layer. 96 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct CloudShadowVolumePushConsts
{
    public float4x4 VolumeToWorld;
    public float4 VolumeOrigin;
    public float BottomVolumeRadius;
    public float TopVolumeRadius;
    /// <summary>
    /// 1 for the first layer drawn this frame, which overwrites instead of adding.
    /// </summary>
    public int FirstPass;
    /// <summary>
    /// First horizontal slice refreshed this frame.
    /// </summary>
    public int SliceToUpdate;
}
