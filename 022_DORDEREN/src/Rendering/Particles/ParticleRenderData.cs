using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.Particles;

/// <summary>
/// GPU per-particle render data written by ParticleUpdate and ParticleInitialize compute shaders.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct ParticleRenderData : IParticleRenderData
{
    /// <summary>
    /// Color sits at offset 0, Model at 16, Extra at 80 and MaterialIndex at 96.
    /// </summary>
    public float4 Color;

    /// <summary>
    /// Full world transform of the particle.
    /// </summary>
    public float4x4 Model;

    public float4 Extra;
    public int MaterialIndex;
    /// <summary>
    /// The three pads extend 100 bytes to 112, keeping each element a multiple of 16.
    /// </summary>
    private uint _pad0, _pad1, _pad2;
}
