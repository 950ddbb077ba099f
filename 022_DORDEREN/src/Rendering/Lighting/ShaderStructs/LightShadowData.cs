using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.Lighting.ShaderStructs;

/// <summary>
///     Per-shadowed-light data CPU → GPU.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct LightShadowData
{
    /// <summary>
    ///     Scissor region
    /// </summary>
    public float4 Scissor;

    /// <summary>
    ///     Face 0 View → Shadow LVP matrix
    /// </summary>
    public float4x4 ShadowMatrix0;

    /// <summary>
    ///     Face 1 View → Shadow LVP matrix
    /// </summary>
    public float4x4 ShadowMatrix1;

    /// <summary>
    ///     Face 2 View → Shadow LVP matrix
    /// </summary>
    public float4x4 ShadowMatrix2;

    /// <summary>
    ///     Face 3 View → Shadow LVP matrix
    /// </summary>
    public float4x4 ShadowMatrix3;
}
