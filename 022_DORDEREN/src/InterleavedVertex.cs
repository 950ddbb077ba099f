using System;
using System.Runtime.InteropServices;
using Ellatix.Numerics;
using RenderCore;

namespace DORDEREN;

/// <summary>
/// The per-vertex attributes of a static mesh, interleaved in one buffer beside the positions.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct InterleavedVertex : IInterleavedVertex
{
    private static readonly MeshAttribute[] Attributes = [MeshAttribute.Normal, MeshAttribute.Tangent, MeshAttribute.Uv0];

    public float3 Normal;
    public float4 Tangent;
    public float2 Uv0;

    public static Span<MeshAttribute> GetAttributes() => Attributes;
}
