/*
 * Seven four-byte fields, 28 bytes with Pack = 1: image width and height, three capacities, and
 * two gamma values.
 */
using System.Runtime.InteropServices;

namespace DORDEREN.Rendering.PostProcessing;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct Cmaa2Data
{
    public uint Width;
    public uint Height;

    public uint CandidateCapacity;
    public uint BlendLocationCapacity;
    public uint BlendItemCapacity;

    public float Gamma;
    public float InverseGamma;
}
