using System.Runtime.CompilerServices;
using Ellatix.Memory;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.Water.Rendering.ShaderStructs;

[InlineArray(6)] // CAREFULL!!! These are wrapped arrays for GLSL that requires a 16 bytes alignment. Don't put float directly but use float wrappers
public struct FrustumPlaneArray
{
    /// <summary>
    /// Each plane is a full float4 (16 bytes), so the six planes take 96 bytes, one per frustum
    /// plane written in PerformCulling.
    /// </summary>
    public float4 _float;
}
