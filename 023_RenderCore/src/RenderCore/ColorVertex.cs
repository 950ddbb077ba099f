/*
 * A vertex holding a position followed by a color. It is laid out in declaration order with
 * one-byte packing, so no padding sits between the fields.
 */
using System.Runtime.InteropServices;
using Ellatix.Numerics;
using Ellatix.VulkanApi;

namespace RenderCore;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ColorVertex
{
    public float3 Position;
    public float4 Color;

    public ColorVertex(float3 position, float4 color)
    {
        Position = position;
        Color = color;
    }
}
