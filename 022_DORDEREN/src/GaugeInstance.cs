/*
 * Gauge instance record of four four-component vector fields, kept in declared order with byte
 * packing.
 */
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct GaugeInstance
{
    public float4 Uv;
    public uint4 Data0;
    public uint4 Data1;
    public float4 ComponentBounds;
}
