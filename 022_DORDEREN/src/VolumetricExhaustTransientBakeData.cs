using System.Runtime.InteropServices;

namespace DORDEREN;

/// <summary>
/// Pushed to the transient bake compute pass: where this frame's instances start in the instance
/// buffer, and the animation clock. 8 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct VolumetricExhaustTransientBakeData
{
    public int FrameInstanceOffset;
    public float AnimationTime;
}
