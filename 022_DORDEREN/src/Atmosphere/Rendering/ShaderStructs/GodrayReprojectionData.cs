using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Atmosphere.Rendering.ShaderStructs;

/// <summary>
/// Per-viewport godray reprojection block, read from a dynamic uniform buffer by the godray pass.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct GodrayReprojectionData
{
    /// <summary>
    /// Takes a camera-relative position of this frame to the previous frame's clip space, with
    /// the planet's motion and rotation between the frames taken out.
    /// </summary>
    public float4x4 ReprojectionMatrix;
    /// <summary>
    /// 0 on the first godray frame after a build, when the history holds nothing to blend with.
    /// </summary>
    public int HistoryValid;
    public int Padding0;
    public int Padding1;
    public int Padding2;
}
