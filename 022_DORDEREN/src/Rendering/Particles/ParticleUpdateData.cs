using System.Diagnostics;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.Particles;

/// <summary>
///     Full compute-shader update payload.
///     112 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct ParticleUpdateData : IParticleUpdateData
{
    /// <summary>
    ///     World-space position in meters.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float3 _position;

    /// <summary>
    ///     Elapsed time in seconds.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float _age;

    /// <summary>
    ///     World-space velocity in meters/second.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float3 _velocity;

    /// <summary>
    ///     Total lifespan in seconds.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float _lifespan;

    /// <summary>
    ///     Tint color.
    /// </summary>
    public float4 Color;

    /// <summary>
    ///     Angular velocity in rad/s.
    /// </summary>
    public float3 AngularVelocity;

    /// <summary>
    ///     Initial scale in meters.
    /// </summary>
    public float InitialScale;

    /// <summary>
    ///     Packed quaternion rotation vector.
    /// </summary>
    public float3 PackedRotation;

    /// <summary>
    ///     Color blend weight toward ColorEnd.
    /// </summary>
    public float ColorShift;

    /// <summary>
    ///     Opaque per-emitter extra channel.
    /// </summary>
    public float4 Extra;

    /// <summary>
    ///     Current scale in meters.
    /// </summary>
    public float CurrentScale;

    /// <summary>
    /// Pads 100 bytes of fields to 112, a multiple of 16. Each float3 is followed by a float, so
    /// every group fills 16 bytes. Field order and size must match the struct the compute shader
    /// reads.
    /// </summary>
    private float _pad0;
    private float _pad1;
    private float _pad2;

    /// <summary>
    ///     World-space position in meters.
    /// </summary>
    public float3 Position
    {
        // Readonly getters let these be read on readonly instances without a defensive copy.
        readonly get => _position;
        set => _position = value;
    }

    /// <summary>
    ///     Lifetime age in seconds.
    /// </summary>
    public float Age
    {
        readonly get => _age;
        set => _age = value;
    }

    /// <summary>
    ///     World-space velocity in meters/second.
    /// </summary>
    public float3 Velocity
    {
        readonly get => _velocity;
        set => _velocity = value;
    }

    /// <summary>
    ///     Total lifespan in seconds.
    /// </summary>
    public float Lifespan
    {
        readonly get => _lifespan;
        set => _lifespan = value;
    }

    /// <summary>
    /// Only position, lifespan and both scales are set. Age, velocity, color, rotation and Extra
    /// start at zero, so the tint color is all zero unless set afterwards.
    /// </summary>
    public static ParticleUpdateData Create(float3 pos, float lifespan, float scale) => new()
    {
        Position = pos,
        Lifespan = lifespan,
        InitialScale = scale,
        CurrentScale = scale,
    };
}
