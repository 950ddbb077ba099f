using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Per-viewport lighting block of the global uniform buffer, in std140 order: where the cloud
/// shadow volume lies, for passes that read cloud shadows outside the cloud renderer.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct UboLightingData
{
    public float4x4 EgoToCloudShadowVolume;
    public float4 CloudShadowVolumeOrigin;
    public float CloudShadowBottomRadius;
    public float CloudShadowTopRadius;
    /// <summary>
    /// 0 reads the flip volume, 1 the flop volume.
    /// </summary>
    public int CloudShadowVolumeIndex;
    private int _padding;
}
