/*
 * Eight float4 values held inline in one fixed-size value type.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
[InlineArray(8)]
public struct FireLightArray
{
    public float4 Value;
}
