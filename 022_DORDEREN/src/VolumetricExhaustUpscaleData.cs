using System.Runtime.InteropServices;

namespace DORDEREN;

/// <summary>
/// Pushed to an upscaling pass: the per-pixel instance count from which the coarser pass's result
/// is used. 4 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct VolumetricExhaustUpscaleData
{
    public int InstanceCountThreshold;
}
