using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Rocket core whose propellant comes from FeedTanks through a ResourceManager; that manager exists
/// only after RecreateManager has run.
/// </summary>
public class Combustor(string templateId) : RocketCore(templateId), IResourceConsumer, IFlowManagerHost
{
    public required CombustorConfig Config;

    public FlowRule? PersistedFlowRule;

    public required ConnectorCapability PlumbingCapability;

    public ResourceManager? ResourceManager = null;
    public Tank[] FeedTanks = [];

    /// <summary>
    /// Walks the template's resolved feeds to find each tank and binds the feed connectors.
    /// User-picked flow rules are
    /// NOT touched here—that happens in <see cref="RecreateManager"/> once `PartTree` is known.
    /// </summary>
    protected override void BindFeedPoints(Part fullPart)
    {
        var resolvedFeeds = FindResolvedFeeds(fullPart);
        if (resolvedFeeds is null) return;
        // Preserve this consumer's own order across Containers indices.
        List<Tank>? tanks = null;
        foreach (var (container, point) in resolvedFeeds.Containers)
        {
            (tanks ??= []).Add(FindFeedContainer<Tank>(fullPart, container, point));
        }

        FeedTanks = tanks is null ? [] : [.. tanks];
        FeedConnectors = BindFeedConnectors(fullPart, resolvedFeeds);
    }

    public ConsumerRole Role => Controller is ThrusterController
        ? ConsumerRole.Thruster
        : ConsumerRole.Engine;

    public ReactantMix DesiredMix => ((IReactantMix)Reaction).ReactantMix;

    public float MaxConsumptionRate => Rocket.MaxMassFlowRate;

    ReadOnlySpan<Tank> IResourceConsumer.FeedTanks => FeedTanks;
    ReadOnlySpan<Part.Connector> IResourceConsumer.FeedConnectors => FeedConnectors;
    ConnectorCapability IResourceConsumer.PlumbingCapability => PlumbingCapability;

    public override float MaxChamberPressure => Config.CombustionPressureMax;

    public override RocketCoreConditions ComputeConditions(float throttle)
        => Config.ComputeConditions(throttle);

    public override RocketCoreConditions ComputeDesignConditions()
        => Config.ComputeConditions(1.0f);

    /// <summary>
    /// With no manager yet, no propellant is reported, so the core cannot burn before
    /// RecreateManager runs.
    /// </summary>
    public override bool ComputePropellantAvailable(ReadOnlySpan<MoleState> moleStates, bool isBurning)
        => ResourceManager?.ResourceAvailable(moleStates) ?? false;

    public override void ConsumePropellant(Span<MoleState> moleStates, float mass)
    {
        float accumulatedMass;

        // The mass is negated so the call removes propellant; the accumulated total it returns is
        // not used.
        ResourceManager.MassChange(ResourceManager, moleStates, -mass, out accumulatedMass);
    }

    /// <summary>
    /// Resolves the consumption level order and the usable-level cut for this core. 
    /// <see cref="TryAccumulateDrain"/> then accumulates each reactant's demand into the shared
    /// `PendingMoleIdx/PendingRate` request.
    /// </summary>
    public override bool TryPrepareDrain(CoreDrainState slot, in DrainContext ctx)
    {
        var levels = ResourceManager?.ConsumptionOrder;
        // Returns before touching the slot, so a core with no manager leaves its slot fields
        // unchanged.
        if (levels is null) return false;

        slot.Levels = levels;
        slot.UsableLevelCount = ComputeUsableLevelCount(levels, in ctx);
        slot.Mix = DesiredMix;
        return true;
    }

    public override bool TryAccumulateDrain(CoreDrainState slot, in DrainContext ctx)
    {
        var reactants = slot.Mix.Reactants;
        for (int ri = 0; ri < reactants.Length; ri++)
        {
            var reactant = reactants[ri];
            float demand = slot.MassFlowRate * reactant.MassFraction;
            // A reactant with a zero mass fraction, or a zero flow rate, adds no request.
            if (demand <= 0f) continue;
            // Any shortfall above float.Epsilon fails the whole drain, but requests already
            // appended for earlier reactants stay in the pending lists.
            if (AccumulateReactantDrain(slot.Levels, slot.UsableLevelCount, reactant.Hash, demand, in ctx) > float.Epsilon)
                return false;
        }

        return true;
    }

    // Fed-level cut: min stage-owner jettison active index over attached Tank containers, or the full span when
    // no tank in this core's levels is jettison-rooted.
    private static int ComputeUsableLevelCount(Tank[][] levels, in DrainContext ctx)
    {
        int minActive = int.MaxValue;
        foreach (var level in levels)
        {
            if (level is null) continue;
            foreach (var tank in level)
            {
                if (tank is null || !ctx.Attached.Contains(tank.Parent.FullPart)) continue;
                if (ctx.JettisonAt.TryGetValue(tank.Parent.FullPart.InstanceId, out int active) && active < minActive)
                    minActive = active;
            }
        }

        // No attached tank has a jettison entry, so every level is usable.
        if (minActive == int.MaxValue) return levels.Length;

        // Scanning from the end means that when several levels hold the minimum, the deepest one
        // sets the cut.
        for (int i = levels.Length - 1; i >= 0; i--)
        {
            var level = levels[i];
            if (level is null) continue;
            foreach (var tank in level)
            {
                if (tank is null || !ctx.Attached.Contains(tank.Parent.FullPart)) continue;
                if (ctx.JettisonAt.TryGetValue(tank.Parent.FullPart.InstanceId, out int active) && active == minActive)
                    return i + 1;
            }
        }

        return levels.Length;
    }

    // Run the greedy drain for one reactant across the usable slice only (levels[..usableLevelCount]); the
    // level cut is the jettison/staging signal.
    private static float AccumulateReactantDrain(Tank[][] levels, int usableLevelCount, KeyHash reactantHash, float demand, in DrainContext ctx)
    {
        int lvl = 0;
        while (lvl < usableLevelCount && demand > float.Epsilon)
        {
            var tanks = levels[lvl];
            if (tanks is null)
            {
                lvl++;
                continue;
            }

            // The count includes disabled and empty tanks, so their share is not given to the
            // other tanks in that level but passes on to the next level.
            int contributing = 0;
            foreach (var tank in tanks)
            {
                if (tank is null || !ctx.Attached.Contains(tank.Parent.FullPart)) continue;
                if (tank.TryGetMole(reactantHash, out _)) contributing++;
            }

            if (contributing == 0)
            {
                lvl++;
                continue;
            }

            // Example: a demand of 6 with three tanks holding the reactant, one of them empty,
            // gives 2 per tank; 4 is taken here and 2 carries to the next level.
            float targetRate = demand / contributing;
            float levelConsumed = 0f;

            foreach (var tank in tanks)
            {
                if (tank is null || !ctx.Attached.Contains(tank.Parent.FullPart)) continue;
                if (!tank.TryGetMole(reactantHash, out var mole)) continue;
                if (!tank.PropellantUseEnabled || ctx.SimMoleMass[mole.StatesIdx] <= float.Epsilon) continue;

                ctx.PendingMoleIdx.Add(mole.StatesIdx);
                ctx.PendingRate.Add(targetRate);
                levelConsumed += targetRate;
            }

            demand -= levelConsumed;
            lvl++;
        }

        return demand;
    }


    /// <summary>
    /// Rebinds the tree-derived resource manager after the tree is replaced by the assembly
    /// compiler. The flow-display toggle carries over; the flow rule is taken from
    /// `PersistedFlowRule`, else from the previous manager, else from the controller's default.
    /// </summary>
    public void RecreateManager(PartTree tree)
    {
        // Read before disposal so the display toggle and rule survive the swap.
        bool showFlow = ResourceManager?.ShowFlow ?? false;
        FlowRule? oldRule = ResourceManager?.FlowRule;

        ResourceManager?.Dispose();
        ResourceManager = new ResourceManager(tree, Parent, this)
        {
            ShowFlow = showFlow
        };

        // Order of precedence: persisted rule, then the previous manager's rule, then the
        // controller default.
        if (PersistedFlowRule is { } persistedRule)
            ResourceManager.FlowRule = persistedRule;
        else if (oldRule is { } preservedRule)
            ResourceManager.FlowRule = preservedRule;
        else if (Controller is ThrusterController)
            ResourceManager.FlowRule = FlowRule.NearestToFurtherest;
        else if (Controller is EngineController)
            ResourceManager.FlowRule = FlowRule.FurtherestToNearestSameStage;
    }

    public void OnDrawUi(Viewport inViewport, in double4x4 matrixVehicleAsmb2Ego)
    {
        ResourceManager?.OnDrawUi(inViewport, in matrixVehicleAsmb2Ego);
    }

    public override void Dispose()
    {
        ResourceManager?.Dispose();
    }

    void IFlowManagerHost.OnDrawUi(Viewport inViewport, in double4x4 matrixVehicleAsmb2Ego)
        => OnDrawUi(inViewport, in matrixVehicleAsmb2Ego);
}

public struct CombustorConfig
{
    public required FixedReactionTable Lut;

    /// <summary>The max amount of pressure on the combustor, controlled by throttle.</summary>
    public required float CombustionPressureMax;

    /// <summary>
    /// Thermal efficiency in the context of assuming an adiabatic constant-volume combustion process.
    /// This parameter manipulates the temperature rise, which consequently manipulates the pressure ratio,
    /// because the pressure rise from heat depends on the temperature rise.
    /// </summary>
    public required float ThermalEfficiency;
    /// <summary>
    /// Samples the combustion LUT and applies throttle + efficiency to produce RocketCoreConditions.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly RocketCoreConditions ComputeConditions(float throttle)
    {
        throttle = Math.Clamp(throttle, 0.0f, 1.0f);

        var combustionPressure = throttle * CombustionPressureMax;
        if (combustionPressure <= 0)
        {
            // The real unthrottled condition is absolute zero, but that will break the engine model,
            // so zeroed conditions are returned instead.
            return RocketCoreConditions.Zero;
        }

        Lut.Lookup(combustionPressure, out var combustionGas, out var combustionConditions);

        return ComputeConditions(combustionGas, combustionConditions, ThermalEfficiency);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static RocketCoreConditions ComputeConditions(GasProperties combustionGas, GasConditions combustionConditions, float thermalEfficiency)
    {
        // Model the reaction as an isochoric process (constant volume, as in ideal internal combustion).
        // This surrogate and the LUT's chemical thermodynamics are not physically identical,
        // so a thermal efficiency multiplier is used to match the results.
        var exitConditions = GasProperties.IsochoricProcess(combustionConditions, thermalEfficiency);

        return new RocketCoreConditions
        {
            Gas = combustionGas,
            Core = combustionConditions,
            Exit = exitConditions,
        };
    }
}
