using DORDEREN.Rendering.Particles;
using ParticleEmitter = DORDEREN.Rendering.Particles.ParticleEmitter<DORDEREN.Rendering.Particles.ParticleUpdateData, DORDEREN.Rendering.Particles.ParticleRenderData>;

namespace DORDEREN.Rendering;

/// <summary>
/// Cube-root scaling: authored particle sizes/velocities scale by
/// cube-root(intensity). Particle count caps at 1:1 (never upscale
/// simulation cost).
/// </summary>
public static class ExplosionIntensity
{
    /// <summary>Smallest accepted intensity multiplier.</summary>
    private const float MIN_INTENSITY = 0.05f;

    /// <summary>Largest accepted intensity multiplier.</summary>
    private const float MAX_INTENSITY = 100f;

    /// <summary>
    /// Bounded intensity multiplier.
    /// Negative, near-zero or NaN values return the floor; oversized inputs the ceiling.
    /// </summary>
    public static float ClampIntensity(float intensity)
    {
        // NaN fails this comparison, so NaN and anything below the floor fall through to return
        // the floor.
        if (intensity >= MIN_INTENSITY)
        {
            // Inputs from 0.05 to 100 pass through unchanged; for example 250 becomes 100.
            return float.Min(intensity, MAX_INTENSITY);
        }

        return MIN_INTENSITY;
    }

    /// <summary>
    /// Cube-root scaling factor used for velocity, size and spawn radius.
    /// </summary>
    public static float CubeRootScale(float intensity)
    {
        // Cube root keeps the explosion's volume proportional to intensity: 8x intensity doubles
        // linear sizes and speeds, 0.125x halves them.
        return float.Cbrt(intensity);
    }

    /// <summary>
    /// Linear scaling factor capped at 1, used for particle count and
    /// spawn rate.
    /// </summary>
    public static float LinearClampedScale(float intensity)
    {
        // Below 1 the count shrinks in proportion; at or above 1 the authored count is kept, so
        // 0.5 gives half and 20 gives 1.
        return float.Min(intensity, 1f);
    }

    /// <summary>
    /// Scaled particle cap; never upscales above the authored ceiling so
    /// 50x-intensity events don't run the simulation 50x slower.
    /// </summary>
    public static int ScaledMaximumParticleCount(int authoredMaxParticles, float intensity)
    {
        // The truncating cast can reach 0 for small authored counts, so the floor of 1 keeps at
        // least one particle. For example, 3 particles at 0.05 gives 0.15, which becomes 0 and is
        // raised to 1.
        return int.Max(1, (int)(authoredMaxParticles * LinearClampedScale(intensity)));
    }

    /// <summary>
    /// Spawn rate; preserves Burst semantics when authored as a one-shot
    /// impulse (clamps to ≥1 so the burst still fires after scaling).
    /// </summary>
    public static float ScaledSpawnRate(float authoredSpawnRate, float intensity, EmitterSpawnMode spawnMode)
    {
        float scaled = authoredSpawnRate * LinearClampedScale(intensity);
        // The floor applies only to bursts authored with at least one particle. A burst authored
        // below 1 is scaled like a continuous rate.
        if (spawnMode == EmitterSpawnMode.Burst && authoredSpawnRate >= 1f)
        {
            // At 0.05 intensity a 4-particle burst would scale to 0.2; it is raised to 1 so the
            // burst still emits.
            return float.Max(1f, scaled);
        }

        return scaled;
    }

    /// <summary>
    /// Applies the cube-root scalings to a live emitter, reading the authored
    /// baseline from the projection's reference. Velocity, size, and spawn
    /// radius scale by cube-root(intensity); particle count and spawn rate by
    /// linear-clamp(intensity). Reference baseline is read so the runtime
    /// emitter never accumulates compounded scaling factors.
    /// </summary>
    public static void ApplyIntensity(
        ParticleEmitter emitter,
        ParticleEmitterReference reference,
        float intensity)
    {
        // Clamping comes first so that both the cube root and the linear scale see the same
        // bounded value.
        intensity = ClampIntensity(intensity);
        float cubeRoot = CubeRootScale(intensity);
        Ellatix.Numerics.float3 authoredVelocity = (Ellatix.Numerics.float3)reference.ParticleVelocity;
        Ellatix.Numerics.float2 authoredSize = (Ellatix.Numerics.float2)reference.ParticleSize;

        // Each value is computed from the reference's authored fields and assigned outright, so
        // calling this again replaces earlier scaling instead of multiplying it.
        emitter.ParticleInfo.Velocity = authoredVelocity * cubeRoot;
        emitter.ParticleInfo.VelocityVariation = reference.ParticleVelocityShift.Value * cubeRoot;
        emitter.ParticleInfo.Size = authoredSize * cubeRoot;
        emitter.EmitterSpawnInfo.Radius = reference.EmitterSize.Value * cubeRoot;
        emitter.MaximumParticleCount = ScaledMaximumParticleCount(reference.MaxParticles.Value, intensity);
        emitter.SpawnRate = ScaledSpawnRate(reference.SpawnRate.Value, intensity, reference.SpawnMode);
    }

    /// <summary>
    /// Maximum distance particles reach from the emitter origin at the
    /// given intensity, walked through nested `ParticleEmitters`
    /// references recursively.
    /// </summary>
    /// <param name="reference">Authored projection (top-level or nested).</param>
    /// <param name="intensity">Intensity multiplier.</param>
    /// <returns>Cube-root-scaled reach radius across all particle emitters.</returns>
    public static float ReachMeters(ParticleEmitterReference reference, float intensity)
    {
        // The same clamp as ApplyIntensity, so the reach matches what the emitter actually gets.
        float cubeRoot = CubeRootScale(ClampIntensity(intensity));
        return ComputeReach(reference, cubeRoot);
    }

    /// <summary>
    /// Recursive reach: max envelope across self + descendants. Covers the
    /// spawn radius, velocity drift over each particle's full lifetime and
    /// per-particle size scaled by the peak scale factor, all scaled by the
    /// cube-root intensity multiplier.
    /// </summary>
    /// <param name="reference">Emitter projection to measure.</param>
    /// <param name="cubeRoot">Cube-root intensity multiplier.</param>
    /// <returns>Conservative bound in meters.</returns>
    private static float ComputeReach(ParticleEmitterReference reference, float cubeRoot)
    {
        // Worst-case per-axis velocity plus variation, drifting over the
        // full lifetime.
        var velocity = (Ellatix.Numerics.float3)reference.ParticleVelocity;
        // The largest absolute axis component stands in for speed. Adding the variation
        // overestimates the worst case rather than underestimating it.
        float maxVelocityComponent = float.Max(float.Max(float.Abs(velocity.X), float.Abs(velocity.Y)), float.Abs(velocity.Z));
        float velocityVariation = reference.ParticleVelocityShift.Value;
        // Lifespan.Y is used as the upper end of the authored lifetime range.
        float maxLifetimeSeconds = (float)reference.ParticleLifespan.Y;

        // Per-particle size upper bound: authored size times the peak
        // scale factor.
        float maxParticleExtent = (float)reference.ParticleSize.Y;
        float maxScaleFactor = ComputeMaxScaleFactor(reference);

        // The per-particle bound adds these terms. For example: emitter size 2, velocity 5 plus
        // variation 1 over 3 s, and size 0.5 at scale 2, giving 2 + 18 + 1 = 21; at intensity 8
        // the reach is 42.
        float reachMeters = (reference.EmitterSize.Value +
                             (maxVelocityComponent + velocityVariation) * maxLifetimeSeconds +
                             maxParticleExtent * maxScaleFactor) * cubeRoot;

        foreach (ParticleEmitterReference? child in reference.ParticleEmitters)
        {
            // Null entries in the child list are skipped rather than treated as errors.
            if (child == null)
            {
                continue;
            }

            // Children share the parent's origin, so the result is a maximum over them, not a sum.
            reachMeters = float.Max(reachMeters, ComputeReach(child.Get(), cubeRoot));
        }

        return reachMeters;
    }

    /// <summary>
    /// Maximum scale multiplier any particle can reach over its lifetime.
    /// Prefers the <see cref="ParticleEmitterReference.ScaleEnvelope"/>
    /// bound when present; falls back to `EmitterExtra.W` when the
    /// `GrowOverLifetime` updater is set, otherwise 1.
    /// </summary>
    private static float ComputeMaxScaleFactor(ParticleEmitterReference reference)
    {
        if (reference.ScaleEnvelope != null)
        {
            // The envelope may end above its peak, so both values are compared.
            return float.Max(reference.ScaleEnvelope.Peak, reference.ScaleEnvelope.End);
        }

        foreach (ParticleEmitterReference.ParticleUpdater? updater in reference.Updaters)
        {
            if (updater == ParticleEmitterReference.ParticleUpdater.GrowOverLifetime)
            {
                // The first GrowOverLifetime updater decides the result; any later entries are not
                // examined.
                return (float)reference.EmitterExtra.W;
            }
        }

        return 1f;
    }
}
