/*
 * Fills GPU upload arrays for explosion volumes. CopySegmentsTo filters the shared store by parent
 * and by distance from the camera. For each kept volume it writes a current segment, the same
 * segment at the previous age as motion data, and a shape record of colour, heat, noise and billow
 * parameters. It also marks each kept volume with its last centre and upload frame and stages a
 * candidate fire light. WriteFireLights reads only the lights staged by the latest CopySegmentsTo
 * call, because each call clears them first.
 */
using System;
using System.Collections.Generic;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Turns the live explosion volumes of one parent into trail segments for the volume renderer: one
/// segment per volume (its centre stretched along its motion, its radius at this age), its motion
/// one step back and its evaluated shape. The glows of the uploaded volumes are staged as fire
/// lights.
/// </summary>
public class ExplosionVolumeUploadBuilder
{
    private readonly ExplosionVolumeStore _store;
    private readonly ExplosionVolumeSettings _settings;
    /// <summary>
    /// Filled by StageFireLight, emptied by Clear, and sorted in place by WriteFireLights.
    /// </summary>
    private readonly List<(float4 Sphere, float4 Glow, float Strength)> _fireLights = [];

    public int LastUploadedCount { get; private set; }

    public ExplosionVolumeUploadBuilder(ExplosionVolumeStore store, ExplosionVolumeSettings settings)
    {
        _store = store;
        _settings = settings;
    }

    public void Clear()
    {
        LastUploadedCount = 0;
        _fireLights.Clear();
    }

    /// <summary>
    /// Writes from destination[startIndex] and shapes[0] on, the segment at startIndex + i using
    /// shape i; returns the number of segments written.
    /// </summary>
    public int CopySegmentsTo(TrailSegmentData[] destination, TrailSegmentMotionData[] motion, int startIndex,
        ExplosionShapeData[] shapes, out int shapeCount, Celestial parent, double3 cameraPositionCcf,
        double maxDistance, double3 parentPositionEgo, doubleQuat ccf2Cce, ExplosionVolumeLook look)
    {
        Clear();
        shapeCount = 0;
        var timing = _settings.CreateTimingProfile();
        // Room left in the segment arrays after startIndex; the loop also stops at shapes.Length,
        // so the smallest of the three bounds the count. If startIndex exceeds either array,
        // capacity is negative and nothing is written.
        int capacity = Math.Min(destination.Length, motion.Length) - startIndex;
        for (int index = 0; index < _store.Count && shapeCount < Math.Min(capacity, shapes.Length); index++)
        {
            var volume = _store[index];
            if (volume.Parent != parent) continue;

            float age = volume.GetAgeSeconds(timing.Now);
            float radius = volume.EvaluateRadius(age);
            double3 centerCcf = volume.EvaluateCenterCcf(age);
            double reach = maxDistance + radius;
            // Squared distances avoid a square root, and the radius widens the limit: a 100 m
            // maximum and a 5 m radius keep volumes whose centre lies within 105 m.
            if ((centerCcf - cameraPositionCcf).LengthSquared() > reach * reach) continue;

            // The segment rebuilt at the previous age supplies the motion record's previous start
            // and end.
            float previousAge = timing.GetPreviousAgeSeconds(age);
            int writeIndex = startIndex + shapeCount;
            destination[writeIndex] = BuildSegment(volume, age, parentPositionEgo, ccf2Cce, shapeCount);
            var previous = BuildSegment(volume, previousAge, parentPositionEgo, ccf2Cce, shapeCount);
            motion[writeIndex] = new TrailSegmentMotionData { PreviousStart = previous.Start, PreviousEnd = previous.End };
            shapes[shapeCount] = BuildShape(volume, age, look);

            // These fields are written only for volumes that pass both filters.
            volume.LastCenterCcf = centerCcf;
            volume.LastUploadedFrame = Program.FrameNumber;
            volume.HasLastUploadedFrame = true;
            // The light is placed with the same parent offset and rotation used for the segment
            // ends.
            StageFireLight(volume, age, radius, (float3)(parentPositionEgo + ccf2Cce.RotateRef(in centerCcf)), look);
            shapeCount++;
        }

        LastUploadedCount = shapeCount;
        return shapeCount;
    }

    /// <summary>
    /// Writes the strongest staged fire lights, at most eight: position and radius in spheres, the
    /// glow colour times its strength and the light range in glows. Returns how many were written.
    /// </summary>
    public int WriteFireLights(ref FireLightArray spheres, ref FireLightArray glows)
    {
        // Strongest first, so the lights left out when the array is full are the weakest.
        _fireLights.Sort((a, b) => b.Strength.CompareTo(a.Strength));
        Span<float4> sphereSpan = spheres;
        Span<float4> glowSpan = glows;
        // Only the sphere array's length is checked; the glow array is written at the same
        // indices.
        int count = Math.Min(_fireLights.Count, sphereSpan.Length);
        for (int index = 0; index < count; index++)
        {
            sphereSpan[index] = _fireLights[index].Sphere;
            glowSpan[index] = _fireLights[index].Glow;
        }
        return count;
    }

    private static TrailSegmentData BuildSegment(ExplosionVolume volume, float age, double3 parentPositionEgo, doubleQuat ccf2Cce, int shapeIndex)
    {
        float radius = volume.EvaluateRadius(age);
        double3 centerCcf = volume.EvaluateCenterCcf(age);
        // The stretch inputs do not include age, so the current and previous segments share these
        // offsets and differ only in centre and radius.
        volume.Template.EvaluateStretch(volume.InheritedVelocityCcf, volume.RadiusScale, volume.AmbientPressurePa,
            out double3 startOffsetCcf, out double3 endOffsetCcf);
        double3 startCcf = centerCcf + startOffsetCcf;
        double3 endCcf = centerCcf + endOffsetCcf;
        float3 start = (float3)(parentPositionEgo + ccf2Cce.RotateRef(in startCcf));
        float3 end = (float3)(parentPositionEgo + ccf2Cce.RotateRef(in endCcf));
        float lifeRatio = volume.GetLifeRatio(age);
        return new TrailSegmentData
        {
            Start = new float4(start, radius),
            End = new float4(end, radius),
            // Life and glow ratios, age, and the index of the volume's shape.
            Properties = new float4(lifeRatio, age / volume.GlowSeconds, age, shapeIndex),
        };
    }

    private static ExplosionShapeData BuildShape(ExplosionVolume volume, float age, ExplosionVolumeLook look)
    {
        var template = volume.Template;
        float lifeRatio = volume.GetLifeRatio(age);
        // Clamped to 1 so the envelopes hold their final value after the glow period, unlike the
        // unclamped ratio in the segment properties.
        float glowLifeRatio = Math.Min(age / volume.GlowSeconds, 1f);
        float coreHeat = look.ApplyToHeat(ExplosionVolumeLights.GetTemperatureHeat(ExplosionVolumeTemplate.EvaluateEnvelope(template.CoreTemperature, glowLifeRatio)));
        float rimHeat = look.ApplyToHeat(ExplosionVolumeLights.GetTemperatureHeat(ExplosionVolumeTemplate.EvaluateEnvelope(template.RimTemperature, glowLifeRatio)));
        // Emission drops to zero once the glow period is over.
        float emission = glowLifeRatio < 1f ? ExplosionVolumeTemplate.EvaluateEnvelope(template.Emission, glowLifeRatio) : 0f;
        float radius = volume.EvaluateRadius(age);
        float spawnRadius = volume.EvaluateRadius(0f);
        // Erosion ramps in linearly: a 2 s ramp at age 0.5 s gives 0.25, and a ramp of zero or
        // less applies full erosion from spawn.
        return new ExplosionShapeData
        {
            ColorAndDensity = new float4(look.ApplyToAlbedo(ExplosionVolumeTemplate.EvaluateColor(template.ColorStops, lifeRatio)),
                template.EvaluateDensity(lifeRatio, volume.Expansion)),
            Heat = new float4(coreHeat, rimHeat, emission * look.GetGlowBrightness(coreHeat),
                ExplosionVolumeTemplate.EvaluateEnvelope(template.SootThreshold, lifeRatio)),
            Core = new float4(ExplosionVolumeTemplate.EvaluateEnvelope(template.HotCoreFraction, lifeRatio),
                ExplosionVolumeTemplate.EvaluateEnvelope(template.CoreHollow, lifeRatio),
                ExplosionVolumeTemplate.EvaluateEnvelope(template.Fade, lifeRatio),
                template.ErosionRampSeconds > 0f ? Math.Clamp(age / template.ErosionRampSeconds, 0f, 1f) : 1f),
            Noise = new float4(template.NoiseScale * volume.RadiusScale, template.EdgeSharpness, template.ErosionDepth, template.DetailErosion),
            Motion = new float4(template.EvaluateNoiseExpansion(radius, spawnRadius),
                template.EvaluateRollTravel(age, volume.AmbientPressurePa),
                template.EvaluateBillowTravel(age, volume.RadiusScale),
                template.EvaluateBillowDrift(age)),
            Billows = new float4(template.BillowCount, template.BillowRadius, template.BillowBulge, template.BillowSpread),
            // The spawn time picks the volume's noise seed, in [0, 1).
            Flow = new float4((float)(volume.SpawnTime * 0.6180339887 % 1.0), template.ProfileAdvection,
                template.FlowLoopPeriods, template.NoiseSmoothing),
            Soot = new float4(template.GapGlow, template.SootDensityBoost, template.ExteriorSoot, template.FlameVariation),
        };
    }

    private void StageFireLight(ExplosionVolume volume, float age, float radius, float3 centerEgo, ExplosionVolumeLook look)
    {
        var template = volume.Template;
        // Lights are staged only during the glow period and only with positive strength.
        float glowLifeRatio = age / volume.GlowSeconds;
        if (glowLifeRatio >= 1f) return;

        float emission = ExplosionVolumeTemplate.EvaluateEnvelope(template.Emission, glowLifeRatio);
        float heat = look.ApplyToHeat(ExplosionVolumeLights.GetTemperatureHeat(ExplosionVolumeTemplate.EvaluateEnvelope(template.CoreTemperature, glowLifeRatio)));
        float strength = emission * look.GetGlowBrightness(heat) * look.FireLightScale;
        if (strength <= 0f) return;

        float3 color = look.ApplySaturation(ExplosionVolumeLights.GetHeatColor(heat)) * strength;
        // Light range scales with the current radius: a range of 3 radii on a 10 m volume reaches
        // 30 m.
        _fireLights.Add((new float4(centerEgo, radius), new float4(color, template.GlowLightRangeRadii * radius), strength));
    }
}
