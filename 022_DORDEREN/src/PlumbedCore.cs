using System;
using System.Collections.Generic;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Plumbed variant of <see cref="RocketCore"/>. Owns a chemical <see cref="ReactantMix"/>,
/// the feed tanks resolved from its connectors, and a flow manager that plans and drains
/// propellant from those tanks.
/// </summary>
public abstract class PlumbedCore : RocketCore, IResourceConsumer, IFlowManagerHost
{
    /// <summary>Chemical mixture consumed by this core.</summary>
    public required ReactantMix Mix;

    /// <summary>Player-chosen flow rule. <c>null</c> lets <see cref="RecreateManager"/> keep the
    /// previous manager's rule or fall back to a controller-derived default.</summary>
    public FlowRule? PersistedFlowRule;

    /// <summary>Tanks this core feeds from, resolved from feed connectors. Re-resolved on
    /// every <see cref="BindFeedPoints"/>.</summary>
    public Tank[] FeedTanks = Array.Empty<Tank>();

    /// <summary>Flow manager that plans drain across the feed tanks. Built by
    /// <see cref="RecreateManager"/> and disposed alongside the core.</summary>
    private ResourceManager _resourceManager = null!;
    /// <summary>
    /// The getter forces the part tree to build its managers first, so reading this property can
    /// trigger a rebuild that replaces the backing field.
    /// </summary>
    public ResourceManager ResourceManager
    {
        get
        {
            // Make sure the part tree has built its resource managers before handing this one out.
            Parent.FullPart.Tree.EnsureResourceManagersBuilt();
            return _resourceManager;
        }
        set
        {
            _resourceManager = value;
        }
    }

    /// <summary>Plumbing capability of this core's connectors.</summary>
    public required ConnectorCapability PlumbingCapability;

    public PlumbedCore(string templateId) : base(templateId) { }

    /// <summary>Resolves the feed connectors of <paramref name="fullPart"/> into the tanks and
    /// connectors this core drains from.</summary>
    protected override void BindFeedPoints(Part fullPart)
    {
        // Nothing to bind when the feeds cannot be resolved.
        var resolved = FindResolvedFeeds(fullPart);
        // A null resolution leaves FeedTanks and FeedConnectors as they were from the previous
        // bind.
        if (resolved == null)
        {
            return;
        }

        List<Tank>? tanks = null;
        foreach (var (tankType, fallbackName) in resolved.Containers)
        {
            (tanks ??= []).Add(FindFeedContainer<Tank>(fullPart, tankType, fallbackName));
        }

        // With no containers the tanks become an empty array rather than null, so the span handed
        // to the flow manager is always valid.
        FeedTanks = tanks is null ? [] : tanks.ToArray();
        FeedConnectors = BindFeedConnectors(fullPart, resolved);
    }

    public ConsumerRole Role => Controller is ThrusterController ? ConsumerRole.Thruster : ConsumerRole.Engine;

    /// <summary>Reactant mix used for flow planning; the core's <see cref="Mix"/>.</summary>
    public ReactantMix DesiredMix => Mix;

    /// <summary>Maximum mass-flow rate of the rocket this core drives.</summary>
    public float MaxConsumptionRate => Rocket.MaxMassFlowRate;

    /// <summary>Feed tanks exposed to the flow manager.</summary>
    System.ReadOnlySpan<Tank> IResourceConsumer.FeedTanks => FeedTanks;

    /// <summary>Feed connectors exposed to the flow manager, bound alongside
    /// <see cref="FeedTanks"/> in <see cref="BindFeedPoints"/>.</summary>
    System.ReadOnlySpan<Part.Connector> IResourceConsumer.FeedConnectors => FeedConnectors;

    /// <summary>Plumbing capability exposed to the flow manager.</summary>
    ConnectorCapability IResourceConsumer.PlumbingCapability => PlumbingCapability;

    public override bool ComputePropellantAvailable(ReadOnlySpan<MoleState> moleStates, bool isBurning)
        => ResourceManager?.ResourceAvailable(moleStates) ?? false;
    public override void ConsumePropellant(Span<MoleState> moleStates, float mass)
    {
        // The mass is negated because MassChange treats positive values as an addition to the
        // tanks.
        ResourceManager.MassChange(ResourceManager, moleStates, -mass, out _);
    }

    /// <summary>Prepares the drain slot: captures the manager's consumption order, the number of
    /// levels still usable given pending jettisons, and the reactant mix. Returns <c>false</c>
    /// when there is no flow manager or no valid consumption order.</summary>
    public override bool TryPrepareDrain(CoreDrainState slot, in DrainContext ctx)
    {
        var rm = ResourceManager;
        if (rm is null) return false;
        var order = rm.ConsumptionOrder;
        if (order is null) return false;

        // Capture the levels and how many of them this core may still draw from.
        slot.Levels = order;
        // The level list and its usable count are captured together so that
        // AccumulateReactantDrain never walks past a level owned by a stage that drops first.
        slot.UsableLevelCount = ComputeUsableLevelCount(order, ctx);

        // Project against the core's reactant mix.
        slot.Mix = DesiredMix;
        return true;
    }

    /// <summary>Queues the drain of every reactant in the slot's mix across the usable levels.
    /// Returns <c>false</c> when some reactant's demand cannot be fully served.</summary>
    public override bool TryAccumulateDrain(CoreDrainState slot, in DrainContext ctx)
    {
        var reactants = slot.Mix.Reactants;
        for (var i = 0; i < reactants.Length; i++)
        {
            var reactant = reactants[i];
            // Demand per reactant is the slot's total flow times that reactant's mass fraction;
            // for example, 10 kg/s at a 0.8 fraction gives 8 kg/s.
            var demand = slot.MassFlowRate * reactant.MassFraction;
            if (demand <= 0f)
            {
                continue;
            }

            var levels = slot.Levels;
            // Any leftover above float.Epsilon fails the whole drain, even if earlier reactants
            // were already queued into the pending lists.
            if (AccumulateReactantDrain(levels, slot.UsableLevelCount, reactant.Hash, demand, ctx) > float.Epsilon)
            {
                return false;
            }
        }

        return true;
    }

    // Finds the earliest jettison stage among attached feed tanks and returns the level count up
    // to and including the deepest level holding a tank dropped at that stage. With no pending
    // jettison every level is usable.
    private static int ComputeUsableLevelCount(Tank[][] levels, in DrainContext ctx)
    {
        // int.MaxValue marks "no pending jettison found"; the lowest stage number among attached
        // feed tanks wins.
        var connectedAbove = int.MaxValue;
        for (var level = 0; level < levels.Length; level++)
        {
            var tanks = levels[level];
            for (var i = 0; i < tanks.Length; i++)
            {
                if (tanks[i] is { } tank
                    && ctx.Attached.Contains(tank.Parent.FullPart)
                    && ctx.JettisonAt.TryGetValue(tank.Parent.FullPart.InstanceId, out var stage)
                    && stage < connectedAbove)
                {
                    connectedAbove = stage;
                }
            }
        }

        if (connectedAbove == int.MaxValue)
        {
            return levels.Length;
        }

        // The scan runs from the deepest level upward, so the cut-off includes the deepest level
        // that holds a tank of that earliest stage.
        for (var level = levels.Length - 1; level >= 0; level--)
        {
            var tanks = levels[level];
            for (var i = 0; i < tanks.Length; i++)
            {
                if (tanks[i] is { } tank
                    && ctx.Attached.Contains(tank.Parent.FullPart)
                    && ctx.JettisonAt.TryGetValue(tank.Parent.FullPart.InstanceId, out var stage)
                    && stage == connectedAbove)
                {
                    // The count is level + 1; for example, a match at level 2 allows levels 0, 1
                    // and 2.
                    return level + 1;
                }
            }
        }

        return levels.Length;
    }

    /// <summary>Per-reactant drain across <paramref name="usableLevelCount"/> levels. For each
    /// level with remaining demand: count the attached, enabled tanks holding the reactant with
    /// mass left, split the demand equally among them and queue those drains. Returns the demand
    /// left unserved.</summary>
    private static float AccumulateReactantDrain(
        Tank[][] levels,
        int usableLevelCount,
        KeyHash reactantHash,
        float demand,
        in DrainContext ctx)
    {
        // Levels are served in order, and a deeper level is only touched while demand remains
        // above float.Epsilon.
        for (var level = 0; level < usableLevelCount && demand > float.Epsilon; level++)
        {
            var tanksAtLevel = levels[level];

            // This first pass only counts eligible tanks, so the share can be set before anything
            // is queued.
            var positiveCount = 0;
            foreach (var tank in tanksAtLevel)
            {
                if (tank is { } t
                    && t.PropellantUseEnabled
                    && ctx.Attached.Contains(t.Parent.FullPart)
                    && t.TryGetMole(reactantHash, out var mole)
                    && ctx.SimMoleMass[mole.StatesIdx] > float.Epsilon)
                {
                    positiveCount++;
                }
            }
            if (positiveCount == 0)
            {
                continue;
            }

            // Each eligible tank gets an equal share of the remaining demand whatever mass it
            // holds; for example, 6 kg/s across 3 tanks gives 2 kg/s each.
            var equalShare = demand / positiveCount;
            float consumed = 0f;
            foreach (var tank in tanksAtLevel)
            {
                // These conditions must match the counting pass, or the shares queued would not
                // add up to the demand.
                if (tank is null
                    || !tank.TryGetMole(reactantHash, out var mole)
                    || !tank.PropellantUseEnabled
                    || !ctx.Attached.Contains(tank.Parent.FullPart)
                    || ctx.SimMoleMass[mole.StatesIdx] <= float.Epsilon)
                {
                    continue;
                }

                // PendingMoleIdx and PendingRate are appended in pairs, so their indices must stay
                // aligned.
                ctx.PendingMoleIdx.Add(mole.StatesIdx);
                ctx.PendingRate.Add(equalShare);
                consumed += equalShare;
            }

            demand -= consumed;
        }

        return demand;
    }

    /// <summary>Replaces the flow manager, carrying over the flow display flag and the
    /// <see cref="FlowRule"/>: the persisted choice first, then the previous manager's rule,
    /// then a default derived from the controller type.</summary>
    public void RecreateManager(PartTree tree)
    {
        // The display flag and rule are read before Dispose so they survive the replacement.
        var oldShowFlow = _resourceManager?.ShowFlow ?? false;
        var oldRule = _resourceManager?.FlowRule;
        _resourceManager?.Dispose();
        _resourceManager = new ResourceManager(tree, Parent, this);
        _resourceManager.ShowFlow = oldShowFlow;
        if (PersistedFlowRule is { } persistedRule)
        {
            // A persisted rule overrides the old manager's rule; with neither rule and a
            // controller that is neither type, the new manager keeps its own default.
            ResourceManager.FlowRule = persistedRule;
        }
        else if (oldRule is { } r)
        {
            ResourceManager.FlowRule = r;
        }
        else if (Controller is ThrusterController)
        {
            ResourceManager.FlowRule = FlowRule.NearestToFurtherest;
        }
        else if (Controller is EngineController)
        {
            ResourceManager.FlowRule = FlowRule.FurtherestToNearestSameStage;
        }
    }

    public void OnDrawUi(Viewport inViewport, in double4x4 matrixVehicleAsmb2Ego) => ResourceManager?.OnDrawUi(inViewport, matrixVehicleAsmb2Ego);
    void IFlowManagerHost.OnDrawUi(Viewport inViewport, in double4x4 matrixVehicleAsmb2Ego)
        => OnDrawUi(inViewport, matrixVehicleAsmb2Ego);

    public override void Dispose()
    {
        ResourceManager?.Dispose();
    }
}
