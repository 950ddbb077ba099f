using System;
using System.Runtime.InteropServices;
using Ellatix.Numerics;
using RenderCore;

namespace DORDEREN;

/// <summary>
/// The per-vertex attributes of a skinned mesh: a static vertex's, then four bone weights and the
/// four bones they weigh.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct InterleavedVertexSkinned : IInterleavedVertex
{
    private static readonly MeshAttribute[] Attributes =
        [MeshAttribute.Normal, MeshAttribute.Tangent, MeshAttribute.Uv0, MeshAttribute.SkinWeights, MeshAttribute.SkinIndices];

    public float3 Normal;
    public float4 Tangent;
    public float2 Uv0;
    public float4 SkinWeights;
    public int4 SkinIndices;

    public static Span<MeshAttribute> GetAttributes() => Attributes;
}
