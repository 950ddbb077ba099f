/*
 * Loads an explosion definition from XML: timed emitter stages, an optional sound and flash, and
 * volume stages. Outside preload, `OnDataLoad` checks each emitter stage's delay, intensity and
 * pressure window and resolves it against `ModLibrary`, dropping any stage that fails and logging
 * an error. Volume stages get the same checks, are capped at `MAX_VOLUME_STAGES`, and may carry a
 * fallback emitter stage that copies their timing and pressure window. Emitter counts and
 * volumetric particle sums come from the kept emitter stages only. The explosion is registered
 * only when the emitter total is within `MAX_TOTAL_EMITTERS`; going over the volumetric budget
 * only logs a warning.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Ellatix.Logging;

namespace DORDEREN.Rendering.Particles;

/// <summary>
/// One timed emitter stage. The pressure window defaults to the range 0 to `float.MaxValue`.
/// `Resolved` is set only for stages that `OnDataLoad` keeps.
/// </summary>
public sealed class ExplosionEmitterRef
{
    [XmlAttribute] public string Id = "";
    [XmlAttribute] public float Delay;
    [XmlAttribute] public float Intensity = 1f;
    [XmlAttribute] public float MinPressurePa;
    [XmlAttribute] public float MaxPressurePa = float.MaxValue;
    [XmlIgnore]    public ParticleEmitterReference? Resolved;
}

/// <summary>
/// A volume stage with the same timing and pressure fields as an emitter stage. It also has an
/// optional id for a fallback particle emitter.
/// </summary>
public sealed class ExplosionVolumeRef : ExplosionVolumeReference
{
    [XmlAttribute] public float Delay;
    [XmlAttribute] public float Intensity = 1f;
    [XmlAttribute] public float MinPressurePa;
    [XmlAttribute] public float MaxPressurePa = float.MaxValue;

    [XmlAttribute] public string FallbackEmitterId = "";

    /// <summary>
    /// Set by `BuildFallbackStage`. It stays null when `FallbackEmitterId` is empty or names no
    /// emitter in `ModLibrary`.
    /// </summary>
    [XmlIgnore] public ExplosionEmitterRef? FallbackStage;
}

public sealed class ExplosionReference : SerializedId, IKeyed
{
    // (a) combined emitter cap across all EmitterRef stages, the explosion is not registered if exceeded
    internal const int MAX_TOTAL_EMITTERS = 12;
    // (b) summed Volumetric MaxParticles cap, warns but passes if exceeded
    internal const int VOLUMETRIC_MAX_PARTICLES_BUDGET = 4;
    // (c) max VolumeRef count per ExplosionReference
    internal const int MAX_VOLUME_STAGES = 8;

    [XmlElement("EmitterRef")] public List<ExplosionEmitterRef> Emitters = new();
    [XmlElement("SoundEvent")] public SoundEvent? Sound;
    [XmlElement]    public ExplosionFlashSpec? Flash;
    [XmlElement("VolumeRef")] public List<ExplosionVolumeRef> Volumes = new();

    [XmlIgnore] public int LookupIndex { get; set; }

    // Populated in OnDataLoad: summed Volumetric MaxParticles across all resolved emitter references (incl. nested).
    [XmlIgnore] public int VolumetricParticleBudget { get; private set; }

    // Populated in OnDataLoad: combined emitter count across all resolved emitter references.
    [XmlIgnore] public int TotalEmitterCount { get; private set; }

    /// <summary>
    /// Always false: the instance itself is the definition.
    /// </summary>
    public override bool IsReference()
    {
        return false;
    }

    public override SerializedId Populate()
    {
        throw new NotImplementedException();
    }

    public override TableString.Row ToRow()
    {
        return TableString.Row.Create("explosion", GetRealId());
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        if (mod.Preload)
        {
            return;
        }

        Flash?.OnDataLoad(mod);

        var keptEmitters = new List<ExplosionEmitterRef>(Emitters.Count);
        var totalCount = 0;
        var volumetricSum = 0;

        foreach (var emitterRef in Emitters)
        {
            // The negated `>=` test also rejects NaN, because every comparison with NaN is false.
            // So a Delay of NaN or -0.5 drops the stage.
            if (!(emitterRef.Delay >= 0f))
            {
                DefaultCategory.Log.Error($"ExplosionReference '{Id}': EmitterRef '{emitterRef.Id}' has negative or invalid Delay, dropping");
                continue;
            }

            // Rejects zero, negative and NaN intensities.
            if (!(emitterRef.Intensity > 0f))
            {
                DefaultCategory.Log.Error($"ExplosionReference '{Id}': EmitterRef '{emitterRef.Id}' has non-positive or invalid Intensity, dropping");
                continue;
            }

            // Equal bounds are accepted. For example, Min = Max = 5000 keeps the stage.
            if (emitterRef.MinPressurePa > emitterRef.MaxPressurePa)
            {
                DefaultCategory.Log.Error($"ExplosionReference '{Id}': EmitterRef '{emitterRef.Id}' has MinPressurePa > MaxPressurePa, dropping");
                continue;
            }

            if (!ModLibrary.TryGet<ParticleEmitterReference>(emitterRef.Id, out var resolved) || resolved is null)
            {
                DefaultCategory.Log.Error($"ExplosionReference '{Id}': EmitterRef '{emitterRef.Id}' not found, dropping");
                continue;
            }

            // `Resolved` is assigned only after every check passes, so only kept stages get a
            // resolved emitter.
            emitterRef.Resolved = resolved;
            keptEmitters.Add(emitterRef);
            // Counts come from the resolved emitter, so one stage can add several emitters to the
            // total.
            totalCount += resolved.GetTotalEmitterCount();
            volumetricSum += SumVolumetricMaxParticles(resolved);
        }

        // The filtered list replaces `Emitters`, so later readers see only validated, resolved
        // stages. The counts are stored even if the budget check below stops registration.
        Emitters = keptEmitters;
        TotalEmitterCount = totalCount;
        VolumetricParticleBudget = volumetricSum;

        // Volumes are validated, and their `OnDataLoad` is run, before the emitter budget check.
        // This happens even for an explosion that ends up unregistered.
        Volumes = ValidateVolumes(Volumes, mod);

        // Example: three stages whose emitters report 5 each give 15, which is over 12. The error
        // is logged and `Register` is never reached.
        if (totalCount > MAX_TOTAL_EMITTERS)
        {
            DefaultCategory.Log.Error($"ExplosionReference '{Id}': summed emitter count {totalCount} exceeds budget of {MAX_TOTAL_EMITTERS}, dropping");
            return;
        }

        if (volumetricSum > VOLUMETRIC_MAX_PARTICLES_BUDGET)
        {
            DefaultCategory.Log.Warning($"ExplosionReference '{Id}': summed Volumetric MaxParticles {volumetricSum} exceeds budget of {VOLUMETRIC_MAX_PARTICLES_BUDGET}");
        }

        ModLibrary.Register(this);
    }

    /// <summary>
    /// Builds a new list rather than editing `volumes` while enumerating it. A stage must pass all
    /// checks before it takes a slot.
    /// </summary>
    private List<ExplosionVolumeRef> ValidateVolumes(List<ExplosionVolumeRef> volumes, Mod mod)
    {
        var kept = new List<ExplosionVolumeRef>(volumes.Count);

        foreach (var v in volumes)
        {
            if (!(v.Delay >= 0f))
            {
                DefaultCategory.Log.Error($"ExplosionReference '{Id}': VolumeRef '{v.Id}' has negative or invalid Delay, dropping");
                continue;
            }

            if (!(v.Intensity > 0f))
            {
                DefaultCategory.Log.Error($"ExplosionReference '{Id}': VolumeRef '{v.Id}' has non-positive or invalid Intensity, dropping");
                continue;
            }

            if (v.MinPressurePa > v.MaxPressurePa)
            {
                DefaultCategory.Log.Error($"ExplosionReference '{Id}': VolumeRef '{v.Id}' has MinPressurePa > MaxPressurePa, dropping");
                continue;
            }

            // Only valid stages count toward the cap. With 10 valid stages, the first 8 are kept
            // and the last 2 are dropped.
            if (kept.Count >= MAX_VOLUME_STAGES)
            {
                DefaultCategory.Log.Error($"ExplosionReference '{Id}': more than {MAX_VOLUME_STAGES} VolumeRef stages, dropping '{v.Id}'");
                continue;
            }

            // `OnDataLoad` and fallback resolution run only for stages that are kept.
            v.OnDataLoad(mod);
            v.FallbackStage = BuildFallbackStage(v);
            kept.Add(v);
        }

        return kept;
    }

    /// <summary>
    /// Copies the volume's delay, intensity and pressure window onto a new emitter stage for the
    /// fallback emitter. A missing id returns null silently; an id that cannot be resolved warns
    /// first.
    /// </summary>
    internal ExplosionEmitterRef? BuildFallbackStage(ExplosionVolumeRef volumeRef)
    {
        if (string.IsNullOrEmpty(volumeRef.FallbackEmitterId))
        {
            return null;
        }

        if (!ModLibrary.TryGet<ParticleEmitterReference>(volumeRef.FallbackEmitterId, out var resolved) || resolved is null)
        {
            DefaultCategory.Log.Warning($"ExplosionReference '{Id}': VolumeRef '{volumeRef.Id}' fallback emitter '{volumeRef.FallbackEmitterId}' not found");
            return null;
        }

        return new ExplosionEmitterRef
        {
            Id               = volumeRef.FallbackEmitterId,
            Delay            = volumeRef.Delay,
            Intensity        = volumeRef.Intensity,
            MinPressurePa    = volumeRef.MinPressurePa,
            MaxPressurePa    = volumeRef.MaxPressurePa,
            Resolved         = resolved,
        };
    }

    /// <summary>
    /// Recursive sum over the emitter tree. A node adds its `MaxParticles` only when its renderer
    /// is Volumetric; null children are skipped. Example: a Volumetric root with 2 and a Volumetric
    /// child with 3 gives 5.
    /// </summary>
    internal static int SumVolumetricMaxParticles(ParticleEmitterReference reference)
    {
        var sum = 0;

        if (reference.Renderer == ParticleEmitterReference.ParticleRenderer.Volumetric)
        {
            sum += reference.MaxParticles.Value;
        }

        foreach (var child in reference.ParticleEmitters)
        {
            if (child is null)
            {
                continue;
            }

            sum += SumVolumetricMaxParticles(child.Get());
        }

        return sum;
    }
}
