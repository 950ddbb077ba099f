using System;
using System.Buffers;
using System.Collections.Generic;
using Ellatix.Numerics;
using DORDEREN.Concurrency;

namespace DORDEREN;

/// <summary>
/// Per-frame exhaust hierarchy: a forest of <see cref="ExhaustNode"/>s — the active engine sources
/// as leaves (node id == source index) and the pairwise groups formed from the source interaction
/// graph as interiors. The forest is built once per frame from the Gaussian overlap strengths, so
/// all renderers read one shared grouping instead of each rebuilding its own.
/// </summary>
public class ExhaustHierarchy
{
    const float BEND_BLEND_FULL_WEIGHT   = 0.15f; // Parent merge weight at which group bending reaches its full blend.
    const float MIN_FADE_BAND            = 0.001f; // Metres. Floor for fade band widths.
    const float EXPANDED_FADE_IN_SHORTEN_WEIGHT = 1.0f;  // Full fade-in shortening for an overexpanded jet.
    const float UNDEREXPANDED_FADE_IN_SHORTEN_WEIGHT = 0.15f;  // Reduced fade-in shortening for an underexpanded jet.
    static readonly float LogUnderexpandedJetRatio = Single.Log(10.0f);  // Log of the jet ratio at which a jet counts as fully underexpanded.

    /// <summary>
    /// Initial source capacity, and the number of shape LUT entries reserved per group node.
    /// </summary>
    const int EXPECTED_SOURCES = 128;

    public int SourceCount => _instances.Count;

    public int NodeCount => _nodeCount;

    public const int NO_NODE           = -1;
    public const float MIN_VISIBILITY_THRESHOLD = 1e-4f;

    public void BeginFrame()
    {
        // Clearing the sources and node count invalidates the previous frame's nodes and shape
        // LUTs.
        _instances.Clear();
        _nodeCount = 0;
    }

    public void AddSource(VolumetricExhaustInstance instance) => _instances.Add(instance);

    public VolumetricExhaustInstance GetInstance(int sourceIndex) => _instances[sourceIndex];

    /// <summary>
    /// Single-lobe shape lookup table of the node (<see cref="ExhaustLobes.Bake"/>), valid until
    /// the next <see cref="Build"/>.
    /// </summary>
    public ReadOnlySpan<float2> GetShapeLut(int nodeId) => ShapeLutOf(nodeId);

    /// <summary>
    /// A group node's preallocated <see cref="EXPECTED_SOURCES"/> entries of the shared shape LUT buffer.
    /// </summary>
    Span<float2> ShapeLutOf(int nodeId) =>
        _shapeLuts.AsSpan((nodeId - _instances.Count) * EXPECTED_SOURCES, EXPECTED_SOURCES);

    /// <summary>
    /// Builds the forest for the active sources; each source must have synchronized plume data and
    /// fresh blend selections.
    /// </summary>
    public void Build(double simulationTime)
    {
        int sourceCount = _instances.Count;
        EnsureCapacity(sourceCount);

        Profiler.MainThread.Begin(Profiler.Tag.ExhaustHierarchyInitialize);
        InitializeEngines(simulationTime);
        // The node count starts at the source count; LinkGroups appends groups after it.
        _nodeCount = sourceCount;
        Profiler.MainThread.End();

        // With fewer than two sources there are no pairs and no groups, only leaves.
        if (sourceCount >= 2)
        {
            Profiler.MainThread.Begin(Profiler.Tag.ExhaustHierarchyEdges);
            int edgeCount = CollectEdges();
            Profiler.MainThread.End();

            Profiler.MainThread.Begin(Profiler.Tag.ExhaustHierarchySort);
            // Strongest interactions link first; the tie-break on source indices keeps the order,
            // and therefore the forest, the same from frame to frame regardless of the unstable
            // sort.
            Array.Sort(_edges, 0, edgeCount, EdgeComparer.Instance);
            Profiler.MainThread.End();

            Profiler.MainThread.Begin(Profiler.Tag.ExhaustHierarchyLink);
            LinkGroups(edgeCount);
            Profiler.MainThread.End();
        }

        Profiler.MainThread.Begin(Profiler.Tag.ExhaustHierarchyBlends);
        ComputeEngineMergeBlends();
        Profiler.MainThread.End();

        Profiler.MainThread.Begin(Profiler.Tag.ExhaustHierarchyGroups);
        ComputeGroupPlumes();
        Profiler.MainThread.End();
    }

    void InitializeEngines(double simulationTime)
    {
        for (int sourceIndex = 0; sourceIndex < _instances.Count; sourceIndex++)
        {
            VolumetricExhaustInstance instance = _instances[sourceIndex];
            float length = 0.0f;
            ExhaustPlumeBoundary boundary = default;

            if (instance.Template is { } template)
            {
                // The instance's blend components are fresh, so this is its governing blend.
                var blendedValues = template.BuildBlendedValues();
                length = ExhaustGasDynamics.ComputeCoreLength(in instance.LastPlumeData, in blendedValues,
                                                              out float overexpandedShock,
                                                              out float underexpandedArcFraction);
                boundary = new ExhaustPlumeBoundary(instance.LastPlumeData.NozzleExitRadius,
                                                    overexpandedShock, underexpandedArcFraction, length);
            }

            _nodes[sourceIndex] = new ExhaustNode
            {
                Parent                = NO_NODE,
                LeftChild             = NO_NODE,
                RightChild            = NO_NODE,
                Plume                 = instance.LastPlumeData,
                Position              = instance.EmitterPosition,
                Axis                  = instance.EmitterAxis,
                RestPosition          = instance.RestPosition,
                RestAxis              = instance.RestAxis,
                AmbientPressure       = instance.AmbientPressure,
                StartupShutdownRamp   = instance.ComputeTransientDensityRamp(simulationTime),
                Length                = length,
                Boundary              = boundary,
                ContactStation        = length,
                DiamondFade           = new ExhaustDiamondFade { Window = new ExhaustAxialFade { Start = length } }
            };

            _components[sourceIndex] = new Component
            {
                Root    = sourceIndex,
                TopNode = sourceIndex
            };

            _pairBounds[sourceIndex] = ComputePairBound(in _nodes[sourceIndex]);
        }
    }

    static PairBound ComputePairBound(in ExhaustNode engine)
    {
        var interactionRadius = ExhaustInteraction.ComputeInteractionRadius(in engine.Plume);
        if (engine.StartupShutdownRamp <= 0.0f || interactionRadius <= 0.0f
                                               || engine.Plume.JetExpansionRatio <= 0.0f)
        {
            // A negative reach marks a source that is idle, has no interaction radius or has no
            // positive jet ratio; the pair scan skips it entirely.
            return new PairBound { Position = engine.Position, Reach = -1.0f };
        }

        const float NEGLECT_DISTANCES   = 1.0f;
        var idleSphereRadius            = NEGLECT_DISTANCES * engine.Plume.NozzleExitRadius;

        // The bound must also cover the engine's offset from its rest position.
        var restDrift = (engine.Position - engine.RestPosition).Length();

        return new PairBound
        {
            Position = engine.Position,
            Reach    = interactionRadius + idleSphereRadius + restDrift
        };
    }

    /// <summary>
    /// Collects the edges of every source pair into the edge array in one deterministic order
    /// (row-major), skipping pairs failing the emitter alignment, shared-exit proximity, or
    /// centreline-spacing tests; records the valid merge stations into the endpoints. The rows are
    /// split into contiguous ranges of roughly equal pair counts across the render workers and the
    /// calling thread; the per-range spans are packed afterwards in row order, so the edge array is
    /// identical however the workers are scheduled. Returns the edge count.
    /// </summary>
    int CollectEdges()
    {
        var sourceCount = _instances.Count;
        var pairCount = sourceCount * (sourceCount - 1) / 2;

        var pool = JobSystems.RenderWorkerPool;
        // One job per worker plus the calling thread, but never more jobs than rows (sourceCount -
        // 1), so no job is created without a row to scan.
        var jobCount = Math.Min(pool.WorkerCount + 1, sourceCount - 1);
        var jobs = PinnedBuffers.Get<EdgeRowsJob>(ref _edgeJobs, jobCount);

        // Contiguous row ranges of roughly equal pair counts.
        var targetSpan = (pairCount + jobCount - 1) / jobCount;
        var row = 0;
        var edgeOffset = 0;
        for (int jobIndex = 0; jobIndex < jobCount; jobIndex++)
        {
            var rowStart = row;
            var covered = 0;
            // Rows shrink as they go down (row r has sourceCount - 1 - r pairs), so early jobs
            // take few rows and later jobs many; the last job takes whatever rows remain so every
            // row is covered. Example: 5 sources, 10 pairs, 2 jobs gives target 5; job 0 takes
            // rows 0 and 1 (4 + 3 = 7 pairs), job 1 takes rows 2 and 3 (2 + 1 = 3).
            while (row < sourceCount - 1 && (jobIndex == jobCount - 1 || covered < targetSpan))
            {
                covered += sourceCount - 1 - row;
                row++;
            }

            // EdgeOffset is the worst-case start of this range, assuming every pair in earlier
            // ranges emits an edge, so ranges written in parallel never overlap.
            jobs[jobIndex] = new EdgeRowsJob { RowStart = rowStart, RowEnd = row, EdgeOffset = edgeOffset };
            edgeOffset += covered;
        }

        using (var batch = pool.ParallelBatch())
        {
            batch.Execute<EdgeRowsJob, ExhaustHierarchy>(this, jobs);
        }

        // Pack the per-range spans in row order. A job's offset is the prefix sum of the pair
        // counts before it, so the spans only move toward the front.
        var edgeCount = 0;
        for (int jobIndex = 0; jobIndex < jobCount; jobIndex++)
        {
            ref var job = ref jobs[jobIndex];
            if (job.EdgeOffset != edgeCount)
            {
                // Source and destination may overlap; Array.Copy handles an overlapping copy
                // within one array, and since spans only move toward the front no unread span is
                // overwritten.
                Array.Copy(_edges, job.EdgeOffset, _edges, edgeCount, job.EdgeCount);
            }

            edgeCount += job.EdgeCount;
        }

        // Every emitted pair cleared the merge gates in CollectEdgeRows; record its station.
        for (int edgeIndex = 0; edgeIndex < edgeCount; edgeIndex++)
        {
            ref var edge = ref _edges[edgeIndex];
            if (!Single.IsNaN(edge.ContactStation))
            {
                UpdateContactStations(ref _nodes[edge.SourceA], edge.ContactStation, edge.MergeWeight);
                UpdateContactStations(ref _nodes[edge.SourceB], edge.ContactStation, edge.MergeWeight);
            }
        }

        return edgeCount;
    }

    int CollectEdgeRows(int rowStart, int rowEnd, int edgeOffset)
    {
        var sourceCount = _instances.Count;
        var edgesSelectedNow = edgeOffset;

        for (int engineA = rowStart; engineA < rowEnd; engineA++)
        {
            var pairBoundA = _pairBounds[engineA];
            if (pairBoundA.Reach < 0.0f)
            {
                continue;
            }

            ref var nodeA = ref _nodes[engineA];
            var interactionRadiusA = ExhaustInteraction.ComputeInteractionRadius(in nodeA.Plume);

            for (int engineB = engineA + 1; engineB < sourceCount; engineB++)
            {
                var pairBoundB = _pairBounds[engineB];
                if (pairBoundB.Reach < 0.0f)
                {
                    continue;
                }

                var pairReach = pairBoundA.Reach + pairBoundB.Reach;
                // Compared squared so no square root is taken per pair.
                if ((pairBoundB.Position - pairBoundA.Position).LengthSquared() > pairReach * pairReach)
                {
                    continue;
                }

                ref var nodeB = ref _nodes[engineB];
                var interactionRadiusB = ExhaustInteraction.ComputeInteractionRadius(in nodeB.Plume);
                var axisAlignment = ExhaustInteraction.ComputeAxisAlignment(nodeA.Axis, nodeB.Axis);
                if (axisAlignment <= 0.0f)
                {
                    continue;
                }

                // Gate on the engines' rest exit planes.
                var exitPlaneOffset = ExhaustInteraction.ComputeExitPlaneOffset(nodeA.RestPosition,
                                                                                nodeB.RestPosition, nodeA.RestAxis,
                                                                                nodeB.RestAxis);
                var coplanarity = ExhaustInteraction.ComputeCoplanarity(exitPlaneOffset,
                                                                        nodeA.Plume.NozzleExitRadius,
                                                                        nodeB.Plume.NozzleExitRadius);
                if (coplanarity <= 0.0f)
                {
                    continue;
                }

                // Spacing is taken over the render axes.
                var transverseSpacing = ExhaustInteraction.ComputeTransverseSpacing(nodeA.Position, nodeB.Position,
                                                                                     nodeA.Axis, nodeB.Axis);
                var overlapStrength = ExhaustInteraction.ComputeOverlapStrength(interactionRadiusA, interactionRadiusB,
                                                                                transverseSpacing);
                var atmosphereFactor = ExhaustInteraction.ComputeAtmosphereFactor(nodeA.AmbientPressure,
                                                                                  nodeB.AmbientPressure);
                // Any single factor at zero or below removes the pair, so only pairs passing every
                // gate become edges.
                var interactionStrength = axisAlignment * coplanarity * overlapStrength
                                                        * nodeA.StartupShutdownRamp * nodeB.StartupShutdownRamp
                                                        * atmosphereFactor;
                if (interactionStrength <= 0.0f)
                {
                    continue;
                }

                _edges[edgeOffset] = new Edge
                {
                    InteractionStrength = interactionStrength,
                    MergeWeight         = ExhaustInteraction.ComputeVisualMergeWeight(interactionStrength),
                    SourceA             = engineA,
                    SourceB             = engineB,
                    ContactStation      = ExhaustGasDynamics.ComputeBoundaryContactStation(
                                              in nodeA.Boundary, in nodeB.Boundary, transverseSpacing)
                };

                edgeOffset++;
            }
        }

        return edgeOffset - edgesSelectedNow;
    }

    static void UpdateContactStations(ref ExhaustNode engine, float contactStation, float mergeWeight)
    {
        // A source touching several neighbours keeps the nearest contact station over all of them.
        engine.ContactStation = Single.Min(
                engine.ContactStation,
                ExhaustInteraction.ComputeMergedContactStation(
                    engine.Length,
                    contactStation,
                    engine.Plume.NozzleExitRadius,
                    mergeWeight));

        // The diamond window uses the merge weight smoothed to full strength at
        // BEND_BLEND_FULL_WEIGHT, so even weak merges move the diamond fade start close to the
        // contact.
        var diamondMergeWeight = NoiseFunctions.Smoothstep(0.0f, BEND_BLEND_FULL_WEIGHT, mergeWeight);
        engine.DiamondFade.Window.Start = Single.Min(
                engine.DiamondFade.Window.Start,
                ExhaustInteraction.ComputeMergedContactStation(
                    engine.Length,
                    contactStation,
                    engine.Plume.NozzleExitRadius,
                    diamondMergeWeight));
    }

    void LinkGroups(int edgeCount)
    {
        for (int edgeIndex = 0; edgeIndex < edgeCount; edgeIndex++)
        {
            var rootA = FindRoot(_edges[edgeIndex].SourceA);
            var rootB = FindRoot(_edges[edgeIndex].SourceB);
            // Both sources are already in one group, so the weaker edge adds no node; this keeps
            // the forest at most sourceCount - 1 group nodes, within the 2 * sourceCount node
            // array.
            if (rootA == rootB)
            {
                continue;
            }

            // Group ids run on from the source ids, so a node id below SourceCount is a leaf and
            // anything at or above it is a group.
            var groupId = _nodeCount;
            _nodeCount++;

            var childA = _components[rootA].TopNode;
            var childB = _components[rootB].TopNode;
            _nodes[groupId] = new ExhaustNode
            {
                Parent     = NO_NODE,
                LeftChild  = childA,
                RightChild = childB,
                MergeWeight = _edges[edgeIndex].MergeWeight,
            };
            _nodes[childA].Parent = groupId;
            _nodes[childB].Parent = groupId;

            // Component B is attached under A, so A's entry becomes the only record of the merged
            // component's current top node.
            _components[rootB].Root = rootA;
            // The new group becomes the top so the next merge of this component builds on it
            // rather than on an older subtree.
            _components[rootA].TopNode = groupId;
        }
    }

    int FindRoot(int sourceIndex)
    {
        var root = sourceIndex;
        while (_components[root].Root != root)
        {
            root = _components[root].Root;
        }

        // Repoint the chain at the root.
        while (_components[sourceIndex].Root != root)
        {
            var parent = _components[sourceIndex].Root;
            _components[sourceIndex].Root = root;
            sourceIndex = parent;
        }

        return root;
    }

    /// <summary>
    /// Collects the source leaves beneath a node into the group engine buffer; returns their count.
    /// </summary>
    int GatherGroupEngines(int groupId)
    {
        int engineCount = 0;
        var stackCount = 0;

        _walkStack[stackCount] = groupId;
        stackCount++;

        while (stackCount > 0)
        {
            stackCount--;
            var nodeId = _walkStack[stackCount];
            // Leaves are recognised by id alone, which relies on sources occupying the prefix of
            // the node array.
            if (nodeId < _instances.Count)
            {
                _groupEngines[engineCount] = nodeId;
                engineCount++;
            }
            else
            {
                // The right child is pushed first so the left child pops first, gathering leaves
                // in left-to-right order.
                _walkStack[stackCount] = _nodes[nodeId].RightChild;
                stackCount++;

                _walkStack[stackCount] = _nodes[nodeId].LeftChild;
                stackCount++;
            }
        }

        return engineCount;
    }

    float ParentMergeWeight(int nodeId)
    {
        var parentId = _nodes[nodeId].Parent;
        return parentId == NO_NODE ? 0.0f : _nodes[parentId].MergeWeight;
    }

    void ComputeEngineMergeBlends()
    {
        for (int sourceIndex = 0; sourceIndex < _instances.Count; sourceIndex++)
        {
            ref var node = ref _nodes[sourceIndex];
            var parentMergeWeight = ParentMergeWeight(sourceIndex);

            node.BendBlend = NoiseFunctions.Smoothstep(0.0f, BEND_BLEND_FULL_WEIGHT, parentMergeWeight);

            // Fade from before its contact, over 10% of the length.
            var band = Single.Max(node.Length * 0.1f, MIN_FADE_BAND);
            // The fade is shifted upstream by up to half a band as the parent merge weight grows,
            // centring the band on the contact at full weight. Example: length 50 gives band 5;
            // weight 1 starts the fade 2.5 metres before contact.
            node.Fade.Start = node.ContactStation - 0.5f * band * parentMergeWeight;
            node.Fade.End   = node.Fade.Start + band;
            node.DiamondFade.Window.End     = node.DiamondFade.Window.Start + band;
            node.DiamondFade.Amount         = NoiseFunctions.Smoothstep(0.0f, BEND_BLEND_FULL_WEIGHT, parentMergeWeight);
        }
    }

    void ComputeGroupPlumes()
    {
        for (int nodeId = _instances.Count; nodeId < _nodeCount; nodeId++)
        {
            ref var node = ref _nodes[nodeId];
            // A group is visible only by the merge weight it adds over its parent; because
            // stronger edges link first, a parent's weight is normally no greater than its
            // child's. A root has parent weight 0 and shows its full weight.
            node.Visibility = node.MergeWeight - ParentMergeWeight(nodeId);

            if (node.Visibility < MIN_VISIBILITY_THRESHOLD)
            {
                node.Visibility = 0.0f;
            }
            else
            {
                BuildGroupPlume(ref node, nodeId);
            }
        }
    }

    /// <summary>
    /// One minus the smoothed ratio of expansion radius to base nozzle radius, in [0, 1]:
    /// fully merged flow when heavily expanded, a faithful ring when lightly expanded.
    /// </summary>
    static float ComputeShapeRounding(in PlumeData plumeData)
    {
        // The nozzle radius is floored to avoid division by zero. Expansion up to 1.5 times the
        // nozzle radius keeps full rounding, and from 4 times upward rounding is 0.
        float expansionRatio = plumeData.ExpansionRadius / Single.Max(plumeData.NozzleExitRadius, 1e-6f);
        return 1.0f - NoiseFunctions.Smoothstep(1.5f, 4.0f, expansionRatio);
    }

    void BuildGroupPlume(ref ExhaustNode group, int groupId)
    {
        Profiler.MainThread.Begin(Profiler.Tag.ExhaustHierarchyGroupCombine);

        var groupEngineCount = GatherGroupEngines(groupId);
        var blendCount = 0;
        var dominantWeight = 0.0f;
        var dominantIndex = Int32.MaxValue;
        var weightedEndSum = 0.0f;
        var massSum = 0.0f;
        for (int i = 0; i < groupEngineCount; i++)
        {
            int engineId = _groupEngines[i];
            ref var source = ref _nodes[engineId];
            _members[i] = new ExhaustCombiner.Member
            {
                Plume           = source.Plume,
                Position        = source.Position,
                Axis            = source.Axis,
                Weight          = source.StartupShutdownRamp,
                AmbientPressure = source.AmbientPressure
            };

            var mass = source.StartupShutdownRamp * source.Plume.MassFlow;
            // Sources with no positive finite mass flow, or no positive jet expansion ratio, stay
            // in the combiner members but add nothing to the fade average or the template blend.
            if (mass <= 0.0f || !Single.IsFinite(mass) || source.Plume.JetExpansionRatio <= 0.0f)
            {
                continue;
            }

            weightedEndSum += mass * source.Fade.End;
            massSum += mass;

            var template = _instances[engineId].Template;
            if (template is null)
            {
                continue;
            }

            // Sources without a template are left out of the template blend.
            _blendTemplates[blendCount] = new WeightedExhaustTemplate { Template = template, Weight = mass };
            blendCount++;
            // Ties in mass go to the lower source index, so the dominant instance is
            // deterministic.
            if (mass > dominantWeight || (mass == dominantWeight && engineId < dominantIndex))
            {
                dominantWeight = mass;
                dominantIndex  = engineId;
            }
        }

        var combined = ExhaustCombiner.TryCombine(_members.AsSpan(0, groupEngineCount),
                                                  out group.Plume, out group.Position, out group.Axis,
                                                  out var renderRadius);

        Profiler.MainThread.End();

        // Drop a group whose members could not be combined, or that has no member with both
        // positive mass and a template.
        if (!combined || dominantIndex == Int32.MaxValue)
        {
            group.Visibility = 0.0f;
            return;
        }

        group.RadiusOffset = renderRadius - group.Plume.NozzleExitRadius;

        // The group fades in over the mass-weighted fade end of its sources.
        group.Fade = new ExhaustAxialFade { Start = 0.0f, End = Single.Max(weightedEndSum / massSum, MIN_FADE_BAND) };
        var fadeInShortening = ComputeFadeInShortening(group.Plume.JetExpansionRatio, group.MergeWeight);
        group.ExitFade = ComputeExitFadeWindow(in group, renderRadius, fadeInShortening);
        group.ShapeRounding = ComputeShapeRounding(in group.Plume);

        Profiler.MainThread.Begin(Profiler.Tag.ExhaustHierarchyGroupLobes);
        ExhaustLobes.Bake(_members.AsSpan(0, groupEngineCount), group.Position, group.Axis,
                          1.0f, 7f * (1.0f - group.ShapeRounding), 8f,
                          ShapeLutOf(groupId));
        Profiler.MainThread.End();

        // dominantIndex stays Int32.MaxValue if no member had both positive mass and a template;
        // such a group was dropped above, so this indexing has at least one such member.
        group.DominantInstance = _instances[dominantIndex];

        Profiler.MainThread.Begin(Profiler.Tag.ExhaustHierarchyGroupTemplates);

        // The current template count is passed so the blended data can be placed after the
        // existing templates.
        var existingTemplateCount = VolumetricExhaustTemplate.References.GetList().Count;
        VolumetricExhaustTemplate.BlendShaderData(_blendTemplates.AsSpan(0, blendCount),
                                                  group.DominantInstance.Template, existingTemplateCount,
                                                  out group.BlendedTemplateData, out group.BlendedValues);

        Profiler.MainThread.End();
    }

    /// <summary>
    /// Fade-in shortening of a group, from its jet expansion ratio and its merge weight.
    /// </summary>
    static float ComputeFadeInShortening(float jetExpansionRatio, float visualMergeWeight)
    {
        // The log ratio maps jet ratio 1 to 0 and jet ratio 10 to 1, so the shortening weight
        // slides from the overexpanded value toward the underexpanded one. Example: jet ratio
        // about 3.16 gives 0.5 and a full-fade weight of 0.575.
        float relativeJetRatio = Single.Log(Single.Max(jetExpansionRatio, 1e-6f)) / LogUnderexpandedJetRatio;
        float jetRatioWeight = Single.Clamp(relativeJetRatio, 0.0f, 1.0f);
        float fullFadeInWeight = MathEx.Lerp(EXPANDED_FADE_IN_SHORTEN_WEIGHT,
                                   UNDEREXPANDED_FADE_IN_SHORTEN_WEIGHT, jetRatioWeight);
        // A merge weight at or above fullFadeInWeight gives full shortening; smaller weights give
        // a partial one.
        return NoiseFunctions.Smoothstep(0.0f, fullFadeInWeight, visualMergeWeight);
    }

    static ExhaustAxialFade ComputeExitFadeWindow(in ExhaustNode group, float renderRadius,
                                                  float fadeInShortening)
    {
        float start = 0.0f;
        float fullEnd = renderRadius;
        // With no shortening the exit fade keeps the group's fade end; with full shortening it
        // ends at the render radius.
        float end = MathEx.Lerp(group.Fade.End, fullEnd, fadeInShortening);
        return new ExhaustAxialFade { Start = start, End = Single.Max(end, MIN_FADE_BAND) };
    }

    void EnsureCapacity(int sourceCount)
    {
        if (_components.Length < sourceCount)
        {
            _components = new Component[sourceCount];
            _pairBounds = new PairBound[sourceCount];
            _groupEngines = new int[sourceCount];
            _members = new ExhaustCombiner.Member[sourceCount];
            _blendTemplates = new WeightedExhaustTemplate[sourceCount];
            // One LUT block per possible group; sourceCount blocks cover the at most sourceCount -
            // 1 groups.
            _shapeLuts = new float2[sourceCount * EXPECTED_SOURCES];
        }

        if (_nodes.Length < 2 * sourceCount)
        {
            // Leaves plus at most sourceCount - 1 groups fit in 2 * sourceCount nodes; the walk
            // stack never holds more than the node count.
            _nodes = new ExhaustNode[2 * sourceCount];
            _walkStack = new int[2 * sourceCount];
        }

        // One edge per source pair.
        var pairCount = sourceCount * (sourceCount - 1) / 2;
        if (_edges.Length < pairCount)
        {
            _edges = new Edge[pairCount];
        }
    }

    readonly List<VolumetricExhaustInstance> _instances = new(EXPECTED_SOURCES);

    /// <summary>
    /// Sources occupy the prefix of this array; groups fill the rest.
    /// </summary>
    ExhaustNode[] _nodes = new ExhaustNode[2 * EXPECTED_SOURCES];

    Component[] _components = new Component[EXPECTED_SOURCES];

    Edge[] _edges = new Edge[EXPECTED_SOURCES * (EXPECTED_SOURCES - 1) / 2];

    /// <summary>
    /// Per-source bounding sphere for the pair scan; a negative reach marks a source that takes
    /// part in no pair.
    /// </summary>
    struct PairBound
    {
        public float3 Position;
        public float Reach;
    }

    PairBound[] _pairBounds = new PairBound[EXPECTED_SOURCES];

    /// <summary>
    /// A contiguous range of rows of the triangular pair scan.
    /// </summary>
    struct EdgeRowsJob : IBatchJob<EdgeRowsJob, ExhaustHierarchy>
    {
        public int RowStart;
        public int RowEnd;
        public int EdgeOffset;
        public int EdgeCount;   // Output: edges emitted by the job.

        public static void Execute(ExhaustHierarchy hierarchy, ref EdgeRowsJob job)
        {
            job.EdgeCount = hierarchy.CollectEdgeRows(job.RowStart, job.RowEnd, job.EdgeOffset);
        }
    }

    EdgeRowsJob[] _edgeJobs = [];

    /// <summary>
    /// Reused traversal scratch buffers.
    /// </summary>
    int[] _groupEngines = new int[EXPECTED_SOURCES];
    int[] _walkStack = new int[2 * EXPECTED_SOURCES];
    ExhaustCombiner.Member[] _members = new ExhaustCombiner.Member[EXPECTED_SOURCES];
    WeightedExhaustTemplate[] _blendTemplates = new WeightedExhaustTemplate[EXPECTED_SOURCES];

    /// <summary>
    /// One preallocated LUT block per group node, reused frame to frame.
    /// </summary>
    float2[] _shapeLuts = new float2[EXPECTED_SOURCES * EXPECTED_SOURCES];

    int _nodeCount;

    sealed class EdgeComparer : IComparer<Edge>
    {
        public int Compare(Edge x, Edge y)
        {
            var byStrength = y.InteractionStrength.CompareTo(x.InteractionStrength);
            if (byStrength != 0)
            {
                return byStrength;
            }

            var bySourceA = x.SourceA.CompareTo(y.SourceA);
            return bySourceA != 0 ? bySourceA : x.SourceB.CompareTo(y.SourceB);
        }

        public static readonly EdgeComparer Instance = new();
    }

    struct Component
    {
        public int Root;
        public int TopNode;
    }

    struct Edge
    {
        public float InteractionStrength;
        public float MergeWeight;
        public int SourceA;
        public int SourceB;

        /// <summary>
        /// Distance downstream of the valid merge station, or NaN when no such station exists.
        /// </summary>
        public float ContactStation;
    }
}

/// <summary>
/// Axial fade window along a plume, from <see cref="Start"/> to <see cref="End"/>.
/// </summary>
public struct ExhaustAxialFade
{
    public float Start;
    public float End;

    /// <summary>
    /// A window beyond any render length.
    /// </summary>
    public static readonly ExhaustAxialFade NoFadeOut = new() { Start = 1e30f, End = 2e30f };

    /// <summary>
    /// A window before any render start.
    /// </summary>
    public static readonly ExhaustAxialFade NoFadeIn = new() { Start = -2e30f, End = -1e30f };
}

/// <summary>
/// Diamond fade of a source: its axial window and the amount it applies.
/// </summary>
public struct ExhaustDiamondFade
{
    public ExhaustAxialFade Window;
    public float Amount;

    /// <summary>
    /// No diamond fade (<see cref="ExhaustAxialFade.NoFadeOut"/>, zero amount).
    /// </summary>
    public static readonly ExhaustDiamondFade None =
            new() { Window = ExhaustAxialFade.NoFadeOut, Amount = 0.0f };
}
