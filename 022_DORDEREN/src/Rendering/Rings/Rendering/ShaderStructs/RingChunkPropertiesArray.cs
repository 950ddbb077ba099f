/*
 * Forty inline float4 offsets; InlineArray(40) gives indexed access to each element.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.Rings.Rendering.ShaderStructs;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
[InlineArray(40)]
public struct RingChunkPropertiesArray
{
    public float4 Offset;
}
