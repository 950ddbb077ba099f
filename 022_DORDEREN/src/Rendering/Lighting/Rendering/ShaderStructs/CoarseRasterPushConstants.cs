/*
 * Fifteen four-byte fields, 60 bytes with Pack = 1. They carry screen size, light count, the
 * coarse and fine tile grids, z-bin depth slicing terms and bitfield sizes. Pack = 1 stops
 * padding, so offsets follow declaration order.
 */
using System.Runtime.InteropServices;

namespace DORDEREN.Rendering.Lighting.Rendering.ShaderStructs;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct CoarseRasterPushConstants
{
    public uint ScreenWidth;
    public uint ScreenHeight;
    public uint LightCount;
    public uint CoarseTilesX;

    public uint CoarseTilesY;
    public uint FineTilesX;
    public uint FineTilesY;
    public uint ZBinCount;

    public float ZNear;
    public float ZFar;
    public float LogZScale;
    public float LogZBias;

    public uint BitfieldWords;
    public uint BitfieldDataUints;
    public uint BitfieldStride;
}
