/*
 * Same fields in the same order as CoarseRasterPushConstants, except that CoarseTilesY is absent.
 * Every field from FineTilesX onward therefore sits four bytes earlier, and the struct totals 56
 * bytes with Pack = 1.
 */
using System.Runtime.InteropServices;

namespace DORDEREN.Rendering.Lighting.Rendering.ShaderStructs;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct FineRasterPushConstants
{
    public uint ScreenWidth;
    public uint ScreenHeight;
    public uint LightCount;
    public uint CoarseTilesX;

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
