using System;
using Ellatix.Numerics;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Lighting;

namespace DORDEREN;

/// <summary>
/// Adds the hot cores of authored explosion volumes to the standard per-viewport light pass.
/// It is derived only from the volume's existing fireball radius, emission, and core temperature,
/// so it needs no dedicated flame volume or second renderer.
/// </summary>
public class ExplosionVolumeLights
{
    internal const float GLOW_COLD_TEMPERATURE = 500f;
    internal const float GLOW_HOT_TEMPERATURE = 4500f;
    internal const float GLOW_REFERENCE_TEMPERATURE = 3000f;

    private const float GLOW_LIGHT_REFERENCE_RADIUS = 10f;
    private static readonly float3 HeatEmberColor = new(0.35f, 0.03f, 0f);
    private static readonly float3 HeatFlameColor = new(1f, 0.32f, 0.04f);
    private static readonly float3 HeatCoreColor = new(1f, 0.86f, 0.58f);

    private readonly ExplosionVolumeStore _store;
    private readonly ExplosionVolumeSettings _settings;

    /// <summary>
    /// Creates the explosion-glow light submitter over an existing particle store.
    /// </summary>
    public ExplosionVolumeLights(
        ExplosionVolumeStore store,
        ExplosionVolumeSettings settings)
    {
        _store = store;
        _settings = settings;
    }

    /// <summary>
    /// Writes this frame's explosion-glow point lights into the current shared light instances.
    /// Call once per viewport.
    /// </summary>
    public void Submit(IViewport viewport, ExplosionVolumeLook look)
    {
        var camera = viewport.GetCamera();
        var timing = _settings.CreateTimingProfile();

        for (int index = 0; index < _store.Count; index++)
        {
            var volume = _store[index];
            var template = volume.Template;
            // Zero scale turns the light off. Volumes not uploaded this frame or the one before
            // are skipped, so stale volumes cast no light.
            if (template.GlowLightScale <= 0f ||
                !volume.HasLastUploadedFrame ||
                volume.LastUploadedFrame + 1ul < Program.FrameNumber)
            {
                continue;
            }

            float age = volume.GetAgeSeconds(timing.Now);
            // This is normalized against the glow phase, not the full life, so the light goes out
            // when the glow ends even while smoke remains.
            float glowLifeRatio = age / volume.GlowSeconds;
            if (glowLifeRatio >= 1f)
            {
                continue;
            }

            float emission = ExplosionVolumeTemplate.EvaluateEnvelope(template.Emission, glowLifeRatio);
            if (emission <= 0f)
            {
                continue;
            }

            // Map the core temperature onto the 500 K to 4500 K heat range, then apply the
            // live look to the heat and derive the glow brightness from it.
            float temperatureK = ExplosionVolumeTemplate.EvaluateEnvelope(template.CoreTemperature, glowLifeRatio);
            float heat = look.ApplyToHeat(GetTemperatureHeat(temperatureK));
            float brightness = look.GetGlowBrightness(heat);

            // Use the same visual radius as the renderer, so the light swells with the fireball.
            float visualRadius = volume.EvaluateRadius(age);
            // The light grows with the square of the radius against a 10-unit reference, so a
            // radius of 20 gives four times the intensity.
            float radiusRatio = visualRadius / GLOW_LIGHT_REFERENCE_RADIUS;
            float intensity = template.GlowLightScale * emission * brightness *
                radiusRatio * radiusRatio;
            if (intensity <= 0f)
            {
                continue;
            }

            var parent = volume.Parent;
            // The center is converted from the parent's frame into ecliptic space, then into
            // camera-relative space for this viewport.
            var lightInstance = Light.CreatePointLight(
                camera.EclToEgo(
                    parent.GetPositionEcl() +
                        volume.LastCenterCcf.Transform(parent.GetCcf2Cce())),
                template.GlowLightRangeRadii * visualRadius,
                look.ApplySaturation(GetHeatColor(heat)),
                intensity,
                ELightFlags.None);

            Program.LightSystem.CreateLightInstance(lightInstance, (Viewport)viewport);
        }
    }

    internal static float GetTemperatureHeat(float temperatureK) =>
        MathF.Max((temperatureK - GLOW_COLD_TEMPERATURE) /
                  (GLOW_HOT_TEMPERATURE - GLOW_COLD_TEMPERATURE), 0f);

    internal static float3 GetHeatColor(float heat) =>
        float3.Lerp(
            float3.Lerp(HeatEmberColor, HeatFlameColor, NoiseFunctions.Smoothstep(0f, 0.5f, heat)),
            HeatCoreColor,
            NoiseFunctions.Smoothstep(0.55f, 1f, heat));
}
