using System;
using DORDEREN.Rendering.Particles;

namespace DORDEREN;

// Per-frame timing shared by the explosion volume animation: the current time and the simulation step, from
// which the previous age, max(age - deltaTime, 0), is derived.
public readonly struct ExplosionTimingProfile
{
    public readonly double Now;
    public readonly float SimulationDeltaTime;

    public ExplosionTimingProfile(double now, float simulationDeltaTime)
    {
        Now = now;
        // Negative steps are clamped, so the previous age never exceeds the current one; an age of
        // 0.01 with a 0.016 step gives 0.
        SimulationDeltaTime = Math.Max(simulationDeltaTime, 0f);
    }

    /// <summary>The age one simulation step ago, clamped at zero.</summary>
    public float GetPreviousAgeSeconds(float ageSeconds) => Math.Max(ageSeconds - SimulationDeltaTime, 0f);
}
