/*
 * Five inline float4 cascade offsets, indexed like a fixed-length array through InlineArray(5).
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.Water.Rendering.ShaderStructs;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
[InlineArray(5)]
public struct CascadeDataArray
{
    public float4 CascadeOffset;
}
