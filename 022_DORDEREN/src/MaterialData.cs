/*
 * Material record packed byte-aligned: albedo, normal and rough-metallic-AO texture indices and a
 * sampler, three float4 parameter vectors, an emissive texture index and three padding ints.
 */
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct MaterialData
{
    public int AlbedoTexture;
    public int NormalTexture;
    public int RoughMetallicAOTexture;
    public int Sampler;
    public float4 AlbedoColor;
    public float4 RoughnessMetalScale;
    public float4 ExtraData;
    public int EmissiveTexture;
    /// <summary>
    /// The padding makes EmissiveTexture the first of four ints.
    /// </summary>
    public int Padding0;
    public int Padding1;
    public int Padding2;
}
