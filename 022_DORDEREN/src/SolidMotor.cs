using System.Numerics;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Ellatix.ImGuiApi;
using DORDEREN.Rendering;

namespace DORDEREN;

public partial class SolidMotor : RocketCore
{
    /// <summary>
    /// GetSaveData compares this by reference with Reaction, so the reaction id is saved only when
    /// a different instance has been configured.
    /// </summary>
    public FixedReaction AuthoredReaction = null!;
    public required FixedReactionTable Lut;
    public required float ThermalEfficiency;
    public required BurnRateLaw BurnRate;
    /// <summary>
    /// GetSaveData compares this by reference with the library default, so only a different
    /// geometry instance gets its id saved.
    /// </summary>
    public GrainGeometry DefaultGeometry = GrainGeometryLibrary.Default;
    public required Solid Propellant;
    /// <summary>
    /// Keeps the authored pressure 2% above the ignition threshold and under the stability limit.
    /// Math.Clamp throws if MinimumBurnPressure * 1.02 exceeds MaxStablePressure.
    /// </summary>
    public float DefaultChamberPressure => Math.Clamp(AuthoredChamberPressure, MinimumBurnPressure * BOUND_PRESSURE_MARGIN, MaxStablePressure);
    public required float AuthoredChamberPressure;

    public float MinimumBurnPressure => ((FixedReaction)Reaction).MinimumBurnPressure;
    public float MaxStablePressure => ((FixedReaction)Reaction).MaxStablePressure;
    /// <summary>
    /// Once ResizeNozzles has set a positive peak pressure, it wins over the clamped authored
    /// value.
    /// </summary>
    public override float MaxChamberPressure => PeakChamberPressure > 0f ? PeakChamberPressure : DefaultChamberPressure;
    /// <summary>
    /// The same half-threshold is the running quench floor, the unburnable-pocket floor and the
    /// valley bound in ResizeNozzles.
    /// </summary>
    public const float QUENCH_PRESSURE_FRACTION = 0.5f;
    // Tolerance applied to bound predictions. The bounds are predicted combustion pressures at constant area ratio, derived
    // by closed-form LUT inversion without running the throat gate. Small numerical disagreements with the
    // throat-gated steady-state solver would otherwise reject a just-feasible area ratio and crush the design slider
    // to its minimum. A 2% pad preserves conservative safety for ratios that truly overpredict pressure while
    // accepting ratios whose true gate-limited pressures land a hair above the prediction.
    private const float BOUND_PRESSURE_MARGIN = 1.02f;

    public SolidMotor(string templateId) : base(templateId)
    {
    }

    /// <summary>
    /// Starts as Unresolved, which is invalid, so every stack-dependent method returns zero or
    /// false until a real stack is assigned.
    /// </summary>
    public SolidMotorStack Stack = SolidMotorStack.Unresolved;
    public SolidGrainSegment[] FeedSegments = [];

    protected override void BindFeedPoints(Part fullPart)
    {
        var resolved = FindResolvedFeeds(fullPart);
        // Leaves the previous segment and connector bindings untouched.
        if (resolved == null)
            return;

        List<SolidGrainSegment>? segments = null;
        foreach (var (containerRef, positionRef) in resolved.Containers)
        {
            (segments ??= []).Add(FindFeedContainer<SolidGrainSegment>(fullPart, containerRef, positionRef));
        }

        // No containers means the list was never created, so this becomes an empty array rather
        // than null.
        FeedSegments = segments == null ? [] : [.. segments];
        FeedConnectors = BindFeedConnectors(fullPart, resolved);
    }

    public void ConfigureFor(FixedReaction reaction)
    {
        // All checks run before any field is assigned, so a rejected reaction leaves the motor
        // configured as before.
        if (reaction.Category != ReactionCategory.Solid)
            throw new Exception($"Solid motor {TemplateId} requires a solid reaction; got {reaction.Id}");
        if (reaction.BurnRate is not { } burnRate)
            throw new Exception($"Solid reaction {reaction.Id} driving motor {TemplateId} has no burn rate law");
        if (reaction.ReactantPhases is not [Solid propellant])
            throw new Exception($"Solid reaction {reaction.Id} driving motor {TemplateId} must have exactly one solid reactant");

        Reaction = reaction;
        Lut = reaction.Lut;
        BurnRate = burnRate;
        Propellant = propellant;
    }

    public override bool ComputePropellantAvailable(ReadOnlySpan<MoleState> moleStates, bool isBurning)
    {
        if (!Stack.IsValid)
            return false;

        // If all the grain is unburnable, the motor cannot fire.
        var hasBurnableGrain = false;
        foreach (var segment in Stack.Segments)
        {
            if (segment.Grain is { } grain && moleStates[grain.StatesIdx].Mass > segment.UnburnableGrainMass)
            {
                hasBurnableGrain = true;
                break;
            }
        }

        // A motor is only ignitable while some segment holds more than its unburnable pocket.
        if (!hasBurnableGrain)
            return false;

        // Extinguished motor: don't ignite into a deflagration the motor cannot sustain.
        return isBurning || ComputeEquilibriumPressure(moleStates) >= MinimumBurnPressure;
    }

    // Full-throat equilibrium pressure: chamber pressure the motor settles to if the valve
    // were wide open. Used only for the relight criterion once the motor has quenched.
    private float ComputeEquilibriumPressure(ReadOnlySpan<MoleState> moleStates) =>
        SolveConditionsForArea(ComputeBurningArea(moleStates), MinimumBurnPressure).Core.Pressure;

    /// <summary>
    /// Ignition needs the full MinimumBurnPressure, while a running motor only quenches below half
    /// of it. The gap gives hysteresis so the motor doesn't flicker at the threshold.
    /// </summary>
    public override void UpdateState(double dt, ref RocketCoreState state, RocketCoreCommand command,
        ReadOnlySpan<MoleState> moleStates)
    {
        var isBurning = state.Throttle > 0f;
        // With no owning vehicle or an uncontrollable one, an active controller ignites without
        // any command.
        var passthrough = !(Parent.FullPart.Tree.OwningVehicle?.IsControllable ?? false);
        var willBeBurning = state.IsPropellantAvailable && (isBurning
                                                            || (Controller.IsActive
                                                                && (command.IsNonzero() || passthrough)));

        // Without the exhausted-grain cutoff, the pressure-target proportional term collapses the
        // feedback poles to zero as grain vanishes and the solver hangs until the fade floors out.
        var grainMass = 0f;
        var conditions = RocketCoreConditions.Zero;
        if (willBeBurning)
        {
            grainMass = MathF.Max(ComputeGrainMass(moleStates) - UnburnableGrainMass, 0f);
            // The last frame's pressure is the warm start, so the eight-iteration solver only has
            // to track a small change.
            conditions = SolveConditions(moleStates, state.Conditions.Core.Pressure);
            var extinguishPressure = isBurning ? MinimumBurnPressure * QUENCH_PRESSURE_FRACTION : MinimumBurnPressure;
            // Cut off when this frame would eat the rest, or when 0.01% of the initial burnable
            // mass is left. For example, 1000 kg initially leaves a 0.1 kg floor.
            if (grainMass <= MathF.Max(state.MassFlowRate * (float)dt,
                    InitialBurnableGrainMass * SPENT_GRAIN_FRACTION) || conditions.Core.Pressure < extinguishPressure)
            {
                willBeBurning = false;
                conditions = RocketCoreConditions.Zero;
            }
        }

        // These flags are true only on the frame where the burning state flips.
        state.ActivatedThisFrame = !isBurning && willBeBurning;
        state.DeactivatedThisFrame = isBurning && !willBeBurning;
        state.Throttle = willBeBurning ? 1.0f : 0.0f;
        state.MinThrustTimeRemaining = 0;
        state.Conditions = conditions;

        if (!willBeBurning)
        {
            state.ThrustTimeRemaining = 0;
        }
        else
        {
            // A mass flow under 1e-6 kg/s counts as an unlimited burn time instead of dividing by
            // almost zero.
            state.ThrustTimeRemaining = state.MassFlowRate > 0.000001f ? grainMass / state.MassFlowRate : double.MaxValue;
        }
    }

    // Returns conditions for a part according to its desired throttle
    public override RocketCoreConditions ComputeConditions(float throttle)
    {
        // Any positive throttle gives full conditions; a solid motor can't be throttled.
        if (throttle <= 0f)
            return RocketCoreConditions.Zero;

        // Uses live grain mass when a tree with mole states exists, otherwise falls back to LUT
        // conditions at the default pressure.
        if (Stack.IsValid && Parent.FullPart.Tree is { Moles: { } moles })
        {
            return SolveConditions(moles.States, DefaultChamberPressure);
        }

        return ComputeConditionsAtPressure(DefaultChamberPressure);
    }

    // Design-spec/design-stat conditions regardless of whether the motor is burning:
    // pellet burn area at zero recession, solved at its current nozzles.
    public override RocketCoreConditions ComputeDesignConditions()
    {
        if (!Stack.IsValid)
            return ComputeConditionsAtPressure(DefaultChamberPressure);

        var burnArea = 0f;
        foreach (var segment in Stack.Segments)
            burnArea += segment.ComputeBurningAreaAtDepth(0f);
        return SolveConditionsForArea(burnArea, DefaultChamberPressure);
    }

    // Grain configuration burns the port out: peak burning area across the fuel-fraction
    // grid, maximized per sample across the stack.
    public float ComputePeakBurningArea()
    {
        var maxPortRadius = 0f;
        foreach (var segment in Stack.Segments)
            maxPortRadius = MathF.Max(maxPortRadius, segment.Geometry.Lut.MaxDepth * segment.CasingInnerRadius);

        if (maxPortRadius <= 0f)
            return 0f;

        var peak = 0f;
        const int samples = 127;
        // There are 128 samples over 127 intervals, so the samples hit both depth 0 and
        // maxPortRadius exactly.
        for (var sample = 0; sample < 128; sample++)
        {
            // Depth is taken from the deepest segment, so shallower segments are probed past their
            // own burnout.
            var ballisticX = maxPortRadius * sample / samples;
            var sampleArea = 0f;
            foreach (var segment in Stack.Segments)
                sampleArea += (segment.ComputeBurningAreaAtDepth(ballisticX));
             peak = MathF.Max(peak, sampleArea);
        }

        return peak;
    }

    // Total sizing area summed across every nozzle that draws from this motor.
    public string ResizeNozzles()
    {
        var peakBurningArea = ComputePeakBurningArea();
        // Returns an error string on failure and null on success.
        if (peakBurningArea <= 0f)
            return "No burnable grain";

        if (Rocket.Nozzles.Length == 0)
            return "No nozzle";

        var totalSizingArea = 0f;
        foreach (var nozzle in Rocket.Nozzles)
            totalSizingArea += ((SolidMotorNozzle)nozzle).ThroatSizingArea;

        // With constant throat, burning area regresses with propellant consumption — so throat area is the primary design
        // lever, and the motor's operating pressure is the consequence. The predicted pressure at the peak burning area
        // across the fuel fraction grid is the post-resize peak chamber pressure (model peak for display), so we don't need
        // to hit this predicted chamber pressure exactly — we sit on the choked flow gate debouncing a solution until we
        // fail to settle.

        var ignitionBurningArea = 0f;
        foreach (var segment in Stack.Segments)
            ignitionBurningArea += segment.ComputeBurningAreaAtDepth(0f);
        var ignitionBurningFlowCoeff = ComputeTotalThroatArea(ignitionBurningArea, MinimumBurnPressure * BOUND_PRESSURE_MARGIN, totalSizingArea);
        var valleyBurningFlowCoeff =
            ComputeTotalThroatArea(ComputeValleyBurningArea(), MinimumBurnPressure * 0.5f * BOUND_PRESSURE_MARGIN, totalSizingArea);
        // Both throats keep pressure at or above their floor only at or below their own size, so
        // the smaller one satisfies both. A zero result means no constraint and becomes MaxValue
        // so it drops out. The ratio never goes below 1.2.
        var throatPeakBurningFlowCoeff = MathF.Min(
            ignitionBurningFlowCoeff > 0f ? ignitionBurningFlowCoeff : float.MaxValue,
            valleyBurningFlowCoeff > 0f ? valleyBurningFlowCoeff : float.MaxValue);
        MinAreaRatioBound = throatPeakBurningFlowCoeff < float.MaxValue ? MathF.Max(totalSizingArea / throatPeakBurningFlowCoeff, 1.2f) : 1.2f;

        var stablePressure = ComputeTotalThroatArea(peakBurningArea, MaxStablePressure, totalSizingArea);
        // Taking the max with the min bound stops Clamp from throwing when the bounds cross; the
        // pressure-floor bound then wins.
        MaxAreaRatioBound = MathF.Max(totalSizingArea / stablePressure, MinAreaRatioBound);

        // Initial/default at medium burn fraction for general resize
        var mediumBurningPressure = ComputeTotalThroatArea(peakBurningArea, DefaultChamberPressure, totalSizingArea);
        // A manual ratio is honored but still clamped to the current bounds.
        AreaRatio = Math.Clamp(ManualAreaRatio ?? totalSizingArea / mediumBurningPressure, MinAreaRatioBound, MaxAreaRatioBound);

        // So modify the area ratio to get the approx pressure in range, and then we shorten the max burning
        // area to be sure the operating pressure (valley) is above the minimum burn pressure and highest pressure
        // (also valley) is below the max stable pressure.
        foreach (var nozzle in Rocket.Nozzles)
        {
            var solidNozzle = (SolidMotorNozzle)nozzle;
            // For example, a sizing area of 0.02 m² at ratio 4 gives a 0.005 m² throat.
            solidNozzle.Config.ThroatArea = solidNozzle.ThroatSizingArea / AreaRatio;
            solidNozzle.RefreshTwoPhaseEfficiency();
        }

        // Recompute peak chamber pressure by solving the n = P / Pt * [totalArea / (Sn1 KFn Ab0)] root.
        PeakChamberPressure = MaxStablePressure * MathF.Pow(
            stablePressure / (totalSizingArea / AreaRatio),
            1f / (1f - BurnRate.Exponent));


        // Just important to set this here — when we recalc the performance, (in the picker)
        // it will recalculate these values on the nozzle on its own.
        Rocket.RefreshMaxMassFlowRate(ComputeConditionsAtPressure(PeakChamberPressure));
        return null;
    }

    // Total throat area that passes the grain's burn rate at a chamber pressure,
    // split across the nozzles by their sizing area.
    private float ComputeTotalThroatArea(float burningArea, float pressure, float totalSizingArea)
    {
        // Returns zero for no area or no pressure; ResizeNozzles reads zero as no constraint.
        if (burningArea <= 0f || pressure <= 0f)
            return 0f;

        var conditions = ComputeConditionsAtPressure(pressure);
        var burnRateKgPerS = Propellant.StorageDensity * burningArea * BurnRate.Evaluate(pressure);
        var characteristicVelocity = conditions.Gas.ComputeCharacteristicVelocity(conditions.Exit.Temperature);
        var totalThroatArea = 0f;
        foreach (var nozzle in Rocket.Nozzles)
        {
            var solidNozzle = (SolidMotorNozzle)nozzle;
            var dischargePressure = conditions.Exit.Pressure * solidNozzle.Config.FlowEfficiency;
            // The weights sum to 1, so the result is the total throat for all nozzles.
            var nozzleWeight = solidNozzle.ThroatSizingArea / totalSizingArea;
            totalThroatArea += (nozzleWeight * burnRateKgPerS * characteristicVelocity) / dischargePressure;
        }

        return totalThroatArea;
    }

    // Pressure at which the total choked-flow mass rate equals the stack-averaged burn
    // rate — every pound of grain surface must be matched by its share of the choked flow.
    public float ComputeIgnitionPressure()
    {
        var burningArea = 0f;
        foreach (var segment in Stack.Segments)
            burningArea += (segment.ComputeBurningAreaAtDepth(0f));
        // Zero recession area, warm-started at the ignition threshold.
        return SolveConditionsForArea(burningArea, MinimumBurnPressure).Core.Pressure;
    }

    public RocketCoreConditions SolveConditions(ReadOnlySpan<MoleState> moleStates, float warmStartPressure) =>
        SolveConditionsForArea(ComputeBurningArea(moleStates), warmStartPressure);

    public RocketCoreConditions SolveConditionsForArea(float burnArea, float warmStartPressure)
    {
        if (burnArea <= 0f)
            return RocketCoreConditions.Zero;

        var minPressure = MathF.Exp(Lut.LnPressure[0]);
        var maxPressure = MathF.Exp(Lut.LnPressure[^1]);
        // A nonpositive warm start falls back to the default pressure; either way it is kept
        // inside the LUT's pressure range.
        var chamberPressure = Math.Clamp(warmStartPressure > 0f ? warmStartPressure : DefaultChamberPressure,
            minPressure,
            maxPressure);

        // Throat-flow coefficient: r = a * (1e-6 * Pc)^n, so K = rho * Ab0 * a * 1e-6^n.
        var flowCoeff = Propellant.StorageDensity * burnArea * BurnRate.CoefficientMPerS
                        * MathF.Pow(1e-6f, BurnRate.Exponent);

        // The sim relies on the warm start because the controller still hasn't caught up to the grain. The editor can
        // sweep arbitrarily fast, likely moving more.
        const int maxIterations = 8;

        var conditions = ComputeConditionsAtPressure(chamberPressure);
        for (var iteration = 0; iteration < maxIterations; iteration++)
        {
            // Iteration converges on the core's computed chamber pressure. Nozzle overexpansion isn't represented here;
            // mass flow is computed at the core's chamber condition.
            var mdot = 0f;
            foreach (var nozzle in Rocket.Nozzles)
                mdot += nozzle.ComputePerformance(conditions, 0f).MassFlowRate;

            // No nozzles or no flow means no steady state, so zero conditions are returned.
            if (mdot <= 0f)
                return RocketCoreConditions.Zero;

            // Nozzle flow is proportional to Pc, so mdot/Pc is flow per pascal. Setting K·Pc^n
            // equal to (mdot/Pc)·Pc gives Pc = (K / (mdot/Pc))^(1/(1-n)).
            var targetChamberPressure = Math.Clamp(MathF.Pow(flowCoeff / (mdot / chamberPressure), 1f / (1f - BurnRate.Exponent)), minPressure, maxPressure);
            // Settled means within 0.01%. After eight unsettled passes the last iterate is
            // returned anyway.
            var settled = MathF.Abs(targetChamberPressure - chamberPressure) <= 0.0001f * chamberPressure;
            chamberPressure = targetChamberPressure;
            conditions = ComputeConditionsAtPressure(chamberPressure);
            if (settled)
                break;
        }

        return conditions;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private RocketCoreConditions ComputeConditionsAtPressure(float pressure)
    {
        Lut.Lookup(pressure, out var gas, out var conditions);
        // Applies thermal efficiency on top of the ideal LUT state.
        return CombustorConfig.ComputeConditions(gas, conditions, ThermalEfficiency);
    }

    public float ComputeGrainMass(ReadOnlySpan<MoleState> moleStates)
    {
        // This total includes the unburnable pocket; callers subtract UnburnableGrainMass
        // themselves.
        var totalMass = 0f;
        foreach (var segment in Stack.Segments)
        {
            if (segment.Grain is { } grain)
                totalMass += (moleStates[grain.StatesIdx].Mass);
        }

        return totalMass;
    }

    public float FilledFraction(ReadOnlySpan<MoleState> moleStates)
    {
        if (!Stack.IsValid)
            return 0f;

        var fullMass = InitialBurnableGrainMass;
        // Burnable fraction only. For example, 60 kg held with a 10 kg pocket and 100 kg initially
        // burnable gives 0.5.
        return fullMass <= 0f ? 0f : Math.Clamp((ComputeGrainMass(moleStates) - UnburnableGrainMass) / fullMass, 0f, 1f);
    }

    // Fill bar for dyno/readout panels; colors match the substance tooltip's base line.
    public void DrawFillBar(ReadOnlySpan<MoleState> moleStates)
    {
        // The 128-char stack buffer holds the formatted mass label.
        Span<char> buffer = stackalloc char[128];
        var builder = new Core.SpanBuilder(buffer);
        MassReference.ToNearest(ComputeGrainMass(moleStates), ref builder, 1);

        ImGuiHelper.ColoredFillBar(FilledFraction(moleStates), Propellant.Substance.UiColor, Propellant.Name.AsSpan(), builder);
        SubstanceLibrary.DrawSubstanceTooltip(Propellant.Substance);
    }

    // Segment grains off the bore wall until the throat is starved. Each segment already
    // knows its casing-inner radius, so the LUT depth maps to a physical pocket radius and
    // the unburnable mass comes from the LUT's own burned-fraction axis.
    public void RefreshUnburnableGrain()
    {
        // Totals reset first, so a stack without depth leaves both at zero.
        UnburnableGrainMass = 0f;
        InitialBurnableGrainMass = 0f;

        var maxPortRadius = 0f;
        foreach (var segment in Stack.Segments)
            maxPortRadius = MathF.Max(maxPortRadius, segment.Geometry.Lut.MaxDepth * segment.CasingInnerRadius);

        if (maxPortRadius <= 0f)
            return;

        var pressureFloor = MinimumBurnPressure * QUENCH_PRESSURE_FRACTION;
        const int pressureSamples = 256;
        var step = maxPortRadius / (pressureSamples - 1);
        // If pressure never falls below the floor, the pocket spans the full depth.
        var pocketRadius = maxPortRadius;
        var previousRadius = 0f;
        var burnArea = 0f;
        foreach (var segment in Stack.Segments)
            burnArea += segment.ComputeBurningAreaAtDepth(0f);
        // Each depth warm-starts from the previous solve so the pressure can be followed across
        // the sweep.
        var previousPressure = SolveConditionsForArea(burnArea, MaxChamberPressure).Core.Pressure;
        for (var i = 1; i < pressureSamples; i++)
        {
            var radius = step * i;
            var area = 0f;
            foreach (var segment in Stack.Segments)
                area += segment.ComputeBurningAreaAtDepth(radius);

            var pressure = SolveConditionsForArea(area, previousPressure).Core.Pressure;
            if (pressure < pressureFloor)
            {
                // pressure strictly < pressureFloor and previousPressure >= pressureFloor (loop invariant),
                // so (previousPressure - pressureFloor) + (previousPressure - pressure) > 0; the clamp handles
                // any float rounding edge. delta also > 0 (radius > previousRadius), so pocketRadius is in
                // [previousRadius, radius].
                var delta = previousPressure - pressure;
                // For example, with previous 1.2 MPa, current 0.8 MPa and floor 1.0 MPa, the
                // fraction is 0.5, so the pocket sits halfway between the two radii.
                var floorFraction = delta > 0f
                    ? MathF.Min(MathF.Max((previousPressure - pressureFloor) / delta, 0f), 1f)
                    : 0f;
                pocketRadius = previousRadius + floorFraction * (radius - previousRadius);
                break;
            }

            previousRadius = radius;
            previousPressure = pressure;
        }

        foreach (var segment in Stack.Segments)
        {
            segment.UnburnableGrainMass = segment.ComputeGrainMassAtDepth(pocketRadius);
            UnburnableGrainMass += segment.UnburnableGrainMass;
            InitialBurnableGrainMass += segment.InitialGrainMass - segment.UnburnableGrainMass;
        }
    }

    public float ComputeBurningArea(ReadOnlySpan<MoleState> moleStates)
    {
        var areaSum = 0f;
        foreach (var segment in Stack.Segments)
        {
            if (segment.Grain is { } grain)
                areaSum += segment.ComputeBurningArea(moleStates[grain.StatesIdx].Mass);
        }
        return areaSum;
    }

    public override void ConsumePropellant(Span<MoleState> moleStates, float mass)
    {
        var totalArea = ComputeBurningArea(moleStates);

        // With no burning surface, nothing is consumed.
        if (totalArea <= 0f)
            return;

        // Make sure we consume propellant in proportion to the burning area of each grain segment
        foreach (var segment in Stack.Segments)
        {
            if (segment.Grain is not { } grain)
                continue;

            ref var state = ref moleStates[grain.StatesIdx];
            // Shares sum to 1. For example, areas of 3 and 1 m² split 2 kg into 1.5 and 0.5 kg.
            var proportion = segment.ComputeBurningArea(state.Mass) / totalArea;
            grain.ConsumeStored(ref state, mass * proportion);
        }
    }

    public override bool TryPrepareDrain(CoreDrainState slot, in DrainContext ctx) => true;

    public override bool TryAccumulateDrain(CoreDrainState slot, in DrainContext ctx)
    {
        var totalBurnableMass = 0f;
        foreach (var segment in Stack.Segments)
        {
            // Only segments on attached parts count, and only mass above each pocket.
            if (segment.Grain is { } grain && ctx.Attached.Contains(segment.Parent.FullPart))
                totalBurnableMass += MathF.Max(0f, ctx.SimMoleMass[grain.StatesIdx] - segment.UnburnableGrainMass);
        }

        if (totalBurnableMass <= float.Epsilon)
            return false;

        // Split the drain across attached segments by their remaining burnable mass.
        foreach (var segment in Stack.Segments)
        {
            if (segment.Grain is not { } grain || !ctx.Attached.Contains(segment.Parent.FullPart))
                continue;

            var burnableMass = MathF.Max(0f, ctx.SimMoleMass[grain.StatesIdx] - segment.UnburnableGrainMass);
            if (burnableMass <= 0f)
                continue;

            // Index and rate are appended together so the two lists stay parallel. Segments with
            // nothing burnable add no zero-rate entry.
            ctx.PendingMoleIdx.Add(grain.StatesIdx);
            // For example, 30 and 10 kg burnable at 4 kg/s drain at 3 and 1 kg/s.
            ctx.PendingRate.Add(slot.MassFlowRate * (burnableMass / totalBurnableMass));
        }

        return true;
    }

    public override ModuleBase.SaveDataBase GetSaveData(ref uint localRunningId, ModuleStateList states)
    {
        var authoredGrain = !ReferenceEquals(DefaultGeometry, GrainGeometryLibrary.Default);
        var authoredReaction = !ReferenceEquals(Reaction, AuthoredReaction);
        if (ManualAreaRatio == null && !authoredGrain && !authoredReaction)
            return null!;

        return new SaveData
        {
            LocalInstanceId = localRunningId++,
            InstanceOf = TemplateId,
            AreaRatio = ManualAreaRatio ?? float.NaN,
            DefaultGrain = authoredGrain ? DefaultGeometry.Id : "",
            Reaction = authoredReaction ? Reaction.Id : ""
        };
    }

    public float? ManualAreaRatio;
    public float MinAreaRatioBound;
    public float MaxAreaRatioBound;
    public float AreaRatio;
    public float UnburnableGrainMass;
    public float InitialBurnableGrainMass;
    private const float SPENT_GRAIN_FRACTION = 0.0001f;

    public float PeakChamberPressure;

    [XmlType("SolidMotorData")]
    public class SaveData : ModuleBase.SaveDataBase
    {
        [XmlAttribute("AreaRatio")]
        public float AreaRatio = float.NaN;
        [XmlAttribute("DefaultGrain")]
        public string DefaultGrain = "";
        [XmlAttribute("Reaction")]
        public string Reaction = "";

        public bool ShouldSerializeAreaRatio() => !float.IsNaN(AreaRatio);
        public bool ShouldSerializeDefaultGrain() => DefaultGrain.Length > 0;
        public bool ShouldSerializeReaction() => Reaction.Length > 0;

        public override void OnDataLoad(Mod mod)
        {
        }
    }

    public override void ApplySaveData(ModuleBase.SaveDataBase saveDataBase, ModuleStateList states)
    {
        var data = (SaveData)saveDataBase;
        // A NaN ratio restores automatic sizing.
        ManualAreaRatio = float.IsNaN(data.AreaRatio) ? null : data.AreaRatio;
        // Unknown grain ids are ignored and the current geometry is kept.
        if (data.DefaultGrain.Length > 0 && GrainGeometryLibrary.TryGet(KeyHash.Make(data.DefaultGrain))
                is { } grain)
            DefaultGeometry = grain;

        // Only solid reactions are applied; ConfigureFor can still throw if the reaction lacks a
        // burn rate law or a single solid reactant.
        if (data.Reaction.Length > 0 && SubstanceLibrary.TryGetReaction(KeyHash.Make(data.Reaction))
                is FixedReaction { Category: ReactionCategory.Solid } reaction)
            ConfigureFor(reaction);
    }

    public ref struct ThrustCurveSamples
    {
        public required Span<float> ThrustNewtons;
        public required Span<float> IspSeconds;
        public required Span<float> ChamberPressurePascals;
        public readonly int Length => ThrustNewtons.Length;
        public readonly bool IsEmpty => Length == 0;
        /// <summary>
        /// An empty curve is valid; otherwise at least two samples and three spans of equal length
        /// are required.
        /// </summary>
        public readonly bool IsValid => IsEmpty
                                        || (Length >= 2
                                            && IspSeconds.Length == Length
                                            && ChamberPressurePascals.Length == Length);
    }

    public struct ThrustCurvePreview
    {
        public float BurnSeconds;
        public float IgnitionThrustNewtons;
        public float PeakThrustNewtons;
        public float VacuumIspSeconds;
        public float UnburnableGrainKg;
    }
}
