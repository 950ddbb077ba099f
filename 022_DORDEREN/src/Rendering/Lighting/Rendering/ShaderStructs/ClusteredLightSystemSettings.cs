using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.Lighting.Rendering.ShaderStructs;

/// <summary>
/// The commented groups add up to 88 bytes, and the two pads bring the total to 96, a multiple of
/// 16.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ClusteredLightSystemSettings
{
    // -- Screen and tile layout (16 bytes) --
    public uint ScreenWidth;
    public uint ScreenHeight;
    public uint CoarseTilesX;
    public uint CoarseTilesY;

    // -- Tile dimensions and Z-bins (16 bytes) --
    public uint FineTilesX;
    public uint FineTilesY;
    public uint CoarseTotalClusters;
    public uint FineTotalClusters;

    // -- Depth slicing parameters (16 bytes) --
    public uint ZBinCount;
    public float ZNear;
    public float ZFar;
    public float LogZScale;

    // -- Depth slicing continued (8 bytes) --
    public float LogZBias;
    /// <summary>
    /// LogZBias, HardShadowsOnly and the two handles make one 16-byte row, which places Bias at
    /// offset 64.
    /// </summary>
    public uint HardShadowsOnly;

    // -- Shadow parameters (8 bytes) --
    public int TextureHandle;
    public int SamplerHandle;

    // -- Shadow bias and atlas (24 bytes) --
    public float4 Bias;
    public float AtlasSize;
    public float AtlasTexelSize;

    // -- padding 16-byte alignment --
    public uint _pad0;
    public uint _pad1;
}
