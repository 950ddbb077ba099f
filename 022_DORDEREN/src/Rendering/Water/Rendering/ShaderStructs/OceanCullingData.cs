/*
 * Ocean culling constants: a billboard matrix, six frustum planes, ocean level, index count,
 * culling tolerance and two radii. Size = 256 makes the struct at least 256 bytes.
 */
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.Water.Rendering.ShaderStructs;

// Required for push constant compatibility
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 256)]
public unsafe struct OceanCullingData
{
    public float4x4 BillboardMatrix;
    public FrustumPlaneArray FrustumPlanes;
    public float OceanLevel;
    public int IndexCount;
    public float CullingTolerance;
    public float LowestOccludingRadius;
    public float OceanOccluderBaseRadius;
}
