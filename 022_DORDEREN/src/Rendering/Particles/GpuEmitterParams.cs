using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.Particles;

/// <summary>
/// Push constants / UBO data passed to the per-frame particle compute shaders (kick, initialize, update)
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct GpuEmitterParams : IEmitterState
{
    // Buffer Offset 0, CPU layout offset 0, GLSL std140 offset 0, size 4
    public float DeltaTime;

    // Buffer Offset 4.  Encoding: SpawnMode=bits[31:30], NewParticles=bits[29:15], Total=bits[14:0].
    public uint ParticleCount;
    /// <summary>
    /// FreezeAge and MaterialIndex complete the first 16-byte row, so Force starts at offset 16.
    /// </summary>
    public float FreezeAge;
    public int MaterialIndex;

    // Buffer Offset 16, CPU layout offset 16, GLSL std140 offset 16, size 12
    public float3 Force; // External force (e.g. wind) applied each per-frame dt
    /// <summary>
    /// Opacity fills the 4 bytes after the 12-byte Force, which puts Extra at offset 32.
    /// </summary>
    public float Opacity;

    // Buffer Offset 32, CPU layout offset 32, GLSL std140 offset 32, size 16
    public float4 Extra;

    public float4 UpdaterExtra;

    // Buffer Offset 64, CPU layout offset 64, GLSL std140 offset 64, size 64
    public float4x4 ModelMatrix;

    // Buffer Offset 128, CPU layout offset 128, GLSL std140 offset 128, size 64
    public float4x4 LocalOffset;

    // Buffer offset 192, CPU layout offset 192, GLSL std140 offset 192.  Batched state changes picked up
    // and cleared by the per-frame update dispatch.  Each group is 16 bytes; _padN preserves std140 layout.
    public float3 PendingPosOffset;
    /// <summary>
    /// Each float3 plus its pad takes 16 bytes. For example, PendingVelOffset sits at 208 and
    /// EmitterVelocity at 224.
    /// </summary>
    private float _pad0;
    public float3 PendingVelOffset;
    private float _pad1;

    // Offset 224, CPU layout offset 224.  Velocity of the parent object in planet space.
    public float3 EmitterVelocity;
    private float _pad2;

    // Offset 240, CPU layout offset 240.  Planet-space gravity (meters/s²).
    public float3 Gravity;
    private float _pad3;

    // Offset 256, CPU layout offset 256.  Angular velocity in planet space (rad/s).
    public float3 AngularVelocity;

    // Offset 268, CPU layout 268. Strength of the frame force
    public float FrameForceStrength;
    /// <summary>
    /// OriginPositionBub sits at offset 272. The trailing pad makes the struct 288 bytes, a
    /// multiple of 16.
    /// </summary>
    public float3 OriginPositionBub; // Position of the emitter origin in planet-space.
    private float _pad5;
}
