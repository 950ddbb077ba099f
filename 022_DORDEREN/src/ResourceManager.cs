using System.Collections.Frozen;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using Core;

namespace DORDEREN;

/// <summary>Manages translating consumer mass flow rates into substance consumption of tanks and producing substances.</summary>
public partial class ResourceManager : ResourceManagerBase<Tank, MoleState>
{
    private readonly PartTree _tree;

    /// <summary>The consumer this manager feeds.</summary>
    public IResourceConsumer Consumer { get; }

    /// <summary>The mix this manager draws. Read through to the consumer so it never goes stale.</summary>
    public new ReactantMix Mix => Consumer.DesiredMix;

    /// <summary>The plumbing capability this manager's flow graph walks. Read through to the
    /// consumer.</summary>
    protected override ConnectorCapability RequiredCapability => Consumer.PlumbingCapability;

    /// <summary>
    /// Per decoupler-joint junction (keyed by the parent part's id), the id of the child on this
    /// manager's own branch of the tree. Built once from this part's own
    /// <see cref="Part.TreeParent"/> chain.
    /// </summary>
    private readonly Dictionary<ulong, ulong> _ownBranchAtJunction = [];

    /// <summary>InstanceIds of parts marked as donors through fuel links.</summary>
    private readonly HashSet<ulong> _stageBypassParts = [];

    /// <summary>
    /// Creates a new mole solver resource manager
    /// </summary>
    /// <param name="parts">partTree lists the parts used by this resource manager</param>
    /// <param name="subPart">The root part of the solver. Use part.GetFuelSourcePart() to create</param>
    public ResourceManager(PartTree parts, Part subPart, IResourceConsumer consumer) : base(subPart)
    {
        // Consumer is set first because Mix, RequiredCapability and the seeded feed tanks all read
        // through it.
        Consumer = consumer;

        _tree = parts;
        // CanFlowAcross reads the junction map, so it is built before the graph walk.
        BuildOwnBranches();

        // The graph walk is seeded by the consumer's declared feed tanks.
        SeedRootEntries();
        PopulateGraph(_part.FullPart, 0, null, false);
        // TryMarkDonor accepts only parts recorded as visited, so donors are marked after the walk
        // and before the orders are created.
        MarkLinkDonorEntries();
        CreateOrders();
    }

    /// <summary>Walks up from this manager's root part to the root of its own
    /// <see cref="Part.TreeParent"/> chain, recording for each decoupler-joint junction the child
    /// on this part's own branch. A junction without an entry is not restricted by
    /// <see cref="CanFlowAcross"/>.</summary>
    private void BuildOwnBranches()
    {
        var child = _part.FullPart;
        // The walk ends at the tree root, whose TreeParent is null.
        while (child.TreeParent is { } parent)
        {
            foreach (var connection in child.Connections)
            {
                if (!ReferenceEquals(connection.OtherPart(child), parent))
                    continue;
                // Only decoupler-joint connections create a junction entry; the walk still climbs
                // through other connections.
                if (connection.HasEitherCapability(ConnectorCapability.DecouplerJoint))
                    _ownBranchAtJunction[parent.InstanceId] = child.InstanceId;
                break; // at most one connection per (child, parent) pair
            }

            child = parent;
        }
    }

    /// <summary>Registers auxiliary edges between the tanks on both ends of every enabled fuel
    /// link, then repeatedly marks link donors until no further donor is found.</summary>
    private void MarkLinkDonorEntries()
    {
        _stageBypassParts.Clear();

        var linkList = _tree.FuelLinks;
        var links = linkList.Links;
        // With no links _stageBypassParts stays empty, so DrawLinkCrossing never draws anything.
        if (links.Length == 0) return;

        foreach (var link in links)
        {
            if (!link.Enabled)
                continue;

            var endpointA = EffectiveLinkEndpoint(link.PartA);
            var endpointB = EffectiveLinkEndpoint(link.PartB);
            // Edges are registered for every enabled link, whether or not a donor is marked later.
            // A link between a part with three tanks and one with two adds six edges.
            foreach (var tankA in endpointA.SubtreeModules.Get<Tank>())
            {
                foreach (var tankB in endpointB.SubtreeModules.Get<Tank>())
                    AddAuxiliaryEdgeKey(tankA.InstanceId, tankB.InstanceId);
            }
        }

        // Marking one donor can make another link's receiver eligible, so sweep until stable.
        var engineStage = _part.FullPart.Stage;
        var progressed = true;
        // The loop ends because every successful TryMarkDonor adds a part not yet in
        // _stageBypassParts, so there is at most one more sweep than there are donors. Example:
        // links C to B and B to A, with only A on the engine stage. If C to B is tried first it
        // fails, B to A marks B, the second sweep marks C, and the third finds nothing.
        while (progressed)
        {
            progressed = false;
            foreach (var link in links)
            {
                if (!link.Enabled)
                    continue;

                if (link.AllowsFlowFrom(link.PartA)) progressed |= TryMarkDonor(link.PartA, link.PartB, engineStage);
                if (link.AllowsFlowFrom(link.PartB)) progressed |= TryMarkDonor(link.PartB, link.PartA, engineStage);
            }
        }
    }

    /// <summary>Marks the donor end of a link, and its same-stage flow region, when both ends were
    /// reached by the graph walk and the receiver is on the engine's stage or already marked.</summary>
    /// <returns>True if a new donor was marked.</returns>
    private bool TryMarkDonor(Part donor, Part receiver, int engineStage)
    {
        var donorEff = EffectiveLinkEndpoint(donor);
        var receiverEff = EffectiveLinkEndpoint(receiver);
        // Both ends must have been reached by the graph walk; parts outside it never become
        // donors.
        if (!_visitedParts.Contains(donorEff.InstanceId) || !_visitedParts.Contains(receiverEff.InstanceId)) return false;
        if (_stageBypassParts.Contains(donorEff.InstanceId)) return false;
        // A receiver off the engine stage qualifies only once it is itself a donor, which is what
        // lets donation chain across several links.
        if (receiverEff.Stage != engineStage && !_stageBypassParts.Contains(receiverEff.InstanceId)) return false;

        MarkBypassPart(donorEff);
        FloodMarkDonorStage(donorEff);
        return true;
    }

    /// <summary>Flood-fills from the donor through connections into visited, not yet marked parts
    /// of the donor's own stage that flow may cross into, marking each one.</summary>
    private void FloodMarkDonorStage(Part donorEffective)
    {
        var stage = donorEffective.Stage;
        var queue = new Stack<Part>();
        queue.Push(donorEffective);

        while (queue.Count > 0)
        {
            var current = queue.Pop();

            foreach (var connection in current.Connections)
            {
                var next = connection.OtherPart(current);
                if (next.Stage != stage)
                {
                    continue;
                }

                if (!_visitedParts.Contains(next.InstanceId))
                {
                    continue;
                }

                // Parts are marked before being pushed and marked parts are skipped, so each part
                // is pushed at most once and the stack's visiting order does not change the
                // result.
                if (_stageBypassParts.Contains(next.InstanceId))
                {
                    continue;
                }

                if (!CanFlowAcross(connection, current, next))
                {
                    continue;
                }

                MarkBypassPart(next);
                queue.Push(next);
            }
        }
    }

    /// <summary>Marks a part as a donor and records every tank in its subtree as reached.</summary>
    private void MarkBypassPart(Part part)
    {
        _stageBypassParts.Add(part.InstanceId);
        foreach (var tank in part.SubtreeModules.Get<Tank>())
            _auxiliaryReachedEntries.Add(tank.InstanceId);
    }

    private static Part EffectiveLinkEndpoint(Part part) => FuelLinkList.EffectiveEndpoint(part);

    /// <summary>
    /// A tank whose propellant use is disabled is never drawn from.
    /// </summary>
    protected override bool IsEntryBlocked(Tank entry) => !entry.PropellantUseEnabled;

    /// <summary>
    /// Draws the flow-direction indicator for every enabled fuel link in the direction(s) it
    /// allows flow. Only runs when flow display is on and the vehicle has fuel links.
    /// </summary>
    public override void OnDrawUi(Viewport inViewport, in double4x4 matrixVehicleAsmb2Ego)
    {
        base.OnDrawUi(inViewport, in matrixVehicleAsmb2Ego);

        // The base indicators are drawn first either way; link crossings additionally need flow
        // display to be on.
        if (!ShowFlow || _tree.FuelLinks.Count == 0)
            return;

        var drawList = ImGuiHelper.GetMainOverlayDrawList();
        var links = _tree.FuelLinks.Links;

        foreach (var link in links)
        {
            if (!link.Enabled)
                continue;

            if (link.AllowsFlowFrom(link.PartA))
                DrawLinkCrossing(drawList, link.PartA, link.PartB, inViewport, in matrixVehicleAsmb2Ego);

            // A link allowing flow both ways draws both crossings.
            if (link.AllowsFlowFrom(link.PartB))
                DrawLinkCrossing(drawList, link.PartB, link.PartA, inViewport, in matrixVehicleAsmb2Ego);
        }
    }

    private void DrawLinkCrossing(ImDrawListPtr drawList, Part donor, Part receiver, Viewport inViewport,
        in double4x4 matrixVehicleAsmb2Ego)
    {
        // 'donor' and 'receiver' are the actual direction flow goes, already
        // AllowsFlowFrom-checked by the caller.
        var donorEff = EffectiveLinkEndpoint(donor);
        // Only link ends marked as donors get an indicator.
        if (!_stageBypassParts.Contains(donorEff.InstanceId))
            return;

        var anyTanks = false;
        var anyFlow = false;
        foreach (var tank in donorEff.SubtreeModules.Get<Tank>())
        {
            // Tanks holding none of the mix are ignored; when none remain, the crossing is not
            // drawn.
            if (!tank.ContainsAny(Mix))
                continue;

            anyTanks = true;
            if (EntryCarriesFlow(tank))
                anyFlow = true;
        }

        if (!anyTanks)
            return;

        // Draws each crossing as three segments: donor anchor to donor tube end, tube end to
        // tube end, and receiver tube end to receiver anchor.
        var blocked = !anyFlow;
        var receiverEff = EffectiveLinkEndpoint(receiver);
        // Anchors use the effective endpoints, while the tube ends use the link's own parts.
        var anchorScreen = inViewport.Position + inViewport.GetCamera().EgoToScreen(
            donorEff.PositionEgo(in matrixVehicleAsmb2Ego), true
        );
        var donorTubeScreen = inViewport.Position + inViewport.GetCamera().EgoToScreen(
            FuelLinkList.GetTubeEndpointAsmb(donor).Transform(matrixVehicleAsmb2Ego),
            true
        );
        var receiverTubeScreen = inViewport.Position + inViewport.GetCamera().EgoToScreen(
            FuelLinkList.GetTubeEndpointAsmb(receiver).Transform(matrixVehicleAsmb2Ego),
            true
        );
        var receiverAnchorScreen = inViewport.Position + inViewport.GetCamera().EgoToScreen(
            receiverEff.PositionEgo(in matrixVehicleAsmb2Ego), true
        );

        DrawLinkFlowSegment(drawList, anchorScreen, donorTubeScreen, blocked);
        DrawLinkFlowSegment(drawList, donorTubeScreen, receiverTubeScreen, blocked);
        DrawLinkFlowSegment(drawList, receiverTubeScreen, receiverAnchorScreen, blocked);
    }

    private static void DrawLinkFlowSegment(ImDrawListPtr drawList, float2 fromScreen, float2 toScreen, bool blocked)
    {
        // Segments shorter than two pixels have nothing worth arrowing.
        if ((toScreen - fromScreen).LengthSquared() < 4f)
            return;

        DrawFlowSegment(drawList, fromScreen, toScreen, blocked);
    }

    /// <summary>
    /// Fuel links act as extra neighbours in the base class's flood fill: each link attached to
    /// a part is one auxiliary neighbour.
    /// </summary>
    protected override int GetAuxiliaryNeighborCount(Part part) => _tree.FuelLinks.Count == 0
        ? 0
        : _tree.FuelLinks.GetLinksFor(part).Length;

    protected override Part? GetAuxiliaryNeighbor(Part part, int index)
    {
        var link = _tree.FuelLinks.GetLinksFor(part)[index];
        // Disabled links still count in GetAuxiliaryNeighborCount, so callers receive null for
        // them and must skip it.
        if (!link.Enabled)
            return null;

        // A link whose PartA resolves to this part yields PartB, and any other link yields PartA.
        // The peer returned is the raw link end, not its effective endpoint.
        var peer = ReferenceEquals(EffectiveLinkEndpoint(link.PartA), part) ? link.PartB : link.PartA;
        // The peer is returned only when the link lets flow leave it, so the neighbour is always a
        // source for this part.
        return link.AllowsFlowFrom(peer) ? peer : null;
    }

    /// <summary>
    /// Seeds every tank this manager's <see cref="Consumer"/> declares it can feed from.
    /// </summary>
    protected override void SeedRootEntries()
    {
        foreach (var tank in Consumer.FeedTanks)
            Graph.AddEntry(0, tank);
    }

    /// <summary>
    /// Extends <see cref="ResourceManagerBase{TEntry,TState}.CanFlowAcross(Part.Connection, Part, Part)"/>
    /// with the consumer's declared feed connectors and decoupler-joint scoping.
    /// </summary>
    protected override bool CanFlowAcross(Part.Connection connection, Part from, Part to)
    {
        if (!base.CanFlowAcross(connection, from, to))
            return false;

        // The manager's own part only feeds out through the consumer's declared connectors.
        if (ReferenceEquals(from, _part.FullPart) && !IsDeclaredFeedConnection(connection))
            return false;

        // Service fluid plumbing is not gated by decoupler joints.
        if (RequiredCapability == ConnectorCapability.ServiceFluid)
            return true;

        if (!connection.HasEitherCapability(ConnectorCapability.DecouplerJoint))
            return true;

        // Across a decoupler joint flow stays on the manager's own stage and, at a recorded
        // junction, on the manager's own branch.
        var fullPart = _part.FullPart;
        // The stage check comes first, so even an upward crossing is refused when the other side
        // is on a different stage.
        if (to.Stage != fullPart.Stage)
            return false;

        // Moving up to a part's own tree parent is allowed once the stage matches.
        if (ReferenceEquals(from.TreeParent, to))
            return true;

        // At a recorded junction, flow going down from the parent may enter only the child on this
        // manager's own branch. A part with no recorded junction passes.
        return !_ownBranchAtJunction.TryGetValue(from.InstanceId, out var ownBranchId) || ownBranchId == to.InstanceId;
    }

    private bool IsDeclaredFeedConnection(Part.Connection connection)
    {
        foreach (var slot in Consumer.FeedConnectors)
        {
            if (ReferenceEquals(slot.Connection, connection))
                return true;
        }

        return false;
    }

    protected override void CreateOrders()
    {
        var flowLevelCount = ComputeFlowLevels();
        var stage = _part.FullPart.Stage;
        var levelEntries = new List<List<Tank>>(flowLevelCount);

        for (var flowLevelId = 0; flowLevelId < flowLevelCount; flowLevelId++)
        {
            List<Tank>? level = null;
            foreach (var tank in GetFlowLevel(flowLevelId))
            {
                // Engines only register with tanks that pass the same-stage filter.
                if (Consumer.Role != ConsumerRole.Engine || PassesSameStageFilter(tank, stage))
                    tank.AvailableConsumers.Add((this, flowLevelId));

                if (!tank.RoleAffinity.IsSet(Consumer.Role) || !tank.ContainsAny(Mix))
                    continue;
                level ??= [];
                level.Add(tank);
            }

            // Levels with no tank matching the consumer's role and mix are dropped, so once one is
            // skipped an index into the order arrays no longer equals the flowLevelId recorded in
            // AvailableConsumers. With only levels 0 and 2 qualifying, level 2 sits at index 1.
            if (level is not null)
                levelEntries.Add(level);
        }

        var nodeCount = levelEntries.Count;
        NearestToFurtherestNode = new Tank[nodeCount][];
        for (var flowId = 0; flowId < nodeCount; flowId++)
            NearestToFurtherestNode[flowId] = levelEntries[flowId].ToArray();

        FurtherestToNearestNode = new Tank[nodeCount][];
        // The reversed order shares the inner arrays rather than copying them. With three levels,
        // FurtherestToNearestNode[0] is the same array as NearestToFurtherestNode[2].
        for (var i = 0; i < nodeCount; i++)
            FurtherestToNearestNode[i] = NearestToFurtherestNode[nodeCount - 1 - i];

        // Same-stage orders keep the level order above, filtered to tanks passing the
        // same-stage filter; levels left empty are dropped.
        var fullPartStage = _part.FullPart.Stage;
        var sameStageEntries = new List<Tank[]>(nodeCount);
        for (var flowId = 0; flowId < nodeCount; flowId++)
        {
            List<Tank>? sameStage = null;
            foreach (var tank in levelEntries[flowId])
            {
                if (tank is null || !PassesSameStageFilter(tank, fullPartStage))
                    continue;
                sameStage ??= [];
                sameStage.Add(tank);
            }

            if (sameStage is not null)
                sameStageEntries.Add(sameStage.ToArray());
        }

        var sameStageCount = sameStageEntries.Count;
        NearestToFurtherestNodeSameStage = new Tank[sameStageCount][];
        for (var flowId = 0; flowId < sameStageCount; flowId++)
            NearestToFurtherestNodeSameStage[flowId] = sameStageEntries[flowId];

        FurtherestToNearestNodeSameStage = new Tank[sameStageCount][];
        // Each reversed slot references an array also held by the nearest-first same-stage order,
        // as above.
        for (var i = 0; i < sameStageCount; i++)
            FurtherestToNearestNodeSameStage[i] = sameStageEntries[sameStageCount - 1 - i];
    }

    /// <summary>
    /// Tries to change the amount of a substance phase.
    /// </summary>
    /// <param name="resourceManager">Resource manager holding tanks.</param>
    /// <param name="moleStates">Molecule states of solver.</param>
    /// <param name="massChangeRequested">Mass to be changed</param>
    /// <param name="massChanged">Mass change obtainable</param>
    /// <returns>True if successful.</returns>
    public static bool MassChange(ResourceManager resourceManager, Span<MoleState> moleStates,
        float massChangeRequested, out float massChanged)
    {
        massChanged = 0;
        var success = true;

        foreach (var reactant in resourceManager.Mix.Reactants)
        {
            // Each reactant receives its mass fraction of the request. Asking for -10 kg with
            // fractions 0.8 and 0.2 requests -8 kg and -2 kg. The result is true only if every
            // reactant succeeded.
            success &= MassChange(resourceManager, moleStates, reactant.SubstancePhase,
                (float)(massChangeRequested * reactant.MassFraction), out var change);
            massChanged += change;
        }

        return success;
    }

    /// <summary>
    /// Tries to change the amount of a substance phase.
    /// </summary>
    /// <param name="resourceManager">Resource manager holding tanks.</param>
    /// <param name="moleStates">Molecule states of solver.</param>
    /// <param name="substancePhase">Substance phase wanted.</param>
    /// <param name="massChange">Mass change in kilograms.</param>
    /// <param name="amountChanged">How much was changed.</param>
    /// <returns>True if success.</returns>
    public static bool MassChange(ResourceManager resourceManager, Span<MoleState> moleStates,
        SubstancePhase substancePhase, float massChange, out float amountChanged)
    {
        // Only a positive change produces; zero and negative changes take the consume path.
        return massChange > 0
            ? Produce(resourceManager, moleStates, substancePhase, massChange, out amountChanged)
            : Consume(resourceManager, moleStates, substancePhase, massChange, out amountChanged);
    }

    /// <summary>
    /// Consumes resource of a type.
    /// </summary>
    /// <param name="resourceManager">Resource manager holding tanks.</param>
    /// <param name="moleStates">Molecule states of solver.</param>
    /// <param name="substancePhase">Substance phase wanted.</param>
    /// <param name="massChange">Mass change in kilograms.</param>
    /// <param name="amountChanged">How much was changed.</param>
    /// <returns>True if success.</returns>
    public static bool Consume(ResourceManager resourceManager, Span<MoleState> moleStates,
        SubstancePhase substancePhase, float massChange, out float amountChanged)
    {
        var remaining = MathF.Abs(massChange);
        return resourceManager.Consume(moleStates, substancePhase, remaining, out amountChanged);
    }

    public bool Consume(Span<MoleState> moleStates, SubstancePhase substancePhase, float massChange, out float amountChanged)
    {
        // The sign is dropped, so callers may pass consumption as either positive or negative
        // mass.
        var remaining = MathF.Abs(massChange);
        amountChanged = 0;
        // Each rule walks its own order array group by group; a FlowRule without a case consumes
        // nothing.
        switch (FlowRule)
        {
            case FlowRule.FurtherestToNearest:
                if (FurtherestToNearestNode is not null)
                    for (var i = 0; i < FurtherestToNearestNode.Length; i++)
                    {
                        var group = FurtherestToNearestNode[i];
                        ConsumeNodeGroup(moleStates, group, substancePhase, ref amountChanged, ref remaining);
                    }

                break;
            case FlowRule.NearestToFurtherest:
                if (NearestToFurtherestNode is not null)
                    for (var i = 0; i < NearestToFurtherestNode.Length; i++)
                    {
                        var group = NearestToFurtherestNode[i];
                        ConsumeNodeGroup(moleStates, group, substancePhase, ref amountChanged, ref remaining);
                    }

                break;
            case FlowRule.FurtherestToNearestSameStage:
                if (FurtherestToNearestNodeSameStage is not null)
                    for (var i = 0; i < FurtherestToNearestNodeSameStage.Length; i++)
                        if (FurtherestToNearestNodeSameStage[i] is not null)
                        {
                            var group = FurtherestToNearestNodeSameStage[i];
                            ConsumeNodeGroup(moleStates, group, substancePhase, ref amountChanged, ref remaining);
                        }

                break;
            case FlowRule.NearestToFurtherestSameStage:
                if (NearestToFurtherestNodeSameStage is not null)
                    for (var i = 0; i < NearestToFurtherestNodeSameStage.Length; i++)
                        if (NearestToFurtherestNodeSameStage[i] is not null)
                        {
                            var group = NearestToFurtherestNodeSameStage[i];
                            ConsumeNodeGroup(moleStates, group, substancePhase, ref amountChanged, ref remaining);
                        }

                break;
        }

        // True only when the whole request was met; amountChanged still reports a partial draw
        // when it was not.
        return remaining <= 0;
    }
    
    /// <summary>
    /// Produces something in a manager
    /// </summary>
    /// <param name="resourceManager">Resource manager holding tanks.</param>
    /// <param name="moleStates">Molecule states of solver.</param>
    /// <param name="substancePhase">Substance phase wanted.</param>
    /// <param name="massChange">Mass change in kilograms.</param>
    /// <param name="producedAmount">How much was changed.</param>
    /// <returns>True if success.</returns>
    public static bool Produce(ResourceManager resourceManager, Span<MoleState> moleStates,
        SubstancePhase substancePhase, float massChange, out float producedAmount)
    {
        return resourceManager.Produce(moleStates, substancePhase, massChange, out producedAmount);
    }

    public bool Produce(Span<MoleState> moleStates, SubstancePhase substancePhase, float massChange, out float producedAmount)
    {
        var remaining = massChange;
        producedAmount = 0;

        switch (FlowRule)
        {
            case FlowRule.FurtherestToNearest:
                if (FurtherestToNearestNode is not null)
                    for (var i = 0; i < FurtherestToNearestNode.Length; i++)
                    {
                        var group = FurtherestToNearestNode[i];
                        ProduceNodeGroup(moleStates, group, substancePhase, ref remaining, ref producedAmount);
                    }

                break;
            case FlowRule.NearestToFurtherest:
                if (NearestToFurtherestNode is not null)
                    for (var i = 0; i < NearestToFurtherestNode.Length; i++)
                    {
                        var group = NearestToFurtherestNode[i];
                        ProduceNodeGroup(moleStates, group, substancePhase, ref remaining, ref producedAmount);
                    }

                break;
            case FlowRule.FurtherestToNearestSameStage:
                if (FurtherestToNearestNodeSameStage is not null)
                    for (var i = 0; i < FurtherestToNearestNodeSameStage.Length; i++)
                        if (FurtherestToNearestNodeSameStage[i] is not null)
                        {
                            var group = FurtherestToNearestNodeSameStage[i];
                            ProduceNodeGroup(moleStates, group, substancePhase, ref remaining, ref producedAmount);
                        }

                break;
            case FlowRule.NearestToFurtherestSameStage:
                if (NearestToFurtherestNodeSameStage is not null)
                    for (var i = 0; i < NearestToFurtherestNodeSameStage.Length; i++)
                        if (NearestToFurtherestNodeSameStage[i] is not null)
                        {
                            var group = NearestToFurtherestNodeSameStage[i];
                            ProduceNodeGroup(moleStates, group, substancePhase, ref remaining, ref producedAmount);
                        }

                break;
        }

        return remaining <= 0;
    }

    /// <summary>Resets every tank of the part tree to full.</summary>
    public static void RefillAllTanks(PartTree parts)
    {
        if (ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.TryGetFrom(parts.States, out var moleStates))
        {
            // Every ISubstanceStore module is refilled, not only Tank.
            foreach (var tank in parts.Modules.GetUsing<ISubstanceStore>())
                tank.RefillAll(moleStates);
        }

        // The fill fraction is recomputed even when no mole state exists and nothing was refilled.
        parts.RecomputeTotalFillFraction();
    }

    /// <summary>Resets every tank of the part tree to empty.</summary>
    public static void DepleteAllTanks(PartTree parts)
    {
        if (ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.TryGetFrom(parts.States, out var moleStates))
        {
            // Every ISubstanceStore module is emptied, not only Tank.
            foreach (var tank in parts.Modules.GetUsing<ISubstanceStore>())
                tank.DepleteAll(moleStates);
        }

        parts.RecomputeTotalFillFraction();
    }

    protected override void DrawEntryInfo(Tank tank, ReadOnlySpan<MoleState> moleStates,
        ulong id, ImGuiTreeNodeFlags sectionFlags)
    {
        // ReSharper disable once InconsistentNaming
        var TankID = tank.Parent.InstanceId;
        // The worst case is 6 + 9 + 4 literal characters plus five ulongs of up to 20 digits each,
        // 119 characters, which fits in 128.
        Span<char> buffer = stackalloc char[128];
        SpanBuilder builder = new(buffer);
        builder.Append("Tank '");
        builder.Append(TankID);
        builder.Append("' Index '");
        builder.Append(id);
        // In ImGui the text after "###" is the widget ID. The header therefore keeps its identity
        // while the label changes, and the three ids keep the same tank distinct under different
        // managers.
        builder.Append("'###");
        builder.Append(TankID);
        builder.Append(tank.InstanceId);
        builder.Append(_part.InstanceId);

        if (ImGui.CollapsingHeader(builder, sectionFlags))
            tank.DrawStateInfo(moleStates, TankID, _part.InstanceId, sectionFlags);
    }

    public override bool ResourceAvailable(ReadOnlySpan<MoleState> moleStates)
    {
        var queryResult = false;
        switch (FlowRule)
        {
            case FlowRule.FurtherestToNearest:
                if (FurtherestToNearestNode is not null)
                    for (var i = 0; i < FurtherestToNearestNode.Length; i++)
                    {
                        var group = FurtherestToNearestNode[i];
                        queryResult = FindReactantsNodeGroup(moleStates, group);
                        // The first group holding the reactants answers; later groups are not
                        // queried.
                        if (queryResult)
                            return true;
                    }

                break;
            case FlowRule.NearestToFurtherest:
                if (NearestToFurtherestNode is not null)
                    for (var i = 0; i < NearestToFurtherestNode.Length; i++)
                    {
                        var group = NearestToFurtherestNode[i];
                        queryResult = FindReactantsNodeGroup(moleStates, group);
                        if (queryResult)
                            return true;
                    }

                break;
            case FlowRule.FurtherestToNearestSameStage:
                if (FurtherestToNearestNodeSameStage is not null)
                    for (var i = 0; i < FurtherestToNearestNodeSameStage.Length; i++)
                        if (FurtherestToNearestNodeSameStage[i] is not null)
                        {
                            var group = FurtherestToNearestNodeSameStage[i];
                            queryResult = FindReactantsNodeGroup(moleStates, group);
                            if (queryResult)
                                return true;
                        }

                break;
            case FlowRule.NearestToFurtherestSameStage:
                if (NearestToFurtherestNodeSameStage is not null)
                    for (var i = 0; i < NearestToFurtherestNodeSameStage.Length; i++)
                        if (NearestToFurtherestNodeSameStage[i] is not null)
                        {
                            var group = NearestToFurtherestNodeSameStage[i];
                            queryResult = FindReactantsNodeGroup(moleStates, group);
                            if (queryResult)
                                return true;
                        }

                break;
        }

        // Reaching here means no group reported its reactants, so this is false.
        return queryResult;
    }
}
