using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace Ellatix.FmodApi;

/// <summary>
/// Structure for passing 3D information to the output.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 40)]
public unsafe struct OutputObject3dInfo
{
    /// <summary>
    /// Size 40 is Buffer (8), BufferLength (4), Position (12, three floats starting at 12), and
    /// Gain, Spread and Priority (4 each), ending at 36, with padding up to 40.
    /// </summary>
    [FieldOffset(0)]
    public float* Buffer;        /* Pointer to output mixer buffer which is to be filled with mixed sound. */
    [FieldOffset(8)]
    public uint BufferLength;    /* Length of mixer buffer. */
    /// <summary>
    /// This relies on float3 being exactly three packed floats; any other size would overlap Gain
    /// at offset 24.
    /// </summary>
    [FieldOffset(12)]
    public float3 Position;    /* 3D position of the object. */
    [FieldOffset(24)]
    public float Gain;        /* Current mixed volume of the bus. */
    [FieldOffset(28)]
    public float Spread;      /* Sound spread for multichannel sounds or subsounds. */
    [FieldOffset(32)]
    public float Priority;   /* For 3D objects this is a value between 0 and 1 where 1 is highest priority. */
}
