/*
 * Builds, for one part, a graph of the storage components reachable from it across part
 * connections, ranks them into flow levels by weighted route cost, and shows those levels in an
 * overlay and a list. PopulateGraph walks connections and auxiliary neighbours depth-first from
 * root node 0 and fills Graph, tagging auxiliary edges in a set of unordered id pairs.
 * CreateOrders then runs ComputeFlowLevels, a Dijkstra search over Graph, and turns the cost
 * groups into four level arrays; ConsumptionOrder, OnDrawUi and DrawEntries each pick one of them
 * by FlowRule. CreateOrders reads whatever Graph holds when it runs, so the graph must be filled
 * first. The flow-level scratch collections are static, so they are shared by every instance of
 * the same closed generic type. The _highlight and _wasHighlighted fields are mirrored onto the
 * part's HighlightedForFuelFlow flag by the UI methods and cleared again by Dispose.
 */
using System;
using System.Collections.Generic;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// TStorageComponent is the module type that forms graph entries, and its InstanceId doubles as the
/// graph node id. TStorageState is an unmanaged per-entry state passed as a span to
/// ResourceAvailable and DrawEntryInfo.
/// </summary>
public abstract class ResourceManagerBase<TStorageComponent, TStorageState> : IDisposable where TStorageComponent : Module<TStorageComponent>, IDisposable where TStorageState : unmanaged
{
    /// <summary>
    /// Keyed by ulong ids. Node 0 is the root that stands for the subject part and is added in the
    /// constructor. Every other key is a component's InstanceId, and edges carry the component
    /// objects at both ends.
    /// </summary>
    public BiDirectionalGraph<ulong, TStorageComponent> Graph;

    /// <summary>
    /// Subject part. Its FullPart supplies the subtree modules seeded at the root, the stage used
    /// by the same-stage filter, the screen anchor for the final segments and the
    /// HighlightedForFuelFlow flag.
    /// </summary>
    protected readonly Part _part;

    /// <summary>
    /// Backing field for ShowFlow and for the "Draw Graph" checkbox, which binds it by ref.
    /// </summary>
    private bool _highlight;
    /// <summary>
    /// Four orders filled by CreateOrders and nulled by Dispose. In each, the outer array holds
    /// levels and each inner array holds peers of equal route cost. The two FurtherestToNearest
    /// arrays hold the same inner arrays as their nearest-first partners, in reverse outer order.
    /// </summary>
    public TStorageComponent[][] FurtherestToNearestNodeSameStage;
    public TStorageComponent[][] FurtherestToNearestNode;
    public TStorageComponent[][] NearestToFurtherestNode;
    public TStorageComponent[][] NearestToFurtherestNodeSameStage;
    /// <summary>
    /// Set by PopulateFlowRuleObjects to the object whose key is "FurtherestToNearestSameStage". It
    /// is shared by every instance of the closed generic type.
    /// </summary>
    public static FlowRuleObject SelectedFlowRule;

    // Which capability bit this resource's graph traverses.
    protected abstract ConnectorCapability RequiredCapability { get; }
    /// <summary>
    /// Called by DrawEntries once for each non-null component, in the order of the currently
    /// selected flow rule.
    /// </summary>
    protected abstract void DrawEntryInfo(TStorageComponent component, ReadOnlySpan<TStorageState> states, ulong id, Ellatix.ImGuiApi.ImGuiTreeNodeFlags sectionFlags);
    /// <summary>
    /// Decides from the per-entry states whether the resource can be drawn at all. The rule belongs
    /// to each subclass.
    /// </summary>
    public abstract bool ResourceAvailable(ReadOnlySpan<TStorageState> states);

    /// <summary>
    /// Setting this has no direct effect on the part flag. OnDrawUi or DrawResourceInfo mirrors the
    /// new value onto HighlightedForFuelFlow the next time either runs.
    /// </summary>
    public bool ShowFlow
    {
        get => _highlight;
        set => _highlight = value;
    }
    /// <summary>
    /// Returns null before CreateOrders has run or after Dispose. Any FlowRule value other than the
    /// first three arms, including NearestToFurtherestSameStage, falls to
    /// NearestToFurtherestNodeSameStage.
    /// </summary>
    public TStorageComponent[][] ConsumptionOrder
    {
        get{return FlowRule switch
            {
                FlowRule.FurtherestToNearest => FurtherestToNearestNode,
                FlowRule.NearestToFurtherest => NearestToFurtherestNode,
                FlowRule.FurtherestToNearestSameStage => FurtherestToNearestNodeSameStage,
                _ => NearestToFurtherestNodeSameStage
            };
        }
    }
    /// <summary>
    /// Static, so it is filled once for all instances of the closed generic type by whichever
    /// constructor runs first while the list is empty.
    /// </summary>
    public static List<FlowRuleObject> FlowRuleObjects = [];
    /// <summary>
    /// Per-instance choice of order. It drives ConsumptionOrder, the overlay and the entry list.
    /// </summary>
    public FlowRule FlowRule = FlowRule.FurtherestToNearest;
    /// <summary>
    /// Instance ids of parts PopulateGraph has already entered. This stops cycles in the connection
    /// graph and keeps each part from being walked twice.
    /// </summary>
    protected HashSet<ulong> _visitedParts = [];

    /// <summary>
    /// Entry ids in this set pass PassesSameStageFilter whatever their part's stage is.
    /// </summary>
    protected readonly HashSet<ulong> _auxiliaryReachedEntries = [];
    /// <summary>
    /// Unordered id pairs, stored with the smaller id first, that mark edges created through an
    /// auxiliary crossing. ComputeFlowLevels reads them for costs and OnDrawUi reads them to leave
    /// those edges undrawn.
    /// </summary>
    private readonly HashSet<(ulong a, ulong b)> _auxiliaryEdgeKeys = [];
    /// <summary>
    /// True only while this instance has set HighlightedForFuelFlow. This way the flag is cleared
    /// once, and only by the instance that set it.
    /// </summary>
    private bool _wasHighlighted = false;

    public ResourceManagerBase(Part subPart)
    {
        // The list is static, so this check keeps a second instance from appending a second copy
        // of every flow rule object.
        if (FlowRuleObjects.Count == 0) PopulateFlowRuleObjects();
        _part = subPart;
        Graph = new BiDirectionalGraph<ulong, TStorageComponent>();
        _visitedParts.Clear();
        // Root node 0 stands for the subject part. ComputeFlowLevels starts its search here at
        // cost 0 and never emits the root as an entry.
        Graph.AddNode(0);
    }

    /// <summary>
    /// Hangs every storage component in the subject part's own subtree on root node 0 through
    /// Graph.AddEntry.
    /// </summary>
    protected virtual void SeedRootEntries()
    {
        var storageComponents = _part.FullPart.SubtreeModules.Get<TStorageComponent>();
        for (var index = 0; index < storageComponents.Length; index++)
        {
            var component = storageComponents[index];
            Graph.AddEntry(0, component);
        }
    }

    /// <summary>
    /// Clears the part's highlight only if this instance set it. The four orders are nulled, so
    /// ConsumptionOrder returns null and the draw methods draw nothing until CreateOrders runs
    /// again.
    /// </summary>
    public virtual void Dispose()
    {
        if (_wasHighlighted)
        {
            _part.FullPart.HighlightedForFuelFlow = false;
            _wasHighlighted = false;
        }
        FurtherestToNearestNodeSameStage = null;
        FurtherestToNearestNode = null;
        NearestToFurtherestNode = null;
        NearestToFurtherestNodeSameStage = null;
    }

    // Whether part x may cross into part y for this resource. Default is the plain
    // helper; subclasses with a trigger chain (e.g. fuel behind a battery switch)
    // override this.
    protected virtual bool CanFlowAcross(Part.Connection connection, Part from, Part to)
        => connection.HasCapabilities(RequiredCapability);

    /// <summary>
    /// Depth-first walk from part. For each permitted, unvisited neighbour it adds an edge from
    /// previousIndex to every storage component in that neighbour's subtree, then recurses with the
    /// last of them as the new link. A neighbour without storage adds no edges and passes
    /// previousIndex through unchanged. Example: subject S at node 0 connects to B, which has no
    /// tank, and B connects to C, which holds tank T. At B nothing is added, and at C the edge 0→T
    /// is added, so T is one hop from the root.
    /// </summary>
    protected virtual void PopulateGraph(Part part, ulong previousIndex, TStorageComponent previousEntry, bool viaAuxiliaryCrossing = false)
    {
        // The part is marked before its neighbours are walked, so a cycle back to it stops here.
        if (!_visitedParts.Add((ulong)part.InstanceId)) return;

        foreach (var connection in part.Connections)
        {
            var other = connection.OtherPart(part);
            if (_visitedParts.Contains((ulong)other.InstanceId)) continue;
            // CanFlowAcross is overridable, so subclasses can refuse a crossing even when the
            // connection exists.
            if (!CanFlowAcross(connection, part, other)) continue;

            // Collapse multiple component entries on one part back through the previous node. This
            // covers stacked tanks and also single-module-plus-parent-body cases where the parent Part
            // lacks a TStorageComponent of its own but contains a child that does.
            var linkEntry = previousIndex;
            var linkPrevious = previousEntry;
            var carried = false;

            var otherStorages = other.SubtreeModules.Get<TStorageComponent>();
            foreach (var otherStorage in otherStorages)
            {
                // Stacked components on one part all hang off the same previous node and are
                // peers, not a chain. Only the last one becomes the link for the recursion.
                Graph.AddEdge(previousIndex, otherStorage.InstanceId, previousEntry, otherStorage);
                // A walk that entered through an auxiliary crossing keeps tagging edges as
                // auxiliary until it reaches a part that holds storage.
                if (viaAuxiliaryCrossing) AddAuxiliaryEdgeKey(previousIndex, otherStorage.InstanceId);
                carried = true;
                linkEntry = otherStorage.InstanceId;
                linkPrevious = otherStorage;
            }

            // The auxiliary flag survives only through storage-less parts. Once a component has
            // taken the auxiliary edge, the walk beyond it counts as primary again.
            PopulateGraph(other, linkEntry, linkPrevious, viaAuxiliaryCrossing && !carried);
        }

        // The base class reports zero auxiliary neighbours, so this loop does nothing unless a
        // subclass overrides the count and indexer pair.
        var auxiliaryCount = GetAuxiliaryNeighborCount(part);
        for (var index = 0; index < auxiliaryCount; index++)
        {
            var other = GetAuxiliaryNeighbor(part, index);
            if (other is null) continue;

            // The part was already visited, so there is no recursion. Its entries are only linked
            // directly to previousIndex, and the links are tagged auxiliary.
            if (_visitedParts.Contains((ulong)other.InstanceId))
            {
                // The crossed part was already reached through primary wiring, so the
                // aux link merely adds direct entry access — record those keys so the
                // same-stage filter still sees these entries as aux-flavoured.
                var otherEntriesExisting = other.SubtreeModules.Get<TStorageComponent>();
                for (var entryIndex = 0; entryIndex < otherEntriesExisting.Length; entryIndex++)
                {
                    var otherEntry = otherEntriesExisting[entryIndex];
                    // Skips entries already linked to previousIndex, so an auxiliary crossing
                    // never adds a second edge for the same pair.
                    if (!Graph.ContainsEdge(previousIndex, otherEntry))
                    {
                        Graph.AddEdge(previousIndex, otherEntry.InstanceId, previousEntry, otherEntry);
                        AddAuxiliaryEdgeKey(previousIndex, otherEntry.InstanceId);
                    }
                }
                continue;
            }

            // Same linking scheme as the primary loop, except that every edge added here is tagged
            // auxiliary.
            var linkEntry = previousIndex;
            var linkPrevious = previousEntry;
            var carried = false;

            var auxiliaryEntries = other.SubtreeModules.Get<TStorageComponent>();
            for (var entryIndex = 0; entryIndex < auxiliaryEntries.Length; entryIndex++)
            {
                var otherEntry = auxiliaryEntries[entryIndex];
                Graph.AddEdge(previousIndex, otherEntry.InstanceId, previousEntry, otherEntry);
                AddAuxiliaryEdgeKey(previousIndex, otherEntry.InstanceId);
                carried = true;
                linkEntry = otherEntry.InstanceId;
                linkPrevious = otherEntry;
            }

            // If the auxiliary part held storage, those edges already carry the auxiliary tag and
            // the walk beyond them is primary. Otherwise the tag is carried on through the
            // storage-less part.
            PopulateGraph(other, linkEntry, linkPrevious, !carried);
        }
    }

    /// <summary>
    /// Ordering the pair makes the key independent of direction: (5, 2) and (2, 5) are both stored
    /// as (2, 5).
    /// </summary>
    protected void AddAuxiliaryEdgeKey(ulong a, ulong b)
        => _auxiliaryEdgeKeys.Add(a < b ? (a, b) : (b, a));

    /// <summary>
    /// Uses the same ordering as AddAuxiliaryEdgeKey, so a lookup matches whichever end is given
    /// first.
    /// </summary>
    protected bool IsAuxiliaryEdge(ulong a, ulong b)
        => _auxiliaryEdgeKeys.Contains(a < b ? (a, b) : (b, a));

    // Indexed-access variant: returns the auxiliary neighbor at `index`, or null for unused
    // slots. Used by PopulateGraph in place of a per-part GetAuxiliaryNeighbors() array.
    protected virtual int GetAuxiliaryNeighborCount(Part part) => 0;
    /// <summary>
    /// PopulateGraph skips a null result, so unused slots below the reported count are allowed.
    /// </summary>
    protected virtual Part GetAuxiliaryNeighbor(Part part, int index) => null;

    // Whether an entry part should exist in the stage filter. Included if it is actually on
    // the subject part's stage, or if it was reached through an auxiliary crossing.
    protected bool PassesSameStageFilter(TStorageComponent entry, int stage)
        => entry.Parent.FullPart.Stage == stage || _auxiliaryReachedEntries.Contains(entry.InstanceId);

    // Flow-priority weights:
    //   * Primary flow: every step adds 1.
    //   * Any route with auxiliary flow ranks after the complete primary family, regardless of hop count.
    private const long _auxiliaryFlowFamilyOffset = 1L << 32;

    /// <summary>
    /// Static scratch state for ComputeFlowLevels, shared by every instance of the same closed
    /// generic type. A level span from GetFlowLevel stays meaningful only until the next
    /// ComputeFlowLevels call on any such instance, so CreateOrders copies each level at once.
    /// </summary>
    private static readonly Dictionary<ulong, long> _flowCosts = [];
    private static readonly Dictionary<ulong, TStorageComponent> _flowDiscovered = [];
    private static readonly PriorityQueue<ulong, long> _flowQueue = new();
    private static readonly List<(long Cost, TStorageComponent Entry)> _flowEntries = [];
    private static readonly List<TStorageComponent> _flowOrder = [];
    private static readonly List<int> _flowLevelStarts = [];
    /// <summary>
    /// Compares by cost only. List.Sort is not stable, so the order within a peer group is not
    /// guaranteed to follow discovery order.
    /// </summary>
    private static readonly Comparison<(long Cost, TStorageComponent Entry)> _flowEntryComparer
        = static (a, b) => a.Cost.CompareTo(b.Cost);

    /// <summary>
    /// Computes discrete flow levels in ascending order of weighted route cost.
    /// All entries with an identical cost form a peer group: they are not connected
    /// to one another in the weighted graph, but both precede higher-cost parts.
    /// </summary>
    protected int ComputeFlowLevels()
    {
        // The collections are static and shared, so every run starts from empty.
        _flowCosts.Clear();
        _flowDiscovered.Clear();
        _flowQueue.Clear();
        _flowEntries.Clear();
        _flowOrder.Clear();
        _flowLevelStarts.Clear();

        // The root costs 0, and the search grows outward from it.
        _flowCosts[0] = 0;
        _flowQueue.Enqueue(0, 0);

        // Dijkstra with lazy deletion: an id may be queued several times at falling costs, and
        // each dequeue yields the cheapest pending entry.
        while (_flowQueue.TryDequeue(out var nodeId, out var cost))
        {
            // A queued cost that no longer equals the best recorded cost is stale and is skipped,
            // so each node is settled once.
            if (_flowCosts[nodeId] != cost) continue;
            // The root is a starting point, not a storage entry, so it never enters a level.
            if (nodeId != 0)
                _flowEntries.Add((cost, _flowDiscovered[nodeId]));

            foreach (var edge in Graph.GetNodeEdges(nodeId))
            {
                // A primary step adds 1. An auxiliary step clears the low 32 bits and adds 2^32,
                // which moves the route into the next family and resets its hop count. Example:
                // cost 3 crossing an auxiliary edge gives 4294967296, and one primary step after
                // that gives 4294967297. A second crossing from 4294967298 gives 8589934592. Every
                // route with k crossings therefore ranks after all routes with fewer crossings, as
                // long as hop counts stay below 2^32.
                var edgeCost = IsAuxiliaryEdge(nodeId, edge.InstanceId)
                    ? (cost & ~0xffffffffL) + _auxiliaryFlowFamilyOffset
                    : cost + 1;
                // Only a strictly cheaper route replaces the recorded one. On a tie the first
                // discovery keeps its cost and component.
                if (_flowCosts.TryGetValue(edge.InstanceId, out var existingCost)
                    && existingCost <= edgeCost) continue;

                _flowCosts[edge.InstanceId] = edgeCost;
                // Remembers the component object for the id, so the entry can be emitted when its
                // node is dequeued.
                _flowDiscovered[edge.InstanceId] = edge;
                _flowQueue.Enqueue(edge.InstanceId, edgeCost);
            }
        }

        _flowEntries.Sort(_flowEntryComparer);

        // Splits the sorted entries into runs of equal cost. Each run start is recorded, then an
        // end sentinel is added. Example: costs [1, 1, 2, 4294967296] give starts [0, 2, 3, 4],
        // which is three levels. With no entries the only start is the sentinel 0, and the method
        // returns 0.
        var previousCost = long.MinValue;
        for (var index = 0; index < _flowEntries.Count; index++)
        {
            var (cost, entry) = _flowEntries[index];
            if (index == 0 || cost != previousCost)
            {
                _flowLevelStarts.Add(index);
                previousCost = cost;
            }

            _flowOrder.Add(entry);
        }
        _flowLevelStarts.Add(_flowEntries.Count);
        return _flowLevelStarts.Count - 1;
    }

    /// <summary>
    /// Returns the slice of _flowOrder from one run start up to the next. levelIndex must be below
    /// the count returned by the last ComputeFlowLevels call. The span aliases the list's backing
    /// array, so callers copy it before the scratch collections change.
    /// </summary>
    protected static ReadOnlySpan<TStorageComponent> GetFlowLevel(int levelIndex)
    {
        var levels = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_flowOrder);
        var start = _flowLevelStarts[levelIndex];
        return levels.Slice(start, _flowLevelStarts[levelIndex + 1] - start);
    }

    /// <summary>
    /// Builds all four orders from a single ComputeFlowLevels run. Level 0 of
    /// NearestToFurtherestNode is the cheapest group. FurtherestToNearestNode reverses the outer
    /// array and reuses the same inner arrays.
    /// </summary>
    protected virtual void CreateOrders()
    {
        var levelCount = ComputeFlowLevels();
        NearestToFurtherestNode = new TStorageComponent[levelCount][];
        for (var levelIndex = 0; levelIndex < levelCount; levelIndex++)
            NearestToFurtherestNode[levelIndex] = GetFlowLevel(levelIndex).ToArray();
        FurtherestToNearestNode = new TStorageComponent[levelCount][];
        for (var levelIndex = 0; levelIndex < levelCount; levelIndex++)
            FurtherestToNearestNode[levelIndex] = NearestToFurtherestNode[levelCount - 1 - levelIndex];

        // The filter compares against the subject part's stage as it is at this moment. A later
        // stage change needs another CreateOrders call.
        var stage = _part.FullPart.Stage;
        var sameStageLevels = new List<TStorageComponent[]>(levelCount);
        // Levels left empty by the filter are dropped, so same-stage indices need not match the
        // full order. Example: levels [[A stage 1], [B stage 2], [C stage 1]] with subject stage 1
        // give [[A], [C]].
        for (var levelIndex = 0; levelIndex < levelCount; levelIndex++)
        {
            List<TStorageComponent> filtered = null;
            var level = GetFlowLevel(levelIndex);
            for (var entryIndex = 0; entryIndex < level.Length; entryIndex++)
            {
                var entry = level[entryIndex];
                if (entry is null || !PassesSameStageFilter(entry, stage)) continue;
                filtered ??= [];
                filtered.Add(entry);
            }
            // filtered stays null only when no entry in the level passed, which is how an empty
            // level gets dropped.
            if (filtered is not null) sameStageLevels.Add(filtered.ToArray());
        }

        var sameStageCount = sameStageLevels.Count;
        NearestToFurtherestNodeSameStage = new TStorageComponent[sameStageCount][];
        for (var levelIndex = 0; levelIndex < sameStageCount; levelIndex++)
            NearestToFurtherestNodeSameStage[levelIndex] = sameStageLevels[levelIndex];
        FurtherestToNearestNodeSameStage = new TStorageComponent[sameStageCount][];
        for (var levelIndex = 0; levelIndex < sameStageCount; levelIndex++)
            FurtherestToNearestNodeSameStage[levelIndex] = sameStageLevels[sameStageCount - 1 - levelIndex];
    }

    /// <summary>
    /// Display level per entry id and the set of entries judged to carry flow. ComputeCarriedFlow
    /// refills both, and they describe only the order it was last given.
    /// </summary>
    private readonly Dictionary<ulong, int> _displayLevels = [];
    private readonly HashSet<ulong> _displayCarries = [];

    // Propagates liveness along a flow order: a part carries flow when it does not block
    // its entry, or when it has a downstream neighbour which does. `nearestFirst` selects
    // which levels supply whom.
    private void ComputeCarriedFlow(TStorageComponent[][] nodes, bool nearestFirst)
    {
        _displayLevels.Clear();
        _displayCarries.Clear();
        // In both directions a higher display level means a costlier, farther group. nearestFirst
        // uses the array index, and the farthest-first arrays use the reversed index.
        var levelCount = nodes.Length;
        for (var levelIndex = 0; levelIndex < levelCount; levelIndex++)
        {
            if (nodes[levelIndex] is null) continue;
            var level = nearestFirst ? levelIndex : levelCount - 1 - levelIndex;
            foreach (var entry in nodes[levelIndex])
                if (entry is not null) _displayLevels[entry.InstanceId] = level;
        }
        // Goes from the farthest display level down to the nearest. levelIndex is the display
        // level, and level maps it back to an array index, so every neighbour the check depends on
        // is already final. Example: C at level 2 is unblocked and carries. B at level 1 is
        // blocked, but its neighbour C carries, so B carries. A at level 0 is blocked and relays
        // through B.
        for (var levelIndex = levelCount - 1; levelIndex >= 0; levelIndex--)
        {
            var level = nearestFirst ? levelIndex : levelCount - 1 - levelIndex;
            if (nodes[level] is null) continue;
            foreach (var entry in nodes[level])
            {
                if (entry is null) continue;
                // Blocked entries relay only through carrying neighbours on a higher
                // display level (those levels are already final at this point).
                var carries = !IsEntryBlocked(entry);
                if (!carries)
                {
                    foreach (var neighbor in Graph.GetNodeEdges(entry.InstanceId))
                    {
                        // Neighbours outside this order have no display level and are ignored, as
                        // are neighbours at the same or a nearer level.
                        if (!_displayLevels.TryGetValue(neighbor.InstanceId, out var neighborLevel)
                            || neighborLevel <= levelIndex) continue;
                        if (_displayCarries.Contains(neighbor.InstanceId))
                        {
                            carries = true;
                            break;
                        }
                    }
                }
                if (carries) _displayCarries.Add(entry.InstanceId);
            }
        }
    }

    // Green for flowing, yellow for blocked, by either end of the segment.
    protected bool EntryCarriesFlow(TStorageComponent entry)
        => _displayCarries.Contains(entry.InstanceId);
    /// <summary>
    /// Entries missing from the current order get level -1, so a segment to an entry in the order
    /// is judged by that entry.
    /// </summary>
    private bool SegmentCarriesFlow(TStorageComponent a, TStorageComponent b)
    {
        var aLevel = _displayLevels.GetValueOrDefault(a.InstanceId, -1);
        var bLevel = _displayLevels.GetValueOrDefault(b.InstanceId, -1);
        // When both ends sit at the same display level, the segment carries
        // flow if either endpoint is itself carrying — its own level did the
        // relaying, so the segment shouldn't look inverted just because the
        // *other* end happens to be blocked. Only when the two ends are at
        // different levels does directional flow come into play.
        if (aLevel == bLevel)
            return _displayCarries.Contains(a.InstanceId)
                || _displayCarries.Contains(b.InstanceId);
        // When the levels differ, the farther end decides. For example, with a at level 1 and b at
        // level 3, the segment carries only if b carries.
        var end = bLevel > aLevel ? b : a;
        return _displayCarries.Contains(end.InstanceId);
    }
    /// <summary>
    /// Draws the arrow from fromScreen to toScreen, green when flowing and yellow when blocked. A
    /// blocked segment also gets a cross at its midpoint, sized from the current font size.
    /// </summary>
    protected static void DrawFlowSegment(ImDrawListPtr drawList, float2 fromScreen, float2 toScreen, bool blocked)
    {
        ImGuiHelper.DrawArrowBackground(drawList, fromScreen, toScreen, blocked
            ? Color.Yellow.AsByte4
            : Color.Green.AsByte4, 10, 1.0f);
        if (!blocked) return;
        // Marker at the midpoint, same glyph as a blocked entry's own marker.
        var midScreen = (fromScreen + toScreen) * 0.5f;
        var size = ImGui.GetFontSize() * 1f;
        ImGuiHelper.DrawOutlinedCross(drawList, midScreen, Color.Yellow.AsByte4, size, 2f);
    }
    /// <summary>
    /// Mirrors _highlight onto the part flag each frame, then draws nothing more when the flag is
    /// off. Otherwise each FlowRule case runs the same steps on its own order: compute carried
    /// flow, label entries with level numbers, draw primary edges, then join the nearest level to
    /// the subject part.
    /// </summary>
    public virtual void OnDrawUi(Viewport inViewport, in double4x4 matrixVehicleAsmb2Ego)
    {
        var drawList = ImGuiHelper.GetMainOverlayDrawList();
        if (_highlight)
        {
            _wasHighlighted = true;
            _part.FullPart.HighlightedForFuelFlow = true;
        }
        else if (_wasHighlighted)
        {
            _part.FullPart.HighlightedForFuelFlow = false;
            _wasHighlighted = false;
        }
        if (!_highlight) return;
        // Holds entries already labelled. An edge to one of them is skipped, so each segment is
        // drawn once, from whichever end is visited first.
        var drawnEntries = new HashSet<ulong>();
        var camera = inViewport.GetCamera();
        // Counts only non-empty levels. Label 1 is the first non-empty level in the shown order,
        // which for a farthest-first rule is the farthest group.
        var levelNumber = 0;
        switch (FlowRule)
        {
            case FlowRule.FurtherestToNearest:
                if (FurtherestToNearestNode is not null)
                {
                    // Must run before drawing, because SegmentCarriesFlow and EntryCarriesFlow
                    // read the display state it fills.
                    ComputeCarriedFlow(FurtherestToNearestNode, nearestFirst: false);
                    foreach (var level in FurtherestToNearestNode)
                    {
                        if (level is null || level.Length == 0) continue;
                        levelNumber++;
                        foreach (var entry in level)
                        {
                            if (entry is null) continue;
                            var componentPart = entry.Parent.FullPart;
                            drawnEntries.Add(entry.InstanceId);
                            // The part's position in ego space is projected by the camera and then
                            // offset by the viewport origin to give overlay coordinates.
                            var componentPositionScreen = inViewport.Position+camera.EgoToScreen(componentPart.PositionEgo(matrixVehicleAsmb2Ego));
                            var componentBlocked = IsEntryBlocked(entry);
                            ImGuiHelper.DrawText(drawList, componentPositionScreen, ((ImString)levelNumber.ToString()),
                                componentBlocked ? Color.Yellow.AsByte4 : Color.Green.AsByte4,
                                TextAlignment.Center, ImGui.GetFontSize()*4);
                            if (componentBlocked)
                                ImGuiHelper.DrawOutlinedCross(drawList, componentPositionScreen, Color.Yellow.AsByte4, ImGui.GetFontSize() * 1f, 2f);
                            var connectedComponents = Graph.GetNodeEdges(entry.InstanceId);
                            foreach (var otherComponent in connectedComponents)
                            {
                                if (drawnEntries.Contains(otherComponent.InstanceId)) continue;
                                // Auxiliary edges stay undrawn, so the overlay shows only the
                                // primary links.
                                if (IsAuxiliaryEdge(entry.InstanceId, otherComponent.InstanceId)) continue;
                                // Neighbours that are not in this order are left out, so no
                                // segment points at an entry the rule does not use.
                                if (!ContainsNode(FurtherestToNearestNode, otherComponent)) continue;
                                var otherPart = otherComponent.Parent.FullPart;
                                var otherPositionScreen = inViewport.Position+camera.EgoToScreen(otherPart.PositionEgo(matrixVehicleAsmb2Ego));
                                DrawFlowSegment(drawList, componentPositionScreen, otherPositionScreen, !SegmentCarriesFlow(entry, otherComponent));
                            }
                        }
                    }
                    // In a farthest-first order the last level is the nearest group. Each of its
                    // entries is joined to the subject part and coloured by whether it carries
                    // flow.
                    if (FurtherestToNearestNode.Length != 0)
                    {
                        var lastLevel = FurtherestToNearestNode[^1];
                        foreach (var entry in lastLevel)
                        {
                            if (entry is null) continue;
                            var componentPart = entry.Parent.FullPart;
                            var componentPositionScreen = inViewport.Position+camera.EgoToScreen(componentPart.PositionEgo(matrixVehicleAsmb2Ego));
                            var selfPart = _part.FullPart;
                            var selfPositionScreen = inViewport.Position+camera.EgoToScreen(selfPart.PositionEgo(matrixVehicleAsmb2Ego));
                            DrawFlowSegment(drawList, componentPositionScreen, selfPositionScreen, !EntryCarriesFlow(entry));
                        }
                    }
                }

                break;
            // Same steps as the farthest-first case. Here array index 0 is the nearest group, so
            // labels rise with distance.
            case FlowRule.NearestToFurtherest:
                if (NearestToFurtherestNode is not null)
                {
                    ComputeCarriedFlow(NearestToFurtherestNode, nearestFirst: true);
                    foreach (var level in NearestToFurtherestNode)
                    {
                        if (level is null || level.Length == 0) continue;
                        levelNumber++;
                        foreach (var entry in level)
                        {
                            if (entry is null) continue;
                            var componentPart = entry.Parent.FullPart;
                            drawnEntries.Add(entry.InstanceId);
                            var componentPositionScreen = inViewport.Position+camera.EgoToScreen(componentPart.PositionEgo(matrixVehicleAsmb2Ego));
                            var componentBlocked = IsEntryBlocked(entry);
                            ImGuiHelper.DrawText(drawList, componentPositionScreen, ((ImString)levelNumber.ToString()),
                                componentBlocked ? Color.Yellow.AsByte4 : Color.Green.AsByte4,
                                TextAlignment.Center, ImGui.GetFontSize()*4);
                            if (componentBlocked)
                                ImGuiHelper.DrawOutlinedCross(drawList, componentPositionScreen, Color.Yellow.AsByte4, ImGui.GetFontSize() * 1f, 2f);
                            var connectedComponents = Graph.GetNodeEdges(entry.InstanceId);
                            foreach (var otherComponent in connectedComponents)
                            {
                                if (drawnEntries.Contains(otherComponent.InstanceId)) continue;
                                if (IsAuxiliaryEdge(entry.InstanceId, otherComponent.InstanceId)) continue;
                                if (!ContainsNode(NearestToFurtherestNode, otherComponent)) continue;
                                var otherPart = otherComponent.Parent.FullPart;
                                var otherPositionScreen = inViewport.Position+camera.EgoToScreen(otherPart.PositionEgo(matrixVehicleAsmb2Ego));
                                DrawFlowSegment(drawList, componentPositionScreen, otherPositionScreen, !SegmentCarriesFlow(entry, otherComponent));
                            }
                        }
                    }
                    if (NearestToFurtherestNode.Length != 0)
                    {
                        // Index 0 is the nearest group in this order, so these entries get the
                        // segments to the subject part.
                        var firstLevel = NearestToFurtherestNode[0];
                        foreach (var entry in firstLevel)
                        {
                            if (entry is null) continue;
                            var componentPart = entry.Parent.FullPart;
                            var componentPositionScreen = inViewport.Position+camera.EgoToScreen(componentPart.PositionEgo(matrixVehicleAsmb2Ego));
                            var selfPart = _part.FullPart;
                            var selfPositionScreen = inViewport.Position+camera.EgoToScreen(selfPart.PositionEgo(matrixVehicleAsmb2Ego));
                            DrawFlowSegment(drawList, componentPositionScreen, selfPositionScreen, !EntryCarriesFlow(entry));
                        }
                    }
                }

                break;
            // Same steps on the stage-filtered order. Dropped empty levels make the label numbers
            // count only the levels that survived the filter.
            case FlowRule.FurtherestToNearestSameStage:
                if (FurtherestToNearestNodeSameStage is not null)
                {
                    ComputeCarriedFlow(FurtherestToNearestNodeSameStage, nearestFirst: false);
                    foreach (var level in FurtherestToNearestNodeSameStage)
                    {
                        if (level is null || level.Length == 0) continue;
                        levelNumber++;
                        foreach (var entry in level)
                        {
                            if (entry is null) continue;
                            var componentPart = entry.Parent.FullPart;
                            drawnEntries.Add(entry.InstanceId);
                            var componentPositionScreen = inViewport.Position+camera.EgoToScreen(componentPart.PositionEgo(matrixVehicleAsmb2Ego));
                            var componentBlocked = IsEntryBlocked(entry);
                            ImGuiHelper.DrawText(drawList, componentPositionScreen, ((ImString)levelNumber.ToString()),
                                componentBlocked ? Color.Yellow.AsByte4 : Color.Green.AsByte4,
                                TextAlignment.Center, ImGui.GetFontSize()*4);
                            if (componentBlocked)
                                ImGuiHelper.DrawOutlinedCross(drawList, componentPositionScreen, Color.Yellow.AsByte4, ImGui.GetFontSize() * 1f, 2f);
                            var connectedComponents = Graph.GetNodeEdges(entry.InstanceId);
                            foreach (var otherComponent in connectedComponents)
                            {
                                if (drawnEntries.Contains(otherComponent.InstanceId)) continue;
                                if (IsAuxiliaryEdge(entry.InstanceId, otherComponent.InstanceId)) continue;
                                if (!ContainsNode(FurtherestToNearestNodeSameStage, otherComponent)) continue;
                                var otherPart = otherComponent.Parent.FullPart;
                                var otherPositionScreen = inViewport.Position+camera.EgoToScreen(otherPart.PositionEgo(matrixVehicleAsmb2Ego));
                                DrawFlowSegment(drawList, componentPositionScreen, otherPositionScreen, !SegmentCarriesFlow(entry, otherComponent));
                            }
                        }
                    }
                    if (FurtherestToNearestNodeSameStage.Length != 0)
                    {
                        // The last surviving same-stage level is the nearest one left after
                        // filtering. It may be a costlier group than the last level of the full
                        // order.
                        var lastLevel = FurtherestToNearestNodeSameStage[^1];
                        foreach (var entry in lastLevel)
                        {
                            if (entry is null) continue;
                            var componentPart = entry.Parent.FullPart;
                            var componentPositionScreen = inViewport.Position+camera.EgoToScreen(componentPart.PositionEgo(matrixVehicleAsmb2Ego));
                            var selfPart = _part.FullPart;
                            var selfPositionScreen = inViewport.Position+camera.EgoToScreen(selfPart.PositionEgo(matrixVehicleAsmb2Ego));
                            DrawFlowSegment(drawList, componentPositionScreen, selfPositionScreen, !EntryCarriesFlow(entry));
                        }
                    }
                }
                break;
            // Nearest-first, stage-filtered variant. Its index 0 is the cheapest level that kept
            // at least one entry.
            case FlowRule.NearestToFurtherestSameStage:
                if (NearestToFurtherestNodeSameStage is not null)
                {
                    ComputeCarriedFlow(NearestToFurtherestNodeSameStage, nearestFirst: true);
                    foreach (var level in NearestToFurtherestNodeSameStage)
                    {
                        if (level is null || level.Length == 0) continue;
                        levelNumber++;
                        foreach (var entry in level)
                        {
                            if (entry is null) continue;
                            var componentPart = entry.Parent.FullPart;
                            drawnEntries.Add(entry.InstanceId);
                            var componentPositionScreen = inViewport.Position+camera.EgoToScreen(componentPart.PositionEgo(matrixVehicleAsmb2Ego));
                            var componentBlocked = IsEntryBlocked(entry);
                            ImGuiHelper.DrawText(drawList, componentPositionScreen, ((ImString)levelNumber.ToString()),
                                componentBlocked ? Color.Yellow.AsByte4 : Color.Green.AsByte4,
                                TextAlignment.Center, ImGui.GetFontSize()*4);
                            if (componentBlocked)
                                ImGuiHelper.DrawOutlinedCross(drawList, componentPositionScreen, Color.Yellow.AsByte4, ImGui.GetFontSize() * 1f, 2f);
                            var connectedComponents = Graph.GetNodeEdges(entry.InstanceId);
                            foreach (var otherComponent in connectedComponents)
                            {
                                if (drawnEntries.Contains(otherComponent.InstanceId)) continue;
                                if (IsAuxiliaryEdge(entry.InstanceId, otherComponent.InstanceId)) continue;
                                if (!ContainsNode(NearestToFurtherestNodeSameStage, otherComponent)) continue;
                                var otherPart = otherComponent.Parent.FullPart;
                                var otherPositionScreen = inViewport.Position+camera.EgoToScreen(otherPart.PositionEgo(matrixVehicleAsmb2Ego));
                                DrawFlowSegment(drawList, componentPositionScreen, otherPositionScreen, !SegmentCarriesFlow(entry, otherComponent));
                            }
                        }
                    }
                    if (NearestToFurtherestNodeSameStage.Length != 0)
                    {
                        // Joins the nearest surviving same-stage level to the subject part.
                        var firstLevel = NearestToFurtherestNodeSameStage[0];
                        foreach (var entry in firstLevel)
                        {
                            if (entry is null) continue;
                            var componentPart = entry.Parent.FullPart;
                            var componentPositionScreen = inViewport.Position+camera.EgoToScreen(componentPart.PositionEgo(matrixVehicleAsmb2Ego));
                            var selfPart = _part.FullPart;
                            var selfPositionScreen = inViewport.Position+camera.EgoToScreen(selfPart.PositionEgo(matrixVehicleAsmb2Ego));
                            DrawFlowSegment(drawList, componentPositionScreen, selfPositionScreen, !EntryCarriesFlow(entry));
                        }
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Linear search by InstanceId over every level, skipping null levels and null entries. It runs
    /// once per drawn edge in OnDrawUi, so its cost grows with the order's size.
    /// </summary>
    private bool ContainsNode(TStorageComponent[][] nodesToSearch, TStorageComponent nodeToFind)
    {
        foreach (var node in nodesToSearch)
        {
            if (node is null) continue;
            foreach (var entry in node)
                if (entry is not null && entry.InstanceId == nodeToFind.InstanceId) return true;
        }

        return false;
    }

    /// <summary>
    /// Draws the "Draw Graph" checkbox bound directly to _highlight and applies the same flag
    /// mirroring as OnDrawUi straight away, then lists the entries of the selected order.
    /// </summary>
    public virtual void DrawResourceInfo(ReadOnlySpan<TStorageState> batteryStates)
    {
        var sectionFlags = Ellatix.ImGuiApi.ImGuiTreeNodeFlags.SpanAllColumns | Ellatix.ImGuiApi.ImGuiTreeNodeFlags.DefaultOpen;

        // Opens a two-column layout around the checkbox. EndColumns closes it before the entry
        // list is drawn.
        ImGuiHelper.BeginColumns(2, [0.9f]);
        ImGuiHelper.DrawCheckbox("Draw Graph"u8, ref _highlight);
        if (_highlight)
        {
            _wasHighlighted = true;
            _part.FullPart.HighlightedForFuelFlow = true;
        }
        else if (_wasHighlighted)
        {
            _part.FullPart.HighlightedForFuelFlow = false;
            _wasHighlighted = false;
        }
        ImGuiHelper.EndColumns();

        DrawEntries(batteryStates,sectionFlags);
    }
    /// <summary>
    /// Lists entries in the selected order's level sequence. A null order, which means before
    /// CreateOrders or after Dispose, lists nothing, and so does a FlowRule value outside the four
    /// cases.
    /// </summary>
    protected virtual void DrawEntries(ReadOnlySpan<TStorageState> batteryStates, Ellatix.ImGuiApi.ImGuiTreeNodeFlags sectionFlags)
    {
        switch (this.FlowRule)
        {
            case FlowRule.FurtherestToNearest:
            {
                if (FurtherestToNearestNode is not null)
                {
                    foreach (var level in FurtherestToNearestNode)
                    {
                        if (level is null) continue;
                        foreach (var component in level)
                            if (component is not null) DrawEntryInfo(component, batteryStates, component.InstanceId,sectionFlags);
                    }
                }

                break;
            }
            case FlowRule.NearestToFurtherest:
            {
                if (NearestToFurtherestNode is not null)
                {
                    foreach (var level in NearestToFurtherestNode)
                    {
                        if (level is null) continue;
                        foreach (var component in level)
                            if (component is not null) DrawEntryInfo(component, batteryStates, component.InstanceId,sectionFlags);
                    }
                }
                break;
            }
            case FlowRule.FurtherestToNearestSameStage:
            {
                if (FurtherestToNearestNodeSameStage is not null)
                {
                    foreach (var level in FurtherestToNearestNodeSameStage)
                    {
                        if (level is null) continue;
                        foreach (var component in level)
                            if (component is not null) DrawEntryInfo(component, batteryStates, component.InstanceId,sectionFlags);
                    }
                }
                break;
            }
            case FlowRule.NearestToFurtherestSameStage:
            {
                if (NearestToFurtherestNodeSameStage is not null)
                {
                    foreach (var level in NearestToFurtherestNodeSameStage)
                    {
                        if (level is null) continue;
                        foreach (var component in level)
                            if (component is not null) DrawEntryInfo(component, batteryStates, component.InstanceId,sectionFlags);
                    }
                }
                break;
            }
        }
    }
    /// <summary>
    /// Appends one FlowRuleObject per FlowRule value, in the order Enum returns them.
    /// SelectedFlowRule is set to the last object whose key equals "FurtherestToNearestSameStage",
    /// and it keeps its previous value if no key matches. Each call appends again, which is why the
    /// constructor calls it only while the list is empty.
    /// </summary>
    public static void PopulateFlowRuleObjects()
    {
        var flowRules = Enum.GetValuesAsUnderlyingType<FlowRule>();

        foreach (var flowRule in flowRules)
        {
            var flowRuleObject = new FlowRuleObject((FlowRule)flowRule);
            FlowRuleObjects.Add(flowRuleObject);
            if (flowRuleObject.GetKey() == "FurtherestToNearestSameStage")
                SelectedFlowRule = FlowRuleObjects[^1];
        }
    }

    // Whether an entry blocks flow; subclasses decide.
    protected virtual bool IsEntryBlocked(TStorageComponent entry) => false;
}
