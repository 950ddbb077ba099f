/*
 * Ocean constants: two matrices, then the frame normal with time, the tangent and the bitangent,
 * then five cascade offsets. Size = 512 makes the struct at least 512 bytes.
 */
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.Water.Rendering.ShaderStructs;

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 512)]
public unsafe struct DynamicOceanData
{
    public float4x4 WorldToPlanet;
    public float4x4 BillboardMatrix;
    public float4 FrameNormalAndTime;
    public float4 FrameTangent;
    public float4 FrameBitangent;
    public CascadeDataArray CascadeData;
}
