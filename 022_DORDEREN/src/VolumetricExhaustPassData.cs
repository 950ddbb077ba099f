using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Push data of the main exhaust passes (VolumetricExhaustRenderer.PerformRenderingPass): the
/// per-pixel instance count range the pass draws (lower bound inclusive, upper exclusive) and the
/// raymarch sample budget's multiplier at the pass's resolution. 16 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct VolumetricExhaustPassData
{
    public float2 InstanceCountRange;
    public float SampleCountMultiplier;
    private int _pad0;
}
