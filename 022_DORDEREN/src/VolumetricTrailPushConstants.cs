using System.Runtime.InteropServices;

namespace DORDEREN;

/// <summary>
/// Pushed to every volumetric trail pass. Pack = 1 with three ints gives 12 bytes and no padding.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct VolumetricTrailPushConstants
{
    public int ResourceFrameIndex;

    public int ShadowCascade;

    public int VolumeCacheSelectionPass;
}
