using Ellatix.Numerics;

namespace DORDEREN.Rendering.Particles;

/// <summary>
/// Per-particle simulation state read and written by IParticleUpdater implementations.
/// </summary>
public interface IParticleUpdateData
{
    /// <summary>
    /// Properties are read-write so that an updater can change a particle's state in place.
    /// </summary>
    float3 Position { get; set; }
    float3 Velocity { get; set; }
    float Age { get; set; }
    float Lifespan { get; set; }
}
