using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.Planet;

public enum PlanetTessellationMode
{
    PreparePatchDispatch,
    SetupPatches,
    PrepareVertexDispatch,
    Tessellate,
    /// <summary>
    /// Num counts the stages before it, for sizing per-mode arrays, and is not a stage itself.
    /// </summary>
    Num,
}

// C-side Counters struct attached to SSBO
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 12)]
public struct PlanetTessellationCounters
{
    public uint VertexCount;
    public uint IndexCount;
    public uint VertexBatchCount;
}

// Matches the glsl PC. Expects pack=1 because the size and layout is
// critically important.
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 80)]
public struct PlanetTessellationData
{
    public float4x4 TextureMatrix;
    public float TessellationRange;
    public float TessellationEdgeLengthPixels;
    public float TessellationFactor;
    public float ReferenceSpacing;
}
