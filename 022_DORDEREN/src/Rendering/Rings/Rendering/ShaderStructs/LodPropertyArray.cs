/*
 * Six inline float4 LOD property entries; InlineArray(6) makes the struct indexable like an array.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.Rings.Rendering.ShaderStructs;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
[InlineArray(6)]
public struct LodPropertyArray
{
    public float4 LodProperties;
}
