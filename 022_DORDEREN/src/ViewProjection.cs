using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// A camera's view and projection matrices and their product, view first (row vectors).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ViewProjection
{
    public float4x4 view;
    public float4x4 projection;
    public float4x4 viewProjection;
}
