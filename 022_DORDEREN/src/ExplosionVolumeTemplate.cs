using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;
using Ellatix.Numerics;
using DORDEREN.Rendering.Particles;

namespace DORDEREN;

/// <summary>
/// Visual behavior for a three-dimensional procedural explosion volume. Times are seconds; by default
/// the radius envelope begins at 6, peaks at 56 at 50% life, and finishes at 72.
/// </summary>
public sealed class ExplosionVolumeTemplate : SerializedId, IKeyed
{
    internal static readonly SerializedCollection<ExplosionVolumeTemplate> References = new("explosionVolumeTemplates");

    /// <summary>
    /// Sea-level reference pressure in pascals.
    /// </summary>
    public const float SEA_LEVEL_PRESSURE_PA = 101325f;

    /// <summary>
    /// Largest supported billow count.
    /// </summary>
    public const int MAX_BILLOWS = 8;

    /// <summary>
    /// Largest supported vacuum expansion ratio.
    /// </summary>
    public const float MAX_VACUUM_EXPANSION = 6f;

    private const float MAX_STRETCH_RADII = 0.6f;
    private const float STRETCH_REFERENCE_SPEED = 100f;

    [XmlIgnore]
    public int LookupIndex { get; set; }

    /// <summary>
    /// Resolves an explosion volume template by id string.
    /// </summary>
    /// <param name="id">The template id.</param>
    /// <returns>The matching template or a null reference when it is unknown.</returns>
    public static ExplosionVolumeTemplate Get(string id) => References.Find(KeyHash.Make(id.AsSpan()));

    /// <inheritdoc />
    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        // Color references must resolve before Sanitize clamps MidAt and before any color is
        // evaluated.
        ColorStops.OnDataLoad(mod);
        Sanitize();
        // Preload passes sanitize but don't register; the lookup index is the position in the
        // registered list.
        if (!mod.Preload)
        {
            References.Register(this);
            LookupIndex = References.GetList().FindIndex(x => x == this);
        }
    }

    /// <summary>
    /// Clamps invalid timing, size, and opacity settings to stable visual values.
    /// </summary>
    public void Sanitize()
    {
        // Life must stay positive because other code divides by life ratios; glow and decay terms
        // may reach zero, since their zero cases are handled.
        LifeSeconds = MathF.Max(LifeSeconds, 0.001f);
        LifeIntensityExponent = Math.Clamp(LifeIntensityExponent, 0f, 1f);
        NoiseScale = MathF.Max(NoiseScale, 0.000001f);
        EdgeSharpness = Math.Clamp(EdgeSharpness, 0f, 0.99f);
        ErosionDepth = Math.Clamp(ErosionDepth, 0f, 1f);
        DetailErosion = Math.Clamp(DetailErosion, 0f, 1f);
        NoiseSmoothing = Math.Clamp(NoiseSmoothing, 0.5f, 4f);
        GlowSeconds = MathF.Max(GlowSeconds, 0f);
        RollDecay = MathF.Max(RollDecay, 0f);
        FlowLoopPeriods = Math.Clamp(FlowLoopPeriods, 0.05f, 20f);
        BillowCount = Math.Clamp(BillowCount, 0, MAX_BILLOWS);
        BillowRadius = Math.Clamp(BillowRadius, 0.05f, 0.9f);
        BillowSpeed = MathF.Max(BillowSpeed, 0f);
        BillowDecay = MathF.Max(BillowDecay, 0f);
        BillowBulge = Math.Clamp(BillowBulge, 0f, 1f);
        BillowSpread = Math.Clamp(BillowSpread, 0f, 2f);
        BillowDrift = Math.Clamp(BillowDrift, 0f, 3f);
        ProfileAdvection = Math.Clamp(ProfileAdvection, 0f, 1f);
        RadiusGrowthExponent = Math.Clamp(RadiusGrowthExponent, 0.1f, 3f);
        MassConservation = Math.Clamp(MassConservation, 0f, 1f);
        GroundSit = Math.Clamp(GroundSit, 0f, 1.5f);
        VacuumExpansion = Math.Clamp(VacuumExpansion, 1f, MAX_VACUUM_EXPANSION);
        GapGlow = Math.Clamp(GapGlow, 0f, 2f);
        SootDensityBoost = Math.Clamp(SootDensityBoost, 0f, 3f);
        FlameVariation = Math.Clamp(FlameVariation, 0f, 1f);
        ExteriorSoot = Math.Clamp(ExteriorSoot, 0f, 3f);
        NoiseExpansionResponse = Math.Clamp(NoiseExpansionResponse, 0f, 2f);
        VelocityResponse = Math.Clamp(VelocityResponse, 0f, 2f);
        VelocityDrag = MathF.Max(VelocityDrag, 0f);
        MotionStretch = Math.Clamp(MotionStretch, 0f, 1f);
        ErosionRampSeconds = Math.Clamp(ErosionRampSeconds, 0f, 10f);
        GlowLightScale = MathF.Max(GlowLightScale, 0f);
        GlowLightRangeRadii = Math.Clamp(GlowLightRangeRadii, 0f, 50f);
        // The radius keeps a small positive floor so later divisions by the radius and its peak
        // stay finite.
        SanitizeEnvelope(Radius, 0.001f);
        SanitizeEnvelope(Fade, 0f);
        SanitizeEnvelope(Density, 0f);
        SanitizeEnvelope(Emission, 0f);
        SanitizeEnvelope(CoreTemperature, 0f);
        SanitizeEnvelope(RimTemperature, 0f);
        SanitizeEnvelope(SootThreshold, 0f);
        // Core fractions are relative to the source radius, so they are bounded to (0, 1] after
        // the general floor.
        SanitizeEnvelope(HotCoreFraction, 0.001f);
        HotCoreFraction.Start = MathF.Min(HotCoreFraction.Start, 1f);
        HotCoreFraction.Peak = MathF.Min(HotCoreFraction.Peak, 1f);
        HotCoreFraction.End = MathF.Min(HotCoreFraction.End, 1f);
        SanitizeEnvelope(CoreHollow, 0f);
        CoreHollow.Start = MathF.Min(CoreHollow.Start, 1f);
        CoreHollow.Peak = MathF.Min(CoreHollow.Peak, 1f);
        CoreHollow.End = MathF.Min(CoreHollow.End, 1f);
        ColorStops.MidAt = Math.Clamp(ColorStops.MidAt, 0f, 1f);
    }

    private static void SanitizeEnvelope(ParticleEnvelopeStops envelope, float minimum)
    {
        // Values are only floored, never capped; PeakAt must stay in [0, 1] because it splits
        // normalized life.
        envelope.Start = MathF.Max(envelope.Start, minimum);
        envelope.Peak = MathF.Max(envelope.Peak, minimum);
        envelope.End = MathF.Max(envelope.End, minimum);
        envelope.PeakAt = Math.Clamp(envelope.PeakAt, 0f, 1f);
    }

    /// <summary>
    /// Applies relative expansion to the largest value of the radius envelope.
    /// </summary>
    /// <param name="expansion">Relative expansion factor as a floating-point value.</param>
    /// <returns>The maximum relative volume radius as a floating-point value.</returns>
    public float GetMaximumRadius(float expansion) =>
        ExpandRadius(MathF.Max(Radius.Start, MathF.Max(Radius.Peak, Radius.End)), expansion);

    /// <summary>
    /// Evaluates the radius envelope and applies relative expansion.
    /// </summary>
    /// <param name="lifeRatio">Fraction of the effective life as a floating-point value.</param>
    /// <param name="expansion">Relative expansion factor as a floating-point value.</param>
    /// <returns>The visual volume radius as a floating-point value.</returns>
    public float EvaluateRadius(float lifeRatio, float expansion)
    {
        return ExpandRadius(EvaluateSeaLevelRadius(lifeRatio), expansion);
    }

    private float EvaluateSeaLevelRadius(float lifeRatio)
    {
        lifeRatio = Math.Clamp(lifeRatio, 0f, 1f);
        float peakAt = Math.Clamp(Radius.PeakAt, 0f, 1f);
        // Past the peak, or when the exponent is effectively 1, the plain smooth-step envelope is
        // used. Otherwise the rise to the peak follows a power curve, which reaches the same peak
        // value at peakAt.
        if (lifeRatio >= peakAt || MathF.Abs(RadiusGrowthExponent - 1f) < 0.0001f)
        {
            return EvaluateEnvelope(Radius, lifeRatio);
        }

        // Before the peak, a non-unit growth exponent replaces the smooth step with a power curve.
        float progress = MathF.Pow(lifeRatio / Math.Max(peakAt, 0.0001f), RadiusGrowthExponent);
        return MathEx.Lerp(Radius.Start, Radius.Peak, progress);
    }

    private float ExpandRadius(float seaLevelRadius, float expansion)
    {
        // Only the growth beyond the start radius is scaled by the expansion factor.
        return seaLevelRadius <= Radius.Start
            ? seaLevelRadius
            : Radius.Start + (seaLevelRadius - Radius.Start) * expansion;
    }

    /// <summary>
    /// Dilutes the authored density by the volume gained through expansion.
    /// </summary>
    /// <param name="lifeRatio">Fraction of the effective life as a floating-point value.</param>
    /// <param name="expansion">Relative expansion factor as a floating-point value.</param>
    /// <returns>The evaluated volume density as a floating-point value.</returns>
    public float EvaluateDensity(float lifeRatio, float expansion)
    {
        float seaLevelRadius = EvaluateSeaLevelRadius(lifeRatio);
        // Dividing the expanded radius by the sea-level radius gives the linear growth; its cube
        // is the volume gain, so density falls by that factor. The 0.001 floor keeps a zero radius
        // from dividing by zero.
        float radiusRatio = ExpandRadius(seaLevelRadius, expansion) / Math.Max(seaLevelRadius, 0.001f);
        float volumeScale = 1f / (radiusRatio * radiusRatio * radiusRatio);
        float density = EvaluateEnvelope(Density, lifeRatio);
        float peakAt = Math.Clamp(Density.PeakAt, 0f, 1f);
        // Up to the density peak, and whenever conservation is off, only the expansion dilution
        // applies.
        if (MassConservation <= 0f || lifeRatio <= peakAt)
        {
            return density * volumeScale;
        }

        // Past the density peak, blend toward the peak density diluted by the growth since the peak.
        float expansionSincePeak = seaLevelRadius / Math.Max(EvaluateSeaLevelRadius(peakAt), 0.001f);
        // Past the peak the radius only grows, so the cube of the growth since the peak gives the
        // residual dilution; e.g. the default radius going 56 to 72 gives 72/56 ≈ 1.286, cubed ≈
        // 2.12, about 0.47 of the peak density.
        float residualDilution = expansionSincePeak > 1f ? 1f / (expansionSincePeak * expansionSincePeak * expansionSincePeak) : 1f;
        // MassConservation 0 keeps the authored envelope, 1 uses only the conserved peak density,
        // and values between blend the two.
        float conservedDensity = MathEx.Lerp(density, Density.Peak * residualDilution, MassConservation);
        return conservedDensity * volumeScale;
    }

    /// <summary>
    /// Evaluates the authored, speed-proportional axial stretch over the sea-level reference radii.
    /// </summary>
    public void EvaluateStretch(double3 inheritedVelocityCcf, float radiusScale, float ambientPressurePa, out double3 startOffsetCcf, out double3 endOffsetCcf)
    {
        startOffsetCcf = double3.Zero;
        endOffsetCcf = double3.Zero;
        double speed = inheritedVelocityCcf.Length();
        // With zero stretch or near-zero speed the offsets stay zero; the speed floor also guards
        // the later division by speed.
        if (MotionStretch <= 0f || speed < 0.001)
        {
            return;
        }

        float pressureRatio = GetPressureRatio(ambientPressurePa);
        if (pressureRatio <= 0f)
        {
            return;
        }

        // The stretch grows with speed up to 0.6 start radii and shrinks with the pressure ratio,
        // so it vanishes in vacuum. Example: MotionStretch 1 at 50 m/s gives 0.5 start radii at
        // sea level.
        double startLength = Math.Min(MotionStretch * speed / STRETCH_REFERENCE_SPEED, MAX_STRETCH_RADII)
            * pressureRatio * Radius.Start * radiusScale;
        // Scaling the velocity by length over speed gives a vector along the motion of length
        // startLength, split evenly into start and end offsets.
        double3 halfOffset = inheritedVelocityCcf * (startLength / speed);
        startOffsetCcf = -halfOffset;
        endOffsetCcf = halfOffset;
    }

    /// <summary>
    /// Applies the authored, non-physical inheritance coefficient to a vehicle velocity vector.
    /// </summary>
    public double3 GetInheritedVelocity(double3 vehicleVelocityCcf) => vehicleVelocityCcf * VelocityResponse;

    /// <summary>
    /// Integrates `exp(-VelocityDrag * pressureRatio * elapsed)` from zero without division by zero.
    /// </summary>
    public double EvaluateCoastSeconds(float ageSeconds, float ambientPressurePa)
    {
        double drag = VelocityDrag * GetPressureRatio(ambientPressurePa);
        double attenuation = drag * ageSeconds;
        // Below an attenuation of 0.001 a series expansion of (1 − e^-x)/drag is used. It stays
        // finite when drag is zero, where the exact form would divide by zero, and tends to
        // ageSeconds there.
        return attenuation < 0.001
            ? ageSeconds * (1d - attenuation * (0.5d - attenuation / 6d))
            : (1d - Math.Exp(-attenuation)) / drag;
    }

    /// <summary>
    /// Returns the authored surface uplift after measured height above local ground.
    /// </summary>
    public float EvaluateGroundSitRise(float radius, float heightAboveGround) =>
        MathF.Max(GroundSit * radius - heightAboveGround, 0f);

    /// <summary>
    /// Phase-locks coherent-noise sampling to the authored radial expansion.
    /// </summary>
    public float EvaluateNoiseExpansion(float radius, float spawnRadius) =>
        (radius - spawnRadius) * NoiseExpansionResponse;

    /// <summary>
    /// Integrates the decelerating roll response since spawn.
    /// </summary>
    public float EvaluateRollTravel(float ageSeconds, float ambientPressurePa) =>
        DecayedTravel(RollSpeed, RollDecay, ageSeconds) * GetPressureRatio(ambientPressurePa);

    /// <summary>
    /// Integrates the decelerating regular-billow radial response since spawn.
    /// </summary>
    public float EvaluateBillowTravel(float ageSeconds, float radiusScale) =>
        DecayedTravel(BillowSpeed * MathF.Sqrt(Math.Max(radiusScale, 0.001f)), BillowDecay, ageSeconds);

    /// <summary>
    /// Integrates the decelerating regular-billow tangential response since spawn.
    /// </summary>
    public float EvaluateBillowDrift(float ageSeconds) => DecayedTravel(BillowDrift, BillowDecay, ageSeconds);

    /// <summary>
    /// Applies the intensity exponent and ambient pressure to the working visual lifetime.
    /// </summary>
    /// <param name="intensity">Relative visual intensity as a floating-point value.</param>
    /// <param name="ambientPressurePa">Ambient pressure in pascals as a floating-point value.</param>
    /// <returns>The scaled life seconds as a floating-point value.</returns>
    public float GetScaledLifeSeconds(float intensity, float ambientPressurePa)
    {
        // Only the part of the life beyond the glow phase is shortened by low pressure. Example:
        // life 2.4, glow 1: at sea level confinement is 1, so 2.4 s; in vacuum it is 0, so 2.4 −
        // 1.4 = 1 s.
        float preExpansionSeconds = GlowSeconds > 0f
            ? MathF.Max(LifeSeconds - GlowSeconds, 0f)
            : 0f;
        // At sea level confinement is 1, so the full life is kept.
        float expansionSeconds = LifeSeconds - preExpansionSeconds * (1f - GetConfinement(ambientPressurePa));
        return expansionSeconds * IntensityTimeScale(intensity);
    }

    /// <summary>
    /// Scales the hot-core glow phase using the same proportional intensity response.
    /// </summary>
    /// <param name="intensity">Relative visual intensity as a floating-point value.</param>
    /// <returns>The scaled glow seconds as a floating-point value.</returns>
    public float GetScaledGlowSeconds(float intensity) =>
        (GlowSeconds > 0f ? GlowSeconds : LifeSeconds) * IntensityTimeScale(intensity);

    /// <summary>
    /// The intensity floor keeps Pow finite when the intensity is zero or negative. The default
    /// exponent of 1/3 gives 2 s of scale at intensity 8.
    /// </summary>
    private float IntensityTimeScale(float intensity) =>
        MathF.Pow(MathF.Max(intensity, 0.000001f), LifeIntensityExponent);

    /// <summary>
    /// Converts ambient pressure to a `[0, 1]` ratio (1 at sea level).
    /// </summary>
    /// <param name="ambientPressurePa">Ambient pressure in pascals as a floating-point value.</param>
    /// <returns>The pressure ratio as a floating-point value.</returns>
    public static float GetPressureRatio(float ambientPressurePa) =>
        Math.Clamp(ambientPressurePa / SEA_LEVEL_PRESSURE_PA, 0f, 1f);

    /// <summary>
    /// Converts ambient pressure to a confinement factor, the cube root of the pressure ratio.
    /// </summary>
    /// <param name="ambientPressurePa">Ambient pressure in pascals as a floating-point value.</param>
    /// <returns>The confinement ratio before the minimum-expansion clamp, as a floating-point value.</returns>
    public static float GetConfinement(float ambientPressurePa) =>
        MathF.Cbrt(GetPressureRatio(ambientPressurePa));

    /// <summary>
    /// Converts pressure confinement to bounded outward expansion, at most <see cref="VacuumExpansion"/>.
    /// </summary>
    /// <param name="ambientPressurePa">Ambient pressure in pascals as a floating-point value.</param>
    /// <returns>The relative expansion factor as a floating-point value.</returns>
    public float GetPressureExpansion(float ambientPressurePa) =>
        1f / Math.Max(GetConfinement(ambientPressurePa), 1f / VacuumExpansion);

    private static float DecayedTravel(float speed, float decay, float ageSeconds)
    {
        // With negligible decay the travel is speed × age; otherwise it is the integral of
        // speed·e^(−decay·t). Example: decay 0.3 after 10 s gives (1 − e^−3)/0.3 ≈ 3.17 s of
        // travel at full speed.
        float distanceFactor = decay > 0.0001f
            ? (1f - MathF.Exp(-decay * ageSeconds)) / decay
            : ageSeconds;
        return speed * distanceFactor;
    }

    /// <summary>
    /// Evaluates a three-point envelope over normalized life in `[0, 1]`.
    /// </summary>
    public static float EvaluateEnvelope(ParticleEnvelopeStops envelope, float lifeRatio)
    {
        lifeRatio = Math.Clamp(lifeRatio, 0f, 1f);
        float peakAt = Math.Clamp(envelope.PeakAt, 0f, 1f);
        if (lifeRatio < peakAt)
        {
            // The 0.0001 floor avoids dividing by zero when the peak sits at the start of life;
            // lifeRatio < peakAt keeps this branch from running then.
            float t = SmoothStep(lifeRatio / Math.Max(peakAt, 0.0001f));
            return MathEx.Lerp(envelope.Start, envelope.Peak, t);
        }

        // The 0.0001 floor avoids dividing by zero when the peak sits at the end of life.
        float t2 = SmoothStep((lifeRatio - peakAt) / Math.Max(1f - peakAt, 0.0001f));
        return MathEx.Lerp(envelope.Peak, envelope.End, t2);
    }

    /// <summary>
    /// Evaluates a three-point color ramp over normalized life in `[0, 1]`.
    /// </summary>
    public static float3 EvaluateColor(ParticleColorStops stops, float lifeRatio)
    {
        lifeRatio = Math.Clamp(lifeRatio, 0f, 1f);
        float midAt = Math.Clamp(stops.MidAt, 0f, 1f);
        float3 startColor = stops.Start.Value.AsFloat3;
        float3 midColor = stops.Mid.Value.AsFloat3;
        float3 endColor = stops.End.Value.AsFloat3;
        if (lifeRatio < midAt)
        {
            float t = SmoothStep(lifeRatio / Math.Max(midAt, 0.0001f));
            return float3.Lerp(startColor, midColor, t);
        }

        float t2 = SmoothStep((lifeRatio - midAt) / Math.Max(1f - midAt, 0.0001f));
        return float3.Lerp(midColor, endColor, t2);
    }

    internal static float SmoothStep(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        // This is the cubic smooth step, flat at both ends. Example: t = 0.5 gives 0.5, and t =
        // 0.25 gives 0.15625.
        return t * t * (3f - 2f * t);
    }

    public static ExplosionVolumeTemplate CreateDebugDefault()
    {
        var template = new ExplosionVolumeTemplate
        {
            Id = "DebugExplosionVolume"
        };
        // The color stops are resolved before sanitizing, just as OnDataLoad does, so a template
        // built in code behaves like one that was loaded.
        template.ColorStops.OnDataLoad(Mod.Empty);
        template.Sanitize();
        return template;
    }

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
    /// <inheritdoc/>
    public override SerializedId Populate() => this;

    /// <inheritdoc/>
    public override TableString.Row ToRow() =>
        TableString.Row.Create(["explosion volume", nameof(ExplosionVolumeTemplate), Id]);

    /// <summary>
    /// Seconds before this volume decays to zero alpha.
    /// </summary>
    [XmlAttribute] public float LifeSeconds = 2.4f;

    /// <summary>
    /// Seconds of the hot-core glow phase. Zero uses the full lifetime.
    /// </summary>
    [XmlAttribute] public float GlowSeconds;

    /// <summary>
    /// Exponent applied to intensity when scaling the lifetimes.
    /// Zero preserves the baseline lifetime at any intensity.
    /// </summary>
    [XmlAttribute] public float LifeIntensityExponent = 1f / 3f;

    /// <summary>
    /// Base noise period in vehicle radii. Smaller values add more cells across the plume.
    /// </summary>
    [XmlAttribute] public float NoiseScale = 1.5f;

    /// <summary>
    /// Midpoint of the silhouette density response. Higher values erode more readily.
    /// </summary>
    [XmlAttribute] public float EdgeSharpness = 0.6f;

    /// <summary>
    /// Blend between a smooth ellipsoidal mask and highly turbulent granular erosion.
    /// </summary>
    [XmlAttribute] public float ErosionDepth = 0.5f;

    /// <summary>
    /// Finer volume-noise contribution layered onto the authored erosion.
    /// </summary>
    [XmlAttribute] public float DetailErosion;

    /// <summary>
    /// Cross-frame noise-sample integration rate in hertz. Lower values smooth noise flicker.
    /// </summary>
    [XmlAttribute] public float NoiseSmoothing = 1.5f;

    /// <summary>
    /// Noise periods transported around the rollers from the ground attachment to the
    /// opposite crown.
    /// </summary>
    [XmlAttribute] public float FlowLoopPeriods = 0.75f;

    /// <summary>
    /// Number of off-center radial growths, up to <see cref="MAX_BILLOWS"/>.
    /// </summary>
    [XmlAttribute] public int BillowCount = 8;

    /// <summary>
    /// Projected distance from the main axis to each billow spawn in vehicle radii.
    /// </summary>
    [XmlAttribute] public float BillowRadius = 0.35f;

    /// <summary>
    /// Initial speed outward from billow centers in vehicle radii per second.
    /// </summary>
    [XmlAttribute] public float BillowSpeed = 20f;

    /// <summary>
    /// Exponential decay coefficient for radial and tangential billow-speed decay, per second.
    /// </summary>
    [XmlAttribute] public float BillowDecay = 0.3f;

    /// <summary>
    /// Up/down expansion rate per normalized vehicle axis extent.
    /// </summary>
    [XmlAttribute] public float BillowBulge = 0.2f;

    /// <summary>
    /// Initial cross-axis speed carrying offsets around off-center balls, in vehicle radii.
    /// </summary>
    [XmlAttribute] public float BillowDrift = 0.05f;

    /// <summary>
    /// Seed-derived angular scatter around the axis. Zero keeps near-axis volumes coherent.
    /// </summary>
    [XmlAttribute] public float BillowSpread = 0.6f;

    /// <summary>
    /// Radial phase advance as a fraction of expansion.
    /// </summary>
    [XmlAttribute] public float ProfileAdvection = 0.15f;

    /// <summary>
    /// Reheat blend where regions cross the secondary soot threshold.
    /// </summary>
    [XmlAttribute] public float GapGlow = 0.3f;

    /// <summary>
    /// Temperature distance below soot threshold multiplied by this value adds density.
    /// </summary>
    [XmlAttribute] public float SootDensityBoost = 0.5f;

    /// <summary>
    /// Inverse-surface-area black-vapor exponent in `[0, 3]`. Zero disables that response.
    /// </summary>
    [XmlAttribute] public float ExteriorSoot = 1.5f;

    /// <summary>
    /// Slow phase advected by decelerating sustained roll.
    /// </summary>
    [XmlAttribute] public float RollSpeed;

    /// <summary>
    /// Exponential roll-speed decay coefficient per second.
    /// </summary>
    [XmlAttribute] public float RollDecay;

    /// <summary>
    /// Intensity of local flame perturbations.
    /// </summary>
    [XmlAttribute] public float FlameVariation;

    /// <summary>
    /// Noise phase advected per unit of expansion radius.
    /// </summary>
    [XmlAttribute] public float NoiseExpansionResponse = 1f;

    /// <summary>
    /// Multiplies the derived seed velocity. Zero disables transport and attached stretch.
    /// </summary>
    [XmlAttribute] public float VelocityResponse = 1f;

    /// <summary>
    /// Exponential coast drag at sea-level pressure, per second.
    /// </summary>
    [XmlAttribute] public float VelocityDrag = 1.5f;

    /// <summary>
    /// Axial stretch per 100 m/s of inherited speed, limited to 0.6 start radii. Zero keeps a sphere.
    /// </summary>
    [XmlAttribute] public float MotionStretch;

    /// <summary>
    /// Blend from the expanded density toward mass-conserving dilution after the density peak.
    /// </summary>
    [XmlAttribute] public float MassConservation;

    /// <summary>
    /// Fraction of the radius by which the volume rises above nearby ground.
    /// </summary>
    [XmlAttribute] public float GroundSit;

    /// <summary>
    /// Front-of-life seconds linearly ramping surface and volume erosion from zero. Zero preserves
    /// immediate erosion; small positive values prevent a one-frame birth pop.
    /// </summary>
    [XmlAttribute] public float ErosionRampSeconds = 0.3f;

    /// <summary>
    /// Scale on the unshadowed point light evaluated by the standard renderer.
    /// Zero disables the light contribution entirely.
    /// </summary>
    [XmlAttribute] public float GlowLightScale = 30f;

    /// <summary>
    /// Range of the unshadowed point light, in multiples of the volume's visual radius.
    /// </summary>
    [XmlAttribute] public float GlowLightRangeRadii = 8f;

    /// <summary>
    /// Exponent from 0.1 to 3 of the power curve the radius follows before its peak.
    /// One uses the smooth envelope.
    /// </summary>
    [XmlAttribute] public float RadiusGrowthExponent = 1f;

    /// <summary>
    /// Maximum authored-radius ratio reached by zero-density free expansion.
    /// </summary>
    [XmlAttribute] public float VacuumExpansion = 1f;

    /// <summary>
    /// Radius of the editable profile in vehicle radii over explosion life.
    /// </summary>
    [XmlElement] public ParticleEnvelopeStops Radius = new()
    {
        Start = 6f,
        Peak = 56f,
        PeakAt = 0.5f,
        End = 72f
    };

    /// <summary>
    /// Opacity multiplier over explosion life, reaching zero by the template's end time.
    /// </summary>
    [XmlElement] public ParticleEnvelopeStops Fade = new()
    {
        Start = 1f,
        Peak = 1f,
        PeakAt = 0.6f,
        End = 0f
    };

    /// <summary>
    /// Volumetric density scale over explosion life.
    /// </summary>
    [XmlElement] public ParticleEnvelopeStops Density = new()
    {
        Start = 1.5f,
        Peak = 0.8f,
        PeakAt = 0.4f,
        End = 0.05f
    };

    /// <summary>
    /// Glow emission scale over explosion life.
    /// </summary>
    [XmlElement] public ParticleEnvelopeStops Emission = new()
    {
        Start = 40f,
        Peak = 45f,
        PeakAt = 0.2f,
        End = 0f
    };

    /// <summary>
    /// Source-mean reheat temperature in kelvin over explosion life.
    /// </summary>
    [XmlElement] public ParticleEnvelopeStops CoreTemperature = new()
    {
        Start = 5200f,
        Peak = 2500f,
        PeakAt = 0.12f,
        End = 1400f
    };

    /// <summary>
    /// Outside-in reheat temperature in kelvin over explosion life.
    /// </summary>
    [XmlElement] public ParticleEnvelopeStops RimTemperature = new()
    {
        Start = 3200f,
        Peak = 1700f,
        PeakAt = 0.1f,
        End = 1000f
    };

    /// <summary>
    /// Secondary reheat threshold in cooled-source units over explosion life.
    /// </summary>
    [XmlElement] public ParticleEnvelopeStops SootThreshold = new()
    {
        Start = 1.1f,
        Peak = 0.66f,
        PeakAt = 0.12f,
        End = 0.5f
    };

    /// <summary>
    /// Source-relative radius fraction that is actively reheated.
    /// </summary>
    [XmlElement] public ParticleEnvelopeStops HotCoreFraction = new()
    {
        Start = 0.35f,
        Peak = 0.4f,
        PeakAt = 0.25f,
        End = 0.55f
    };

    /// <summary>
    /// Source-relative radius fraction held at cooled black.
    /// </summary>
    [XmlElement] public ParticleEnvelopeStops CoreHollow = new()
    {
        Start = 0f,
        Peak = 0f,
        PeakAt = 0.5f,
        End = 0f
    };

    /// <summary>
    /// Three-point color ramp from the young heat to the old cool end of life.
    /// </summary>
    [XmlElement] public ParticleColorStops ColorStops = new()
    {
        MidAt = 0.4f,
        Start = new ColorRgbReference(new float3(0.05f, 0.05f, 0.05f)),
        Mid = new ColorRgbReference(new float3(0.06f, 0.06f, 0.06f)),
        End = new ColorRgbReference(new float3(0.05f, 0.05f, 0.052f))
    };
}
#pragma warning restore CS1591
