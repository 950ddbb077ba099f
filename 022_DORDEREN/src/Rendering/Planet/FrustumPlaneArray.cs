/*
 * Six float4 frustum planes held inline; InlineArray(6) lets each plane be indexed.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.Planet;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
[InlineArray(6)]
public struct FrustumPlaneArray
{
    public float4 FrustumPlane;
}
