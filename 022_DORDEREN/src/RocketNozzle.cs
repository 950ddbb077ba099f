using System;
using System.Runtime.CompilerServices;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Turns core chamber conditions into thrust, direction and gimbal motion, and fills the plume
/// record used for rendering.
/// </summary>
public abstract class RocketNozzle(string templateId)
    : ModuleStateful<RocketNozzle, RocketNozzleState, EmptyStruct, RocketNozzleFxState>(templateId), IRescale
{
    public required float3 LocationAsmb;

    /// <summary>Sim exhaust centerline.</summary>
    public required float3 ExhaustDirectionAsmb;
    public required float3 FxLocationAsmb;
    public required float3 FxExhaustDirectionAsmb;

    public required RocketSoundEvent SoundEvent;
    public required bool ExhaustLight;

    /// <summary>
    /// Stays null until assigned; OnFullPartCreated logs a warning when it is still null.
    /// </summary>
    public Rocket Rocket = null!;

    public float MaxExhaustDensity = 0;
    public float MaxExhaustTemperature = 0;

    /// <summary>
    /// Minimum exhaust density at which this nozzle's plume becomes visible. Derived at fx-state creation
    /// from the plume's emission and scattering properties and the nozzle exit diameter
    /// (<see cref="CreateStates"/> / <see cref="RecomputeGasVisibilityDensity"/>).
    /// <see cref="float.PositiveInfinity"/> means nothing can glow.
    /// </summary>
    public float MinGasVisibilityDensity = float.PositiveInfinity;

    /// <summary>
    /// Nozzle exit radius used for the exhaust effects.
    /// Subclasses that scale nozzle geometry should update this with <see cref="SetScale"/>.
    /// </summary>
    public abstract float FxExitRadius { get; }

    /// <summary>
    /// Throat cross-section of the configured nozzle geometry, in m². Used as input to
    /// <see cref="UpdatePlumeData"/>.
    /// </summary>
    public abstract float ThroatArea { get; }

    /// <summary>
    /// Design-point exit Mach for this nozzle's geometry.
    /// </summary>
    public abstract float ComputeDesignMach(GasProperties gas);

    /// <summary>
    /// Resolve this nozzle's effective volumetric plume. An entry matching the current reaction wins;
    /// otherwise the first default entry is used. Null when neither exists.
    /// </summary>
    public VolumetricExhaustReference EffectiveVolumetricExhaust
    {
        get => TryResolvePlume(out var plume) ? plume.VolumetricExhaust : null;
    }

    public PlumeTrailReference EffectivePlumeTrail
    {
        get => TryResolvePlume(out var plume) ? plume.PlumeTrail : null;
    }

    private bool TryResolvePlume(out ReactionPlume plume)
    {
        // With no Rocket, current is null and only a default entry can be returned.
        var current = Rocket?.Core.Reaction.Hash;
        System.Nullable<ReactionPlume> defaultPlume = null;
        foreach (var entry in ReactionPlumes)
        {
            if (entry.IsDefault)
            {
                // Only the first default is kept, and a matching reaction anywhere in the array
                // wins over it, even over a default listed earlier.
                defaultPlume ??= entry;
                continue;
            }

            if (current is { } hash && entry.ReactionHash == hash)
            {
                plume = entry;
                return true;
            }
        }

        if (defaultPlume is { } fallback)
        {
            plume = fallback;
            return true;
        }

        plume = default;
        return false;
    }

    public ReactionPlume[] ReactionPlumes = [];
    public struct ReactionPlume
    {
        public KeyHash ReactionHash;
        public bool IsDefault;
        public VolumetricExhaustReference VolumetricExhaust;
        public PlumeTrailReference PlumeTrail;
    }



    public override void OnFullPartCreated()
    {
        if (Rocket is null)
        {
            DefaultCategory.Log.Warning($"Rocket nozzle '{TemplateId}' on part '{Parent.Id}' is referenced by no Rocket (no Rocket names it as a Nozzle); it will produce no thrust");
        }
    }

    /// <summary>
    /// Scale the nozzle geometry by <paramref name="scale"/>.
    /// </summary>
    public abstract void SetScale(in ScaleFactors scale);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public NozzlePerformance ComputePerformance(in RocketCoreConditions combustion, float ambientPressure)
        => ComputePerformance(combustion.Gas, combustion.Exit, ambientPressure);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public NozzlePerformance ComputePerformance(GasProperties gas, GasConditions upstreamConditions, float ambientPressure)
    {
        var nozzleConditions = ComputeConditions(gas, upstreamConditions);
        return ComputePerformance(nozzleConditions, ambientPressure);
    }

    public abstract NozzlePerformance ComputePerformance(in NozzleConditions nozzleConditions, float ambientPressure);

    public abstract NozzleConditions ComputeConditions(GasProperties gas, GasConditions upstreamConditions);

    public static void CreateComponents(Part part, PartTemplate template, PartInstance _instance)
    {
        foreach (var nozzleTemplate in template.RocketNozzles)
        {
            part.Modules.Add<RocketNozzle>(nozzleTemplate.Create(part));
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override void CreateStates(out RocketNozzleState state, out RocketNozzleFxState fxState)
    {
        // An out parameter must be assigned before it can be passed by ref, even though ResetState
        // overwrites it.
        state = RocketNozzleState.Zero;
        ResetState(ref state);

        // When no plume resolves, VolumetricExhaust stays null and MinGasVisibilityDensity keeps
        // its current value.
        fxState = RocketNozzleFxState.Empty;
        fxState.ExhaustLight = ExhaustLight;
        fxState.SoundEvent = SoundEvent;

        var volumetricExhaust = EffectiveVolumetricExhaust;
        if (volumetricExhaust is not null)
        {
            fxState.VolumetricExhaust = new VolumetricExhaustInstance(volumetricExhaust);
            RecomputeGasVisibilityDensity(fxState.VolumetricExhaust);
        }

        // A missing or invalid trail leaves PlumeTrailEmitter null.
        if (EffectivePlumeTrail?.IsValid() ?? false)
            fxState.PlumeTrailEmitter = new PlumeTrailEmitterState();
    }

    /// <summary>
    /// Computes the minimum exhaust density at which the plume becomes visible across the nozzle exit
    /// diameter, taking the lower of the emission-based and the scattering-based threshold.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void RecomputeGasVisibilityDensity(in VolumetricExhaustInstance inVolumetricExhaust)
    {
        // With no template, infinity makes UpdatePlumeData emit a zero plume.
        if (inVolumetricExhaust is not { Template: { } volumetricExhaust })
        {
            MinGasVisibilityDensity = float.PositiveInfinity;
            return;
        }

        const double threshold = 1e-4d;
        double diameter = FxExitRadius * 2d;

        // Density at which the emitted light across the exit diameter reaches the threshold.
        double emissionMin = threshold / (volumetricExhaust.Emission.Brightness.Value * diameter);

        // Density at which the light scattered across the exit diameter reaches the threshold.
        double scatteringMin = -double.Log(1d - threshold / double.Max(volumetricExhaust.Absorption.ScatteringBrightness.Value, 1d))
                             / (diameter * volumetricExhaust.Absorption.Density.Value);

        MinGasVisibilityDensity = (float)double.Min(scatteringMin, emissionMin);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ResetState(ref RocketNozzleState state)
    {
        // Part transforms are packed from double to float for the state vectors.
        var matrixAsmb2VehicleAsmb = float4x4.Pack(Parent.MatrixAsmb2VehicleAsmb);
        var asmb2VehicleAsmb = floatQuat.Pack(Parent.Asmb2VehicleAsmb);

        state = RocketNozzleState.Zero;
        state.ThrustLocationVehicleAsmb = Float3Ex.Transform(LocationAsmb, matrixAsmb2VehicleAsmb);
        // Thrust acts opposite to the exhaust, while the effects direction follows the exhaust, so
        // only thrust is negated.
        state.ThrustDirectionVehicleAsmb = Float3Ex.Transform(-ExhaustDirectionAsmb, asmb2VehicleAsmb);
        state.FxExhaustLocationVehicleAsmb = Float3Ex.Transform(FxLocationAsmb, matrixAsmb2VehicleAsmb);
        state.FxExhaustDirectionVehicleAsmb = Float3Ex.Transform(FxExhaustDirectionAsmb, asmb2VehicleAsmb);
    }

    public void UpdateState(
        in RocketCoreState coreState,
        doubleQuat? inGimbal2Asmb,
        float ambientPressure,
        ref RocketNozzleState state)
    {
        var matrixAsmb2VehicleAsmb = float4x4.Pack(Parent.MatrixAsmb2VehicleAsmb);
        var asmb2VehicleAsmb = floatQuat.Pack(Parent.Asmb2VehicleAsmb);

        var conditions = ComputeConditions(coreState.Conditions.Gas, coreState.Conditions.Exit);
        var rocketPerformance = ComputePerformance(conditions, ambientPressure).GetRocketPerformance();

        // Thrust fraction is a raw measure of how fully-throttled the Core is.
        state.ThrustFraction = Math.Clamp(coreState.Conditions.Core.Pressure / Rocket.Core.MaxChamberPressure, 0.0f, 1.0f);
        state.ThrustTime = coreState.GetActualThrustTime();

        state.Performance = rocketPerformance;
        state.ActivatedThisFrame = coreState.ActivatedThisFrame;
        state.DeactivatedThisFrame = coreState.DeactivatedThisFrame;

        if (Parent.GimbalAsmb is { } gimbal1 && inGimbal2Asmb is { } gimbal2Asmb)
        {
            // Rotate the nozzle about the gimbal origin by the gimbal's deflection.
            var gimbalOriginAsmb = float3.Pack(gimbal1.PositionAsmb);
            // Conjugating by the rest orientation turns the gimbal-frame deflection into a
            // rotation in assembly space.
            var gimbalDelta = gimbal1.Gimbal2Asmb * gimbal2Asmb * QuaternionEx.Inverse(gimbal1.Gimbal2Asmb);
            var gimbalDeltaAsmb = floatQuat.Pack(gimbalDelta);
            // Subtracting the origin, rotating and adding it back rotates about the pivot rather
            // than the assembly origin.
            var rotatedLocationAsmb =
                Float3Ex.Transform(LocationAsmb - gimbalOriginAsmb, gimbalDeltaAsmb) + gimbalOriginAsmb;
            var rotatedExhaustDirectionAsmb = -Float3Ex.Transform(ExhaustDirectionAsmb, gimbalDeltaAsmb);
            var rotatedFxLocationAsmb =
                Float3Ex.Transform(FxLocationAsmb - gimbalOriginAsmb, gimbalDeltaAsmb) + gimbalOriginAsmb;
            var rotatedFxExhaustDirectionAsmb = Float3Ex.Transform(FxExhaustDirectionAsmb, gimbalDeltaAsmb);
            state.ThrustLocationVehicleAsmb = Float3Ex.Transform(rotatedLocationAsmb, matrixAsmb2VehicleAsmb);
            state.ThrustDirectionVehicleAsmb = Float3Ex.Transform(rotatedExhaustDirectionAsmb, asmb2VehicleAsmb);
            state.FxExhaustLocationVehicleAsmb = Float3Ex.Transform(rotatedFxLocationAsmb, matrixAsmb2VehicleAsmb);
            state.FxExhaustDirectionVehicleAsmb = Float3Ex.Transform(rotatedFxExhaustDirectionAsmb, asmb2VehicleAsmb);
        }
        else
        {
            state.ThrustLocationVehicleAsmb = Float3Ex.Transform(LocationAsmb, matrixAsmb2VehicleAsmb);
            state.ThrustDirectionVehicleAsmb = Float3Ex.Transform(-ExhaustDirectionAsmb, asmb2VehicleAsmb);
            state.FxExhaustLocationVehicleAsmb = Float3Ex.Transform(FxLocationAsmb, matrixAsmb2VehicleAsmb);
            state.FxExhaustDirectionVehicleAsmb = Float3Ex.Transform(FxExhaustDirectionAsmb, asmb2VehicleAsmb);
        }
    }

    /// <summary>
    /// Populate the per-frame plume data record consumed by the exhaust shader.
    /// </summary>
    public void UpdatePlumeData(in RocketCoreState coreState, ref RocketNozzleState state, float ambientPressure)
    {
        // Throttle 0 yields zero exit pressure; returning here also avoids the divisions below
        // when the visibility threshold is infinite.
        if (coreState.Conditions.Exit.Pressure <= 0f || MathEx.IsNaNOrInf(MinGasVisibilityDensity))
        {
            state.PlumeData = PlumeData.Zero;
            return;
        }

        var nozzleConditions = ComputeConditions(coreState.Conditions.Gas, coreState.Conditions.Exit);
        var performance = ComputePerformance(nozzleConditions, ambientPressure);
        var exitRadius = FxExitRadius;

        var gas = nozzleConditions.Gas;
        var exhaustSpeedOfSound = gas.ComputeSpeedOfSound(performance.Exhaust.Temperature);
        // Flooring at 1.05 × the speed of sound keeps the Mach number at least 1.05, so the
        // supersonic relations below stay defined.
        var actualExhaustVelocity = float.Max(performance.ActualExhaustVelocity, exhaustSpeedOfSound * 1.05f);
        var exhaustDensity = performance.Exhaust.ComputeDensity(gas);
        var exhaustMach = actualExhaustVelocity / exhaustSpeedOfSound;
        // A vacuum ambient is clamped to 1e-4 to avoid dividing by zero; the ratios then become
        // very large.
        var ambientPressureClamped = float.Max(ambientPressure, 1e-4f);
        var nozzlePressureRatio = nozzleConditions.Stagnation.Pressure / ambientPressureClamped;
        var jetExpansionRatio = performance.Exhaust.Pressure / ambientPressureClamped;

        var pressureRatioOverExitInv = 1f / jetExpansionRatio;
        // Example: an expansion ratio of 4 with gamma 1.25 gives 4^0.8 ≈ 3.03, and its square root
        // ≈ 1.74, so the radius is 1.74 × the exit radius.
        var pressureRatio = MathF.Pow(jetExpansionRatio, 1f / nozzleConditions.Gas.Gamma);
        var areaRatio = MathF.Sqrt(pressureRatio);
        var configuredInertiaRadius = exitRadius * areaRatio;

        // Expansion angle in radians, capped at 80 degrees.
        var density = exhaustDensity;
        // 1.3962634 rad is 80°.
        var expansionAngle = MathF.Min(gas.ComputeSupersonicExpansionPressureAngle(pressureRatioOverExitInv, exhaustMach), 1.3962634f);
        // The floor at 1.05² also covers a negative bracket when stagnation pressure is below
        // ambient.
        var pressureBasedFullyExpandedMach = MathF.Sqrt(float.Max(2.0f / (nozzleConditions.Gas.Gamma - 1.0f) * (float.Pow(nozzlePressureRatio, (nozzleConditions.Gas.Gamma - 1.0f) / nozzleConditions.Gas.Gamma) - 1.0f), 1.05f * 1.05f));

        float generalizedFlowMach;
        // Taking the reciprocal when needed keeps the pressure-ratio argument at or below 1.
        if (pressureRatioOverExitInv <= 1.0f)
        {
            generalizedFlowMach = gas.ComputeSupersonicExpansionPressureMach(pressureRatioOverExitInv, exhaustMach);
        }
        else
        {
            generalizedFlowMach = gas.ComputeSupersonicExpansionPressureMach(1.0f / pressureRatioOverExitInv, exhaustMach);
        }
        var areaRatioAtGeneralizedFlowMach = RocketDesign.ComputeAreaRatioFromMachNumber(generalizedFlowMach, nozzleConditions.Gas.Gamma);

        // Blend the exhaust velocity toward the throat velocity ratio as the jet departs from full expansion;
        // the blend is halved when the jet is underexpanded.
        var throatVelocityRatio = ((gas.Gamma - 1.0f) * exhaustMach * exhaustMach + 2.0f) / ((gas.Gamma + 1.0f) * exhaustMach * exhaustMach);
        var overexpansionIndicator =
            MathF.Min(jetExpansionRatio, 1.0f / jetExpansionRatio); // 1 at full expansion, falls toward 0 in either direction
        var constrictionDelta =
            Math.Clamp(1.0f - overexpansionIndicator, 0f, 1.0f); // ramp 0 → 1 as jetexp moves away from 1× in either direction
        // Example: a ratio of 0.5 or 2 gives a delta of 0.5, and the underexpanded ratio of 2
        // drops to 0.25.
        if (jetExpansionRatio > 1.0f)
        {
            constrictionDelta *= 0.5f;
        }

        var constrictedExhaustVelocity = MathEx.Lerp(actualExhaustVelocity, actualExhaustVelocity * throatVelocityRatio, constrictionDelta);

        state.PlumeData = new PlumeData
        {
            Gas = coreState.Conditions.Gas,
            Exhaust = performance.Exhaust,
            ApparentExhaustVelocity = constrictedExhaustVelocity,
            NozzleExitRadius = exitRadius,
            NozzlePressureRatio = nozzlePressureRatio,
            JetExpansionRatio = jetExpansionRatio,
            ExpansionAngle = expansionAngle,
            ExpansionRadius = configuredInertiaRadius,
            Density = density,
            DensityThreshold = MinGasVisibilityDensity,
            MachNumber = exhaustMach,
            MachAngle = coreState.Conditions.Gas.ComputePrandtlMeyer(exhaustMach),
            FullyExpandedMach = pressureBasedFullyExpandedMach,
            DesignMach = ComputeDesignMach(nozzleConditions.Gas),
            MachDiskAreaRatio = (float)areaRatioAtGeneralizedFlowMach,
            ExhaustTemperature = performance.Exhaust.Temperature,
            ThroatRadius = MathF.Sqrt(ThroatArea / float.Pi),
            ThroatDensity = nozzleConditions.Inlet.ComputeDensity(gas),
            InletTemperature = nozzleConditions.Inlet.Temperature,
        };
    }

}

/// <summary>
/// Per-nozzle sim state; the average and duty-cycle fields hold running sums until FinalizeStepData
/// divides them.
/// </summary>
public struct RocketNozzleState
{
    public required RocketPerformance Performance;
    public required float3 ThrustLocationVehicleAsmb;
    public required float3 ThrustDirectionVehicleAsmb;
    public required float3 FxExhaustLocationVehicleAsmb;
    public required float3 FxExhaustDirectionVehicleAsmb;
    public required float ThrustFraction;
    public required double ThrustTime;
    public required float AverageThrustFraction;
    public required float DutyCycle;
    public required bool ActivatedThisFrame;
    public required bool DeactivatedThisFrame;
    public PlumeData PlumeData;

    /// <summary>
    /// Continue to accumulate average throttle data. At the end of the time step, make sure to
    /// call <c>FinalizeStepData()</c> to give physically accurate statistics data!
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void AccumulateStepData(float dt)
    {
        // Example: 0.02 s at full thrust then 0.02 s at zero, finalized with dt 0.04, gives an
        // average of 0.5 and a duty cycle of 0.5.
        AverageThrustFraction += dt * ThrustFraction;
        if (ThrustFraction > 0)
        {
            DutyCycle += dt;
        }
    }

    /// <summary>
    /// Finalize all timestep-dependent variables, such as fractional duty cycle
    /// and average throttle. Do not call this again for the current simulation step.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void FinalizeStepData(float dt)
    {
        // dt must be the total of the accumulated sub-steps; a zero dt gives NaN or infinity, and
        // a second call divides again.
        AverageThrustFraction /= dt;
        DutyCycle /= dt;
    }

    /// <summary>
    /// Clear cumulative statistics.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ClearStatistics()
    {
        AverageThrustFraction = 0f;
        DutyCycle = 0f;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ClearAll()
    {
        this = RocketNozzleState.Zero;
    }

    public static readonly RocketNozzleState Zero = new()
    {
        Performance = RocketPerformance.Zero,
        ThrustLocationVehicleAsmb = float3.Zero,
        ThrustDirectionVehicleAsmb = float3.Zero,
        FxExhaustLocationVehicleAsmb = float3.Zero,
        FxExhaustDirectionVehicleAsmb = float3.Zero,
        ThrustFraction = 0f,
        ThrustTime = 0.0,
        AverageThrustFraction = 0.0f,
        DutyCycle = 0.0f,
        PlumeData = PlumeData.Zero,
        ActivatedThisFrame = false,
        DeactivatedThisFrame = false,
    };

    /// <summary>
    /// <para>
    /// Updates the state of an exhaust instance and, when it is to be drawn,
    /// adds it to the <paramref name="renderer"/>.
    /// </para>
    /// </summary>
    public readonly void AddExhaustInstance(
        Vehicle vehicle,
        Camera camera,
        VolumetricExhaustRenderer renderer,
        VolumetricExhaustInstance exhaust,
        double simulationDeltaTime,
        float thrustFraction,
        bool isActive)
    {
        // A false return from the instance skips drawing for this frame.
        if (!exhaust.UpdateState(Universe.GetElapsedSeconds(), isActive, simulationDeltaTime, PlumeData))
            return;

        // Transform all relevant variables from local space (fixed) to camera space (moving)
        var originPositionCameraEgo = camera.GetPositionEgo(vehicle);

        var positionVehicleAsmb = vehicle.PosAsmbToBody(FxExhaustLocationVehicleAsmb); // meters
        var positionCameraEgo =
            originPositionCameraEgo + Double3Ex.Transform(positionVehicleAsmb, vehicle.Body2Cce); // meters
        // NormalizeOrZero keeps a zero direction, as in the Zero state, from producing NaN.
        var directionCameraEgo = Double3Ex.Transform(
            Double3Ex.NormalizeOrZero((double3)FxExhaustDirectionVehicleAsmb),
            vehicle.Body2Cce); // unit vec

        renderer.AddInstance(float3.Pack(positionCameraEgo), float3.Pack(directionCameraEgo), exhaust, thrustFraction);
    }

    /// <summary>
    /// For testing and debugging only.
    /// </summary>
    public readonly void DrawStateInfo()
    {
        // One buffer serves both builders; sb is rebuilt before the second use, which overwrites
        // the first text.
        Span<char> buf = stackalloc char[128];

        ImGuiHelper.BeginColumns(2);
        {
            var sb = new Core.SpanBuilder(buf);
            ForceReference.ToNearest(Performance.TotalThrust, ref sb);
            ImGuiHelper.Draw2ColumnTextWidget("Thrust"u8, sb);

            // Dividing by standard gravity, 9.80665 m/s², converts exhaust velocity to specific
            // impulse; 3000 m/s shows as 305.92 s.
            ImGuiHelper.Draw2ColumnTextWidget("Specific Impulse"u8,
                $"{Performance.EffectiveExhaustVelocity / Constants.STANDARD_GRAVITY:F2} s");

            sb = new Core.SpanBuilder(buf);
            MassRateReference.ToNearest(Performance.MassFlowRate, ref sb);
            ImGuiHelper.Draw2ColumnTextWidget("Mass Flow Rate"u8, sb);
        }
        ImGuiHelper.EndColumns();
    }
}

public struct RocketNozzleFxState
{
    public static readonly RocketNozzleFxState Empty;

    public required bool ExhaustLight;
    public required IChannel SoundChannel;

    /// <summary>
    /// The configured event used for this nozzle.
    /// </summary>
    public required SoundEvent SoundEvent;

    /// <summary>
    /// Cross-frame state for the volumetric exhaust instance.
    /// </summary>
    public required VolumetricExhaustInstance VolumetricExhaust;

    /// <summary>Cross-frame state for per-engine plume-trail emission. Null for nozzles
    /// without a valid <see cref="PlumeTrailReference"/>.</summary>
    public required PlumeTrailEmitterState PlumeTrailEmitter;

    /// <summary>Fractional active-time accumulator for rocket nozzle exterior light animation.</summary>
    public required RocketActiveTimeRecord LightAnimation;

    /// <summary>
    /// Built in the static constructor because every member is required; all reference members
    /// start null.
    /// </summary>
    static RocketNozzleFxState()
    {
        Empty = new RocketNozzleFxState
        {
            ExhaustLight = false,
            SoundChannel = null,
            SoundEvent = null,
            VolumetricExhaust = null,
            PlumeTrailEmitter = null,
            LightAnimation = default,
        };
    }
}
