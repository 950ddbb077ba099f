/*
 * Grid plane parameters as eight float4 fields in declared order with byte packing; several fields
 * hold two quantities in one vector, as their names state.
 */
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct GridPlaneData
{
    public float4 FootEgoInnerRadius;
    public float4 PlaneUOuterRadius;
    public float4 PlaneVCoarsestMod;
    public float4 UvOrigin;
    public float4 BoundCenterRadius;
    public float4 Hole0CenterRadius;
    public float4 Hole1CenterRadius;
    public float4 Color;
}
