/*
 * Planet culling constants in this order: six frustum planes, then the planet position in planet
 * space, then the index count, culling tolerance, occluding radius and two ocean values, then
 * three private padding floats. Size = 128 sets the minimum struct size.
 */
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.Planet;

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 128)]
public unsafe struct PlanetCullingData
{
    public FrustumPlaneArray FrustumPlanes;
    
    // Position of the planet in planet space.
    public float4 planetPosition;
    public int IndexCount;
    public float CullingTolerance;
    public float LowestOccludingRadius;
    public float OceanLevel;
    public float OceanMaxVisibleDepth;
    private float padding0;
    private float padding1;
    private float padding2;
}
