/*
 * Holds a chute cluster node's attach point, line length, canopy radius, direction, scale and
 * fill, and a one-byte Dynamic or Off cloth mode.
 */
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.VulkanApi;

namespace DORDEREN;

public struct ChuteClusterNode
{
    public float3 AttachBody;

    public float LineLength;

    public float CanopyRadius;

    public float3 DirBody;

    public float QLocalScale;

    public float Fill;
}

public enum ChuteClothMode : byte
{
    Dynamic = 0,

    Off = 1,
}
