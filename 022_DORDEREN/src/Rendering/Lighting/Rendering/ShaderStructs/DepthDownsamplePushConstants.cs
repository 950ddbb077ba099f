/*
 * Eight four-byte fields, 32 bytes: screen size, fine tile width, near and far planes, z-bin
 * count, and log-z scale and bias.
 */
using System.Runtime.InteropServices;

namespace DORDEREN.Rendering.Lighting.Rendering.ShaderStructs;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct DepthDownsamplePushConstants
{
    public uint ScreenWidth;
    public uint ScreenHeight;
    public uint FineTilesX;
    public float ZNear;

    public float ZFar;
    public uint ZBinCount;
    public float LogZScale;
    public float LogZBias;
}
