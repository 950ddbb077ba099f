/*
 * Ring culling constants: six frustum planes followed by eight four-byte fields, three of them
 * padding floats. Size = 128 sets the minimum struct size.
 */
using System.Runtime.InteropServices;

namespace DORDEREN.Rendering.Rings.Rendering.ShaderStructs;

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 128)]
public struct RingCullingData
{
    public FrustumPlaneArray FrustumPlanes;
    public int SubChunkInstanceCount;
    public float VolumeSize;
    public float SubchunkDim;
    public float RingObjectRadius;
    public int MaxMeshLodLevelInstances;
    public float Padding0;
    public float Padding1;
    public float Padding2;
}
