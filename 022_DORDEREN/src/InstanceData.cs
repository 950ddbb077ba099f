using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// 16 bytes of data plus a 64-byte matrix, packed, make 80 bytes per instance.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct InstanceData
{
    public float4 data; // rgb: r-color[0..1], g-color[0..1], b-color[0..1], a-textures used imask
    public float4x4 model; // model to world transform
}
