using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Atmosphere.Rendering.ShaderStructs;

/// <summary>
/// The tangent frame on the cloud sphere that the detail textures are laid along, which follows the
/// camera. 80 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct DetailMapFrame
{
    public float4 DetailMapTangent;
    public float4 DetailMapBitangent;
    public float4 DetailMapNormal;
    public float4 DetailMapFrameOrigin;
    /// <summary>
    /// UV offset in xy, each component kept in [0, 1).
    /// </summary>
    public float4 DetailMapUVOffset;
}
