/*
 * Tracks the ignition and shutdown transients of one exhaust plume and packs them into an
 * ExhaustInstance struct for GPU upload. The constructor fills that struct from the referenced
 * template. UpdateState is then called each simulation step: it detects on/off edges of isActive
 * and records them in a four-slot ring of TrackedPulse entries. It then advances each slot's
 * startup and shutdown scroll by velocity times delta time and copies the slots into the struct's
 * per-pulse arrays. UpdateModifiers rescales absorption density from pressure and throttle curves,
 * OnSettingsChanged reapplies template values, and BuildTemplateData builds the per-template
 * constant block.
 */
using Ellatix.Numerics;
using DORDEREN.Rendering;

namespace DORDEREN;

public class VolumetricExhaustInstance
{
    /// <summary>
    /// Size of the pulse ring and of the per-pulse shader arrays filled in UpdateState; a fifth
    /// ignition while four are still animating reuses the slot started four ignitions earlier.
    /// </summary>
    public const int MAX_PULSES_TRACKED = 4;

    private VolumetricExhaustReference _reference;
    private ExhaustInstance _shaderData;
    /// <summary>
    /// Recomputed only in frames where UpdateState reports changes: 1 when no transient is active,
    /// otherwise the larger of the active transients' lifetime maxima.
    /// </summary>
    private float _transientExpansionMultiplier;
    /// <summary>
    /// Previous isActive value, compared against the new one to detect ignition and shutdown edges.
    /// </summary>
    private bool _wasActiveLastFrame;
    private bool _hasActiveTransient;
    public PlumeData LastPlumeData; // Latest for smoke trail PmSim integration

    /// <summary>
    /// Ring index of the most recent ignition; it starts at 0, so the first ignition lands in slot
    /// 1.
    /// </summary>
    private int _pulseIndex;
    private TrackedPulse[] _pulses = new TrackedPulse[MAX_PULSES_TRACKED];

    public VolumetricExhaustTemplate Template => _reference.Template;
    public ExhaustInstance ShaderData => _shaderData;
    public float TransientExpansionMultiplier => _transientExpansionMultiplier;
    public bool HasActiveTransient => _hasActiveTransient;

    public VolumetricExhaustInstance(VolumetricExhaustReference reference)
    {
        _reference = reference;
        // Without a template, _shaderData stays default and UpdateState returns false at once.
        if (_reference.Template != null)
        {
            _shaderData = BuildShaderData(_reference.Template);
        }
    }

    /// <summary>
    /// New struct with a random per-instance value in [0, 1) plus the template-derived fields.
    /// </summary>
    private static ExhaustInstance BuildShaderData(VolumetricExhaustTemplate template)
    {
        var sd = new ExhaustInstance();
        sd.instanceRandomValue = Random.Shared.NextSingle(); // Don't need seeding for visual-only particles
        SetShaderDataFromTemplate(template, ref sd);
        return sd;
    }

    // Returns whether anything has changed that needs to be uploaded to the GPU.
    public bool UpdateState(double simulationTime, bool isActive, double simulationDeltaTime, PlumeData plumeData)
    {
        if (Template == null)
        {
            return false;
        }

        // Rising edge: advance the ring (index 3 wraps to 0) and restart that slot even if it is
        // still animating.
        if (isActive && !_wasActiveLastFrame)
        {
            // Ignition started: Utilize the next available slot
            _pulseIndex = (_pulseIndex + 1) % MAX_PULSES_TRACKED;
            _pulses[_pulseIndex].RecordStart(simulationTime);
        }
        else if (!isActive && _wasActiveLastFrame)
        {
            // Mainengine cut off: Just stamp the shutdown time on the most recent active pulse
            _pulses[_pulseIndex].RecordShutdown(simulationTime);
        }
        _wasActiveLastFrame = isActive;

        // Keep copy for smoke PmSim
        if (isActive)
            LastPlumeData = plumeData;

        // LastPlumeData is refreshed only while active, so after shutdown the scrolls keep
        // advancing at the last active velocity.
        var apparentExhaustVelocity = LastPlumeData.ApparentExhaustVelocity;

        // Per-frame updates to get the scrolling exhaust particles moving
        bool anyChanges = false;
        bool hasAnyActiveStartup = false;
        bool hasAnyActiveShutdown = false;

        for (var i = 0; i < MAX_PULSES_TRACKED; i++)
        {
            // StartTime 0 marks a slot that was never started or was cleared by Reset.
            if (_pulses[i].StartTime == 0.0)
            {
                continue; // Hasn't been active yet
            }

            var pulseAge = simulationTime - _pulses[i].StartTime;
            var currentStartupVelocity = apparentExhaustVelocity;
            var currentShutdownVelocity = apparentExhaustVelocity;

            // Evaluate Curve multipliers if transients are active
            if (pulseAge < this.Template.StartupTransient?.Duration.Seconds)
            {
                // If StartupTransient is null, the lifted comparison above is false, so no null
                // check is needed here. Example: Duration 2 s and age 0.5 s sample the velocity
                // curve at 0.25; after 2 s the full velocity is used.
                var normalizedPulseTime = pulseAge / this.Template.StartupTransient.Duration.Seconds;
                currentStartupVelocity *= (float)this.Template.StartupTransient.VelocityCurve.Evaluate(normalizedPulseTime);
            }

            // Accumulate scroll smoothly based on current real-time velocity
            _pulses[i].StartupSequenceScroll += currentStartupVelocity * simulationDeltaTime;

            // If shutdown triggered, evaluate its curve and accumulate
            if (_pulses[i].ShutdownTime > 0.0)
            {
                var shutdownAge = simulationTime - _pulses[i].ShutdownTime;
                // The ratio grows past 1 once the shutdown duration has elapsed and is passed to
                // the curve as is; with no ShutdownTransient the multiplier falls back to 1.
                currentShutdownVelocity *=
                    (float)(this.Template.ShutdownTransient?.VelocityCurve.Evaluate(shutdownAge / this.Template.ShutdownTransient.Duration.Seconds) ?? 1.0);
                _pulses[i].ShutdownSequenceScroll += currentShutdownVelocity * simulationDeltaTime;
            }

            // Startup counts as active until its scroll passes the transient's physical length
            // times velocity plus volumeTopAndLength.W (1 from SetShaderDataFromTemplate); e.g.
            // length 3 and velocity 100 give 301. A null StartupTransient makes the comparison
            // false. The flag accumulates across slots.
            if (_pulses[i].StartupSequenceScroll <
                (this.Template.StartupTransient?.AnimationData.TotalPhysicalLength * apparentExhaustVelocity + _shaderData.volumeTopAndLength.W))
                hasAnyActiveStartup = true;

            // Any slot with a shutdown stamp counts as an active shutdown until it is reset.
            if (_pulses[i].ShutdownTime > 0.0)
                hasAnyActiveShutdown = true;

            // Check for exhaust pulse finished
            if (_pulses[i].ShutdownSequenceScroll >= this.Template.ShutdownTransient?.AnimationData.TotalPhysicalLength * apparentExhaustVelocity + _shaderData.volumeTopAndLength.W
                && !hasAnyActiveStartup)
            {
                // A slot is cleared only after its shutdown scroll passes the same length-based
                // threshold and no slot checked so far, this one included, is still in startup;
                // before RecordShutdown the -1e9 sentinel keeps the test false.
                _pulses[i].Reset(); // Completed, clear the slot
            }
            else
            {
                // Any slot still alive makes the shader arrays due for upload.
                anyChanges = true;
            }
        }

        _hasActiveTransient = hasAnyActiveStartup || hasAnyActiveShutdown;

        // The shader arrays and the expansion multiplier are rewritten only while some slot is
        // alive.
        if (anyChanges)
        {
            var randomValue = _shaderData.instanceRandomValue;
            // Maps the per-instance random value from [0, 1) to [-0.1, 0.1).
            var randomOffset = -.1 + .2 * randomValue;

            randomOffset = 0;
            // Populate the shader buffer arrays with independent timestamps and scrolls per slot
            for (int i = 0; i < MAX_PULSES_TRACKED; i++)
            {
                // Times are narrowed to float for the GPU; empty slots upload 0.
                _shaderData.pulseStartupStartTimes[i] = (float)_pulses[i].StartTime;
                _shaderData.pulseShutdownStartTimes[i] = (float)_pulses[i].ShutdownTime;
                // Falls back to 1 without a StartupTransient, and is multiplied by randomOffset to
                // shift both scrolls.
                var speed = this.Template.StartupTransient?.AnimationData.TotalPhysicalLength * apparentExhaustVelocity ?? 1.0;
                _shaderData.pulseStartupScrolls[i] = (float)(_pulses[i].StartupSequenceScroll + speed * randomOffset);
                _shaderData.pulseShutdownScrolls[i] = (float)(_pulses[i].ShutdownSequenceScroll + speed * randomOffset);
            }

            // Example: startup maximum 1.4 and shutdown maximum 1.2 with both active gives 1.4;
            // with neither active it stays 1.
            _transientExpansionMultiplier = 1.0f;

            if (hasAnyActiveStartup)
            {
                _transientExpansionMultiplier = (float)System.Math.Max(_transientExpansionMultiplier,
                    this.Template.StartupTransient?.AnimationData.MaxExpansionMultiplierOverLifetime ?? 1.0);
            }

            if (hasAnyActiveShutdown)
            {
                _transientExpansionMultiplier = (float)System.Math.Max(_transientExpansionMultiplier,
                    this.Template.ShutdownTransient?.AnimationData.MaxExpansionMultiplierOverLifetime ?? 1.0);
            }
        }

        return anyChanges;
    }

    /// <summary>
    /// Applies the curves to this instance's own shader data.
    /// </summary>
    public void UpdateModifiers(float atmPressure, float throttle)
    {
        UpdateModifiers(Template, ref _shaderData, atmPressure, throttle);
    }

    /// <summary>
    /// Each modifier starts at 1 and is multiplied by the pressure curve, then by the throttle
    /// curve, when present; e.g. 0.8 from pressure and 1.5 from throttle give 1.2. A missing
    /// template, group or curve leaves the factor at 1.
    /// </summary>
    public static void UpdateModifiers(VolumetricExhaustTemplate template, ref ExhaustInstance shaderData, float atmPressure, float throttle)
    {
        var plumeLengthModifier = 1.0;
        var angleModifier = 1.0;
        var machBrightnessModifier = 1.0;
        var troughScalarModifier = 1.0;
        var pressureWaveDeformationModifier = 1.0;

        if (template?.PressureModifiers?.PlumeLengthCurve != null)
        {
            plumeLengthModifier *= template.PressureModifiers.PlumeLengthCurve.Evaluate(atmPressure);
        }

        if (template?.PressureModifiers?.AngleCurve != null)
        {
            angleModifier *= template.PressureModifiers.AngleCurve.Evaluate(atmPressure);
        }

        if (template?.PressureModifiers?.MachDiamondBrightnessCurve != null)
        {
            machBrightnessModifier *= template.PressureModifiers.MachDiamondBrightnessCurve.Evaluate(atmPressure);
        }

        if (template?.PressureModifiers?.PressureWaveDeformationCurve != null)
        {
            pressureWaveDeformationModifier *= template.PressureModifiers.PressureWaveDeformationCurve.Evaluate(atmPressure);
        }

        if (template?.PressureModifiers?.TroughAndRidgeVisibilityCurve != null)
        {
            troughScalarModifier *= template.PressureModifiers.TroughAndRidgeVisibilityCurve.Evaluate(atmPressure);
        }

        if (template?.PressureModifiers?.AbsorptionDensityCurve != null)
        {
            // Absorption density is replaced outright by the curve value times the template's base
            // density, e.g. 0.5 × 0.075 = 0.0375; without the curve, the value from
            // SetShaderDataFromTemplate stays.
            var absorptionScalar = template.PressureModifiers.AbsorptionDensityCurve.Evaluate(atmPressure) * template.Absorption.Density.Value;
            shaderData.absorptionDensity = (float)absorptionScalar;
        }

        if (template?.ThrottleModifiers?.PlumeLengthCurve != null)
        {
            plumeLengthModifier *= template.ThrottleModifiers.PlumeLengthCurve.Evaluate(throttle);
        }

        if (template?.ThrottleModifiers?.AngleCurve != null)
        {
            angleModifier *= template.ThrottleModifiers.AngleCurve.Evaluate(throttle);
        }

        if (template?.ThrottleModifiers?.MachDiamondBrightnessCurve != null)
        {
            machBrightnessModifier *= template.ThrottleModifiers.MachDiamondBrightnessCurve.Evaluate(throttle);
        }

        if (template?.ThrottleModifiers?.PressureWaveDeformationCurve != null)
        {
            pressureWaveDeformationModifier *= template.ThrottleModifiers.PressureWaveDeformationCurve.Evaluate(throttle);
        }

        if (template?.ThrottleModifiers?.TroughAndRidgeVisibilityCurve != null)
        {
            troughScalarModifier *= template.ThrottleModifiers.TroughAndRidgeVisibilityCurve.Evaluate(throttle);
        }
    }

    /// <summary>
    /// Rebuilds the template's transient animation data and rewrites the template-derived shader
    /// fields, which also resets absorptionDensity until UpdateModifiers runs again; pulse state is
    /// kept.
    /// </summary>
    public void OnSettingsChanged()
    {
        if (_reference.Template != null)
        {
            // Rebuild animation data immediately to shift boundaries
            _reference.Template.BuildAnimationData();
            SetShaderDataFromTemplate(_reference.Template, ref _shaderData);
        }
    }

    // Sets _shaderData from template - to be used with GPU upload
    public static void SetShaderDataFromTemplate(VolumetricExhaustTemplate template, ref ExhaustInstance shaderData)
    {
        // A W of 1 is the extra scroll margin UpdateState adds to each transient threshold.
        // instanceRandomValue and the pulse arrays are left untouched.
        shaderData.volumeTopAndLength = new float4(float3.Zero, 1.0f);
        shaderData.absorptionDensity = (float)template.Absorption.Density;
        shaderData.refractionIntensity = (float)template.Absorption.RefractionIntensity;
        shaderData.templateIndex = template.AnimationLutId;
        shaderData.transientLutSlice = -1; // Sentinel
    }

    /// <summary>
    /// The LUT holds two texels per template, startup then shutdown, in a row lutsCount × 2 wide,
    /// and the coordinates hit texel centres. Example: lutsCount 3 and AnimationLutId 1 give 2.5/6
    /// ≈ 0.417 and 3.5/6 ≈ 0.583. Vessel shadows need both the template flag and the global
    /// graphics setting.
    /// </summary>
    public static ExhaustTemplateData BuildTemplateData(VolumetricExhaustTemplate template, int lutsCount)
    {
        return new ExhaustTemplateData()
        {
            fakeCleanBurnInAtmosphere = template.Absorption.FakeCleanBurnInAtmosphere.Value ? 1 : 0,
            scatteringBrightness = (float)template.Absorption.ScatteringBrightness,
            scatteringPhaseEccentricity = (float)template.Absorption.ScatteringPhaseEccentricity,
            emissiveBrightness = (float)template.Emission.Brightness,
            packedEmissiveColors = new uint4(
                Utils.PackColorUint(Utils.SrgbToLinear(template.Emission.ColorGradient.Color0)),
                Utils.PackColorUint(Utils.SrgbToLinear(template.Emission.ColorGradient.Color1)),
                Utils.PackColorUint(Utils.SrgbToLinear(template.Emission.ColorGradient.Color2)), 
                Utils.PackColorUint(Utils.SrgbToLinear(template.Emission.ColorGradient.Color3))),
            machDiamondLeadIn = (float)template.Emission.Flow.MachDiamonds.LeadIn,
            machDiamondLeadOut = (float)template.Emission.Flow.MachDiamonds.LeadOut,
            machDiamondMiddleRadius = (float)template.Emission.Flow.MachDiamonds.MiddleRadius,
            densityNoiseSize = (float)template.Noise.DensityNoise.Size,
            densityNoiseStrength = (float)template.Noise.DensityNoise.Intensity,
            animationNoiseSize = (float)template.Noise.ShapeNoise.Size,
            animationNoiseStrength = (float)template.Noise.ShapeNoise.Intensity,
            radialAnimationNoiseSize = (float)template.Noise.RadialShapeNoise.Size,
            radialAnimationNoiseSpeed = (float)template.Noise.RadialShapeNoise.Speed,
            radialAnimationNoiseStrength = (float)template.Noise.RadialShapeNoise.Intensity,
            radialAnimationNoiseBarrelShockStrength = (float)template.Noise.RadialShapeNoise.BarrelShockIntensity,
            sampleCount = (int)template.Quality.SampleCount,
            selfShadowingSampleCount = (int)template.Quality.SelfShadowSampleCount,
            useVolumetricVesselShadows = template.Quality.VolumetricVesselShadows && GameSettings.Current.Graphics.VesselShadowsOnVolumetricExhausts ? 1 : 0,
            startupLutCoord = (template.AnimationLutId * 2f + .5f) / (lutsCount * 2f),
            shutDownLutCoord = (template.AnimationLutId * 2f + 1.5f) / (lutsCount * 2f),
            startupSequenceDuration = (float)(template.StartupTransient?.Duration.Seconds ?? 1.0),
            shutdownSequenceDuration = (float)(template.ShutdownTransient?.Duration.Seconds ?? 1.0),
        };
    }

    /// <summary>
    /// One ignition-to-shutdown cycle of the plume; a ShutdownSequenceScroll of -1e9 means no
    /// shutdown yet, so the finish test in UpdateState cannot pass.
    /// </summary>
    public struct TrackedPulse
    {
        public double StartupSequenceScroll;
        public double ShutdownSequenceScroll;
        public double StartTime;
        public double ShutdownTime;

        /// <summary>
        /// Elements created by new TrackedPulse[4] are zeroed without running this constructor;
        /// RecordStart sets the sentinel before a slot is first processed.
        /// </summary>
        public TrackedPulse()
        {
            StartupSequenceScroll = 0;
            ShutdownSequenceScroll = -1e9;
            StartTime = 0;
            ShutdownTime = 0;
        }

        public void Reset()
        {
            StartTime = 0;
            ShutdownTime = 0;
            StartupSequenceScroll = 0;
            ShutdownSequenceScroll = -1e9;
        }

        /// <summary>
        /// Reusing a slot drops any earlier shutdown, so it restarts as a fresh pulse.
        /// </summary>
        public void RecordStart(double time)
        {
            StartTime = time;
            ShutdownTime = 0;
            StartupSequenceScroll = 0;
            ShutdownSequenceScroll = -1e9;
        }

        /// <summary>
        /// The startup scroll keeps running, while the shutdown scroll starts from 0.
        /// </summary>
        public void RecordShutdown(double time)
        {
            ShutdownTime = time;
            ShutdownSequenceScroll = 0;
        }
    }
}
