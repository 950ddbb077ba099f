/*
 * Defines the mesh attribute slots and the matrix block for model, view and projection.
 */
using System.Runtime.InteropServices;
using Ellatix.Collections;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore.Systems;

namespace RenderCore;

public enum MeshAttribute
{
    Position = 0,
    Normal,
    Tangent,
    Uv0,
    Uv1,
    Color0,
    SkinWeights,
    SkinIndices,
    Interleaved,
    /// <summary>
    /// Position is 0 through Interleaved at 8, so None, Index and Num all resolve to 9.
    /// </summary>
    Index = None,
    Uv = Uv0,
    Color = Color0,
    None = Interleaved + 1,

    Num = None
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ModelViewProjection
{
    public float4x4 model;
    public float4x4 view;
    public float4x4 projection;
}
