/*
 * Eleven consecutive uints, 44 bytes with Pack = 1. They carry coarse and fine cluster totals, the
 * light limit, bitfield sizing, pool sizes, z-bin count, a resolve list offset and ResolveFine.
 * Declaration order fixes each field's byte offset.
 */
using System.Runtime.InteropServices;

namespace DORDEREN.Rendering.Lighting.Rendering.ShaderStructs;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct BitfieldResolvePushConstants
{
    public uint CoarseTotalClusters;
    public uint FineTotalClusters;
    public uint MaxLights;
    public uint BitfieldWords;

    public uint BitfieldDataUints;
    public uint BitfieldStride;
    public uint CoarsePoolSize;
    public uint FinePoolSize;

    public uint ZBinCount;
    public uint ResolveListOffset;
    public uint ResolveFine;
}
