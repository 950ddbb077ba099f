/*
 * Six float4 frustum planes stored inline; InlineArray(6) gives them indexed access like a fixed
 * array.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.Rings.Rendering.ShaderStructs;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
[InlineArray(6)]
public struct FrustumPlaneArray
{
    public float4 FrustumPlane;
}
