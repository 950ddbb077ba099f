/*
 * Sprite instance of a float3 position and packed uint data, fixed at 16 bytes.
 */
using System.Runtime.InteropServices;
using Ellatix.Numerics;
using DORDEREN;

namespace DORDEREN;

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 16)]
public struct SpriteInstance
{
    public float3 Position;
    public uint PackedData;
}
