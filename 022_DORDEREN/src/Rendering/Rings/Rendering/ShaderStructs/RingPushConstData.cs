/*
 * Holds one int draw mode, four bytes with Pack = 1.
 */
using System.Runtime.InteropServices;

namespace DORDEREN.Rendering.Rings.Rendering.ShaderStructs;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct RingPushConstData
{
    public int DrawMode;
}
