using System;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// One live explosion volume: where and when it was spawned in its parent's CCF, how strong, and
/// the life, glow and size that follow from its template at that intensity and pressure.
/// </summary>
public sealed class ExplosionVolume
{
    public ExplosionVolumeTemplate Template { get; private set; }
    public Celestial Parent { get; private set; }
    public double3 SpawnCenterCcf { get; private set; }
    public double3 InheritedVelocityCcf { get; private set; }
    public float Intensity { get; private set; }
    public float AmbientPressurePa { get; private set; }
    public double SpawnTime { get; private set; }
    public float LifeSeconds { get; private set; }
    public float GlowSeconds { get; private set; }
    /// <summary>
    /// Outward growth from low ambient pressure, at least 1.
    /// </summary>
    public float Expansion { get; private set; }
    /// <summary>
    /// Linear size against the template, the cube root of the intensity.
    /// </summary>
    public float RadiusScale { get; private set; }

    /// <summary>
    /// Centre at the last upload, which the glow lights are placed at.
    /// </summary>
    public double3 LastCenterCcf;
    public ulong LastUploadedFrame;
    public bool HasLastUploadedFrame;

    public ExplosionVolume(ExplosionVolumeTemplate template, Celestial parent, double3 positionCcf,
        double3 velocityCcf, float intensity, float ambientPressurePa, double now)
    {
        Template = template;
        Parent = parent;
        SpawnCenterCcf = positionCcf;
        InheritedVelocityCcf = template.GetInheritedVelocity(velocityCcf);
        AmbientPressurePa = ambientPressurePa;
        SpawnTime = now;
        LastCenterCcf = positionCcf;
        SetIntensity(intensity);
    }

    /// <summary>
    /// Life, glow and size all follow the intensity, so they are derived again with it.
    /// </summary>
    public void SetIntensity(float intensity)
    {
        Intensity = intensity;
        LifeSeconds = Template.GetScaledLifeSeconds(intensity, AmbientPressurePa);
        GlowSeconds = Template.GetScaledGlowSeconds(intensity);
        Expansion = Template.GetPressureExpansion(AmbientPressurePa);
        RadiusScale = Rendering.ExplosionIntensity.CubeRootScale(intensity);
    }

    public float GetAgeSeconds(double now) => (float)Math.Max(now - SpawnTime, 0.0);

    public float GetLifeRatio(float ageSeconds) => ageSeconds / LifeSeconds;

    public float EvaluateRadius(float ageSeconds) => Template.EvaluateRadius(GetLifeRatio(ageSeconds), Expansion) * RadiusScale;

    /// <summary>
    /// The centre coasts along the inherited velocity, slowed by the template's drag.
    /// </summary>
    public double3 EvaluateCenterCcf(float ageSeconds) =>
        SpawnCenterCcf + InheritedVelocityCcf * Template.EvaluateCoastSeconds(ageSeconds, AmbientPressurePa);
}
