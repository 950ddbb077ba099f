namespace DORDEREN.Rendering.Particles;
/// <summary>
/// Controls how a LocalEmitter decides when to spawn particles.
/// Encoded into bits [31:30] of GpuEmitterParams.ParticleCount.
/// </summary>
public enum EmitterSpawnMode
{
    /// <summary>
    /// No spawning. Existing particles still simulate and render.
    /// </summary>
    None = 0,

    /// <summary>
    /// Call FireTotal() to inject a burst of N particles and enter None mode.
    /// </summary>
    Burst = 1,

    /// <summary>Continuous spawning at a fixed rate. Call FireRate(N/s).</summary>
    OverTime = 2,

    /// <summary>Maintain a fixed alive count. Call FireTotal(N target).</summary>
    Endless = 3,
}
