/*
 * Wraps a single float4 RtMetrics value, packed with Pack = 1.
 */
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.PostProcessing;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct Cmaa2BlitData
{
    public float4 RtMetrics;
}
