using System.Runtime.InteropServices;

namespace DORDEREN;

/// <summary>
/// A body as the GPU sees it: its centre relative to the camera and its mean radius, 16 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct CelestialBody(float3 center, float radius)
{
    public float3 Center = center;
    public float Radius = radius;
}
