/*
 * Eleven four-byte fields, 44 bytes with Pack = 1. They hold tile grid widths, z-bin terms,
 * bitfield sizes, and a resolve list offset and capacity.
 */
using System.Runtime.InteropServices;

namespace DORDEREN.Rendering.Lighting.Rendering.ShaderStructs;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct FineRasterCompactPushConstants
{
    public uint CoarseTilesX;
    public uint FineTilesX;
    public uint FineTilesY;
    public uint ZBinCount;

    public uint MaxFineTiles;
    public float LogZScale;
    public float LogZBias;
    public uint BitfieldDataUints;

    public uint BitfieldStride;
    public uint ResolveListOffset;
    public uint MaxResolveClusters;
}
