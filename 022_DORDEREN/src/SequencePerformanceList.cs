/*
 * Estimates, for each sequence of a part tree, the delta-v, the burn phases and the propellant
 * consumed, by simulating propellant drain. SetDirty marks results stale, and RecomputeIfDirty or
 * RecomputeForFlight recompute them. The snapshot steps map sequence numbers to indices, collect
 * each sequence's parts, and record the sequence at which decouplers drop each part. Engines enter
 * drain slots through RegisterDrainCore, and their cores report per-mole drain rates through a
 * DrainContext. RunDrainSimulation then advances in steps, each ending when the first draining
 * mole reaches its floor. Scratch collections are fields reused by every call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// One core waiting to be folded into a drain simulation step. A preparation stage fills
/// Core/EnginePart/Levels/Mix/UsableLevelCount/MassFlowRate/ThrustVec; a drain step may clear Active.
/// </summary>
public class CoreDrainState
{
    public RocketCore Core = null!;
    public Part EnginePart = null!;
    public ReactantMix Mix = null!;
    public Tank[][] Levels = [];
    public int UsableLevelCount;
    public float MassFlowRate;
    public float3 ThrustVec;
    /// <summary>
    /// Set only after TryPrepareDrain accepts the core; RunDrainSimulation clears it once
    /// TryAccumulateDrain fails.
    /// </summary>
    public bool Active;
}

/// <summary>Drain bookkeeping handed to cores while preparing and accumulating a drain step: the attached parts,
/// the simulated mole masses, the jettison sequence of each part, and the pending per-mole drain rates.</summary>
public readonly ref struct DrainContext
{
    public readonly HashSet<Part> Attached;
    /// <summary>
    /// Holding a span makes this a ref struct, so a context lives only on the stack;
    /// MakeDrainContext builds a fresh one per use.
    /// </summary>
    public readonly ReadOnlySpan<float> SimMoleMass;
    public readonly Dictionary<uint, int> JettisonAt;
    /// <summary>
    /// PendingMoleIdx and PendingRate are parallel: TryCommitCoreDrain adds PendingRate[i] to the
    /// drain rate of mole PendingMoleIdx[i].
    /// </summary>
    public readonly List<int> PendingMoleIdx;
    public readonly List<float> PendingRate;

    public DrainContext(HashSet<Part> attached, ReadOnlySpan<float> simMoleMass, Dictionary<uint, int> jettisonAt, List<int> pendingMoleIdx, List<float> pendingRate)
    {
        this.Attached = attached;
        this.SimMoleMass = simMoleMass;
        this.JettisonAt = jettisonAt;
        this.PendingMoleIdx = pendingMoleIdx;
        this.PendingRate = pendingRate;
    }
}

/// <summary>
/// Holds the performance caches for the sequences of a <see cref="PartTree"/>.
/// </summary>
public partial class SequencePerformanceList
{
    private readonly PartTree _partTree;

    /// <summary>Set by <see cref="RecomputeForFlight"/> for the duration of its one-off recompute and cleared
    /// before it returns.</summary>
    private bool _flightMode;
    private float _flightAmbientPressure;

    /// <summary>
    /// Number of leading _activeCores entries in use; slots past it are kept for reuse and still
    /// hold old data.
    /// </summary>
    private int _activeCoreCount;
    /// <summary>
    /// Starts dirty so the first RecomputeIfDirty computes.
    /// </summary>
    private bool _dirty = true;
    private float _totalDeltaV;

    private SequencePerformance[] _performanceSequences = Array.Empty<SequencePerformance>();
    private SequencePerformance[] _performanceScratch = Array.Empty<SequencePerformance>();
    /// <summary>
    /// These three arrays are indexed by mole StatesIdx: working masses changed by the drain, drain
    /// rates per second, and the mass floor each mole may not go below.
    /// </summary>
    private float[] _simMoleMass = Array.Empty<float>();
    private float[] _drainRate = Array.Empty<float>();
    private float[] _moleUnburnable = Array.Empty<float>();

    public SequencePerformanceList(PartTree partTree)
    {
        this._partTree = partTree;
    }

    public void SetDirty()
    {
        this._dirty = true;
        // Any change that dirties performance also flags the tree as having unsaved changes.
        this._partTree.HasUnsavedChanges = true;
    }

    public bool IsDirty => this._dirty;

    /// <summary>
    /// The value is read through Volatile so that readers on other threads see the latest published
    /// total.
    /// </summary>
    public float TotalDeltaV => Volatile.Read(in this._totalDeltaV);

    public ReadOnlySpan<SequencePerformance> PerformanceSequences =>
        Volatile.Read(ref this._performanceSequences).AsSpan();

    public float FindActiveSequenceDeltaV()
    {
        var activeId = this._partTree.SequenceList.ActiveSequence;
        var sequences = this._partTree.SequenceList.Sequences;
        var perfSeqs = this.PerformanceSequences;
        // Sequences and performance entries are paired by position, up to the shorter list. The
        // result is 0 when the active number isn't found within that range.
        for (var i = 0; i < sequences.Length && i < perfSeqs.Length; i++)
            if (sequences[i].Number == activeId) return perfSeqs[i].DeltaV;
        return 0f;
    }

    public void RecomputeIfDirty()
    {
        if (this._dirty) this.Recompute();
    }

    /// <summary>
    /// One-off recompute that uses the flight's actual ambient pressure. Flight mode is reset before returning,
    /// so the editor's own <see cref="RecomputeIfDirty"/> recomputes stay unaffected.
    /// </summary>
    public void RecomputeForFlight(float ambientPressure)
    {
        this._flightMode = true;
        this._flightAmbientPressure = ambientPressure;
        this.Recompute();
        this._flightMode = false;
    }

    private readonly List<List<Part>> _sequencePartsScratch = new();
    private readonly Dictionary<int, int> _sequenceIdxByNumber = new();
    private readonly HashSet<int> _partSequenceIdxScratch = new();

    /// <summary>
    /// Fills _sequencePartsScratch[k] with the parts whose subtree holds a module in sequence k,
    /// for the first count sequences. Scratch lists grow but never shrink, so entries at count or
    /// beyond keep stale contents.
    /// </summary>
    private void SnapshotSequenceParts(ReadOnlySpan<Sequence> sequences, int count)
    {
        while (this._sequencePartsScratch.Count < count) this._sequencePartsScratch.Add(new List<Part>());

        this._sequenceIdxByNumber.Clear();
        for (var k = 0; k < count; k++)
        {
            this._sequencePartsScratch[k].Clear();
            // If two sequences share a number, the later index wins.
            this._sequenceIdxByNumber[sequences[k].Number] = k;
        }

        foreach (var part in this._partTree.Parts)
        {
            if (!part.IsSequenceable) continue;

            this._partSequenceIdxScratch.Clear();
            foreach (var m in part.GetSubtreeSequencedModules())
            {
                if (!this._sequenceIdxByNumber.TryGetValue(m.Sequence, out var idx)) continue;
                // The set adds a part only once per sequence, even when several of its subtree
                // modules name that sequence. Modules naming an unknown sequence are ignored.
                if (this._partSequenceIdxScratch.Add(idx)) this._sequencePartsScratch[idx].Add(part);
            }
        }
    }

    private readonly Dictionary<uint, int> _jettisonSequenceIdx = new();
    private readonly HashSet<Part> _visited = new();
    private readonly Queue<Part> _bfsQueue = new();

    /// <summary>
    /// For each sequence k, finds enabled decouplers in sequence k among that sequence's parts. It
    /// then marks the separating branch, and every descendant, as jettisoned at k. Because k rises
    /// and TryAdd keeps the first entry, a part covered by decouplers in sequences 1 and 3 maps to
    /// 1.
    /// </summary>
    private void SnapshotJettisonSequences(int count)
    {
        this._jettisonSequenceIdx.Clear();
        for (var k = 0; k < count; k++)
        {
            foreach (var origin in this._sequencePartsScratch[k])
            {
                foreach (var m in origin.GetSubtreeSequencedModules())
                {
                    if (m is not Decoupler { IsEnabled: true } decoupler) continue;
                    if (!this._sequenceIdxByNumber.TryGetValue(decoupler.Sequence, out var decouplerK) || decouplerK != k) continue;
                    var connection = decoupler.Connector.Connection?.OtherPart(origin);
                    if (connection == null) continue;
                    // If the connected part is a tree child of origin, that child's branch
                    // separates; otherwise origin's own subtree is what leaves.
                    var groupRoot = origin.TreeChildren.Contains(connection) ? connection : origin;

                    this._visited.Clear();
                    this._bfsQueue.Clear();
                    this._visited.Add(groupRoot);
                    this._bfsQueue.Enqueue(groupRoot);
                    while (this._bfsQueue.Count > 0)
                    {
                        var part = this._bfsQueue.Dequeue();
                        this._jettisonSequenceIdx.TryAdd(part.InstanceId, k);
                        foreach (var child in part.TreeChildren)
                            if (this._visited.Add(child)) this._bfsQueue.Enqueue(child);
                    }
                }
            }
        }
    }

    private readonly HashSet<Part> _attachedParts = new();
    private readonly List<CoreDrainState> _activeCores = new();

    /// <summary>
    /// Only the first removal subtracts mass, so repeated calls have no effect. Parts without
    /// InertMass subtract 0.
    /// </summary>
    private void JettisonPart(Part part, ref float remainingInertMass)
    {
        if (this._attachedParts.Remove(part)) remainingInertMass -= part.InertMass?.MassPropertiesAsmb.Props.Mass ?? 0f;
    }

    private readonly HashSet<Part> _cutoffPartsScratch = new();
    private readonly List<Part> _activeEnginePartsScratch = new();

    /// <summary>
    /// Finds the earliest jettison index after sequenceIdx among the active engines, and collects
    /// the engines dropped at that index. Example: at sequence 0, engines jettisoned at 2, 2 and 4
    /// make the two engines at 2 the cutoff group. With no later jettison, the group stays empty.
    /// </summary>
    private void ComputeCutoffParts(int sequenceIdx)
    {
        this._cutoffPartsScratch.Clear();
        var nextJettisonIdx = int.MaxValue;
        for (var k = 0; k < this._activeCoreCount; k++)
        {
            if (!this._jettisonSequenceIdx.TryGetValue(this._activeCores[k].EnginePart.InstanceId, out var jettisonIdx)) continue;
            if (jettisonIdx > sequenceIdx && jettisonIdx < nextJettisonIdx) nextJettisonIdx = jettisonIdx;
        }

        if (nextJettisonIdx == int.MaxValue) return;
        for (var k = 0; k < this._activeCoreCount; k++)
            if (this._jettisonSequenceIdx.TryGetValue(this._activeCores[k].EnginePart.InstanceId, out var jettisonIdx) &&
                jettisonIdx == nextJettisonIdx)
                this._cutoffPartsScratch.Add(this._activeCores[k].EnginePart);
    }

    /// <summary>
    /// Returns true for an empty group as well, which is why RunDrainSimulation checks the count
    /// first.
    /// </summary>
    private bool IsCutoffGroupSpent()
    {
        for (var k = 0; k < this._activeCoreCount; k++)
            if (this._activeCores[k].Active && this._cutoffPartsScratch.Contains(this._activeCores[k].EnginePart)) return false;
        return true;
    }

    private void RegisterDrainCore(Part enginePart, RocketCore core, float3 thrustVec, float massFlowRate)
    {
        // The slot at _activeCoreCount is reused when present, otherwise a new one is appended. A
        // slot that TryPrepareDrain rejects isn't counted and is reused by the next registration.
        var slot = this._activeCoreCount < this._activeCores.Count ? this._activeCores[this._activeCoreCount] : this.AddDrainSlot();
        slot.Core = core;
        slot.EnginePart = enginePart;
        if (core is SolidMotor solid && massFlowRate > 0f)
        {
            // Pacing reads the current simulated masses, so _simMoleMass must be filled first.
            var pacedMassFlowRate = ComputeSolidPacingMassFlowRate(solid, this._simMoleMass, massFlowRate);
            if (pacedMassFlowRate != massFlowRate)
            {
                // Thrust scales with flow so that thrust per unit flow is unchanged. Example: 20
                // kN at 10 kg/s paced to 8 kg/s gives 16 kN.
                thrustVec *= pacedMassFlowRate / massFlowRate;
                massFlowRate = pacedMassFlowRate;
            }
        }

        slot.ThrustVec = thrustVec;
        slot.MassFlowRate = massFlowRate;
        var ctx = this.MakeDrainContext();
        if (!core.TryPrepareDrain(slot, in ctx)) return;
        slot.Active = true;
        this._activeCoreCount += 1;
    }

    // Paces a solid motor at its remaining burnable grain mass spread over the sampled burn time.
    private static float ComputeSolidPacingMassFlowRate(SolidMotor solid, ReadOnlySpan<float> simMoleMass, float ignitionMassFlowRate)
    {
        if (!solid.TrySampleThrustCurve(default(SolidMotor.ThrustCurveSamples), out var light) || light.BurnSeconds <= 0f)
            return ignitionMassFlowRate;

        var totalPropellantMass = 0f;
        foreach (var seg in solid.Stack.Segments)
            if (seg.Grain is { } g)
                totalPropellantMass += MathF.Max(0f, simMoleMass[g.StatesIdx] - seg.UnburnableGrainMass);

        return totalPropellantMass > 0f
            ? totalPropellantMass / light.BurnSeconds
            : ignitionMassFlowRate;
    }

    private CoreDrainState AddDrainSlot()
    {
        var slot = new CoreDrainState();
        this._activeCores.Add(slot);
        return slot;
    }

    private DrainContext MakeDrainContext() => new(this._attachedParts, this._simMoleMass, this._jettisonSequenceIdx, this._pendingMoleIdx, this._pendingRate);

    private readonly HashSet<int> _touchedMoleIdx = new();
    private readonly List<int> _propellantMoleIdx = new();
    private readonly List<int> _pendingMoleIdx = new();
    private readonly List<float> _pendingRate = new();

    /// <summary>
    /// Adds one entry for each distinct mole in attached tanks at usable levels of each active
    /// core. _touchedMoleIdx keeps a reactant shared by several cores to a single entry, credited
    /// to the first core. propellants and _propellantMoleIdx are appended together, and
    /// RunDrainSimulation relies on them staying index-aligned.
    /// </summary>
    private void SnapshotPropellantStarts(List<SequencePropellantInfo> propellants, out float solidResidueMass)
    {
        solidResidueMass = 0f;
        for (var k = 0; k < this._activeCoreCount; k++)
        {
            var core = this._activeCores[k];
            if (core.Core is SolidMotor solid)
            {
                solidResidueMass += this.SnapshotSolidStarts(solid, propellants);
                continue;
            }

            for (var level = 0; level < core.UsableLevelCount; level++)
            {
                var levels = core.Levels[level];
                if (levels == null) continue;
                foreach (var tank in levels)
                {
                    // Tanks on parts no longer attached, such as jettisoned parts, contribute
                    // nothing.
                    if (tank == null || !this._attachedParts.Contains(tank.Parent.FullPart)) continue;
                    foreach (var r in core.Mix.Reactants)
                    {
                        if (!tank.TryGetMole(r.Hash, out var mole) || !this._touchedMoleIdx.Add(mole.StatesIdx)) continue;

                        propellants.Add(new SequencePropellantInfo
                        {
                            TankPart = tank.Parent.FullPart,
                            MixName = core.Mix.Name,
                            ReactantName = r.SubstancePhase.Name,
                            MassFraction = r.MassFraction,
                            StartMass = this._simMoleMass[mole.StatesIdx],
                            ConsumedMass = 0f
                        });
                        this._propellantMoleIdx.Add(mole.StatesIdx);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Records the start mass of each attached solid grain segment and stores its
    /// <see cref="SolidGrainSegment.UnburnableGrainMass"/> as that mole's mass floor for the drain loop.
    /// Returns the summed unburnable mass.
    /// </summary>
    private float SnapshotSolidStarts(SolidMotor solid, List<SequencePropellantInfo> propellants)
    {
        var residueMass = 0f;
        foreach (var seg in solid.Stack.Segments)
        {
            if (seg.Grain is not { } grain || !this._attachedParts.Contains(seg.Parent.FullPart)) continue;
            if (!this._touchedMoleIdx.Add(grain.StatesIdx)) continue;

            propellants.Add(new SequencePropellantInfo
            {
                TankPart = seg.Parent.FullPart,
                MixName = solid.Reaction.Name,
                ReactantName = solid.Propellant.Name,
                MassFraction = 1f,
                StartMass = this._simMoleMass[grain.StatesIdx],
                ConsumedMass = 0f
            });
            // This floor makes the drain loop stop the grain at its unburnable mass instead of
            // zero.
            this._moleUnburnable[grain.StatesIdx] = seg.UnburnableGrainMass;
            residueMass += seg.UnburnableGrainMass;
            this._propellantMoleIdx.Add(grain.StatesIdx);
        }

        return residueMass;
    }

    /// <summary>
    /// Each step gathers the drain rates of active cores and runs until the first draining mole
    /// hits its floor. It then advances every mole and adds delta-v from F/mdot·ln(m0/m1). Example:
    /// 30000 N at 10 kg/s over 100 s from 5000 kg leaves 4000 kg, giving 3000·ln(1.25) ≈ 669 m/s.
    /// </summary>
    private void RunDrainSimulation(List<SequencePropellantInfo> propellants, List<SequencePhaseInfo> phases, List<HashSet<Part>> phaseEngineParts, float wetMassStart, out float burnedFuel, out float sequenceDeltaV)
    {
        burnedFuel = 0f;
        sequenceDeltaV = 0f;
        if (this._activeCoreCount == 0) return;

        var molesCount = this._partTree.Moles.States.Length;
        var remaining = wetMassStart;
        var ctx = this.MakeDrainContext();
        // Each step empties at least one mole, so moles plus cores plus a margin bounds the number
        // of steps.
        var maxIter = molesCount + this._activeCoreCount + 4;
        for (var iter = 0; iter < maxIter; iter++)
        {
            Array.Clear(this._drainRate, 0, molesCount);
            var totalThrust = float3.Zero;
            var totalMassFlow = 0f;
            var anyActive = false;
            var activeEnginesThisStep = 0;
            this._activeEnginePartsScratch.Clear();
            for (var k = 0; k < this._activeCoreCount; k++)
            {
                var core = this._activeCores[k];
                if (!core.Active) continue;
                // A core that fails to accumulate stays inactive for the rest of the run.
                if (!this.TryCommitCoreDrain(core, in ctx))
                {
                    core.Active = false;
                    continue;
                }

                anyActive = true;
                activeEnginesThisStep++;
                totalThrust += core.ThrustVec;
                totalMassFlow += core.MassFlowRate;
                this._activeEnginePartsScratch.Add(core.EnginePart);
            }

            if (!anyActive) break;
            // Stop once every engine of the next jettisoned group has run dry.
            if (this._cutoffPartsScratch.Count > 0 && this.IsCutoffGroupSpent()) break;

            var durationSeconds = float.MaxValue;
            var anyDrain = false;
            for (var k = 0; k < molesCount; k++)
            {
                if (this._drainRate[k] <= 0f) continue;
                anyDrain = true;
                // Each draining mole's time to its floor; the smallest wins. Example: 50 kg above
                // the floor at 5 kg/s gives 10 s, and 30 kg at 1 kg/s gives 30 s, so the step
                // lasts 10 s.
                var t = (this._simMoleMass[k] - this._moleUnburnable[k]) / this._drainRate[k];
                if (t < durationSeconds) durationSeconds = t;
            }

            if (!anyDrain) break;
            for (var k = 0; k < molesCount; k++)
            {
                if (this._drainRate[k] <= 0f) continue;
                var drained = this._drainRate[k] * durationSeconds;
                var floor = this._moleUnburnable[k];
                var next = this._simMoleMass[k] - drained;
                // Clamp to the floor, allowing a small relative margin for float32 drift.
                this._simMoleMass[k] = next <= floor + drained * 1e-6f ? floor : next;
            }

            var movedMass = totalMassFlow * durationSeconds;
            var thrustMagnitude = totalThrust.Length();
            var afterMass = MathF.Max(0f, remaining - movedMass);
            var iterDeltaV = 0f;
            // Delta-v is skipped when any term is zero, which avoids dividing by zero and taking
            // the log of infinity.
            if (afterMass > 0f && remaining > 0f && totalMassFlow > 0f && thrustMagnitude > 0f)
                iterDeltaV = thrustMagnitude / totalMassFlow * MathF.Log(remaining / afterMass);

            // A step merges into the previous phase when the engine count matches, even if the
            // engines differ. Merged steps add only delta-v and duration, so thrust and flow are
            // those of the phase's first step.
            if (phases.Count > 0 && phases[^1].ActiveEngineCount == activeEnginesThisStep)
            {
                var last = phases[^1];
                last.DeltaV += iterDeltaV;
                last.Duration += durationSeconds;
                phases[^1] = last;
            }
            else
            {
                var phaseIdx = phases.Count;
                phases.Add(new SequencePhaseInfo
                {
                    DeltaV = iterDeltaV,
                    Duration = durationSeconds,
                    Thrust = thrustMagnitude,
                    MassFlowRate = totalMassFlow,
                    ActiveEngineCount = activeEnginesThisStep
                });
                while (phaseEngineParts.Count <= phaseIdx) phaseEngineParts.Add(new HashSet<Part>());
                // Sets are reused across runs and grown to match the phase index, so each one is
                // cleared before filling.
                var parts = phaseEngineParts[phaseIdx];
                parts.Clear();
                foreach (var p in this._activeEnginePartsScratch) parts.Add(p);
            }

            sequenceDeltaV += iterDeltaV;
            burnedFuel += movedMass;
            remaining = afterMass;
        }

        for (var k = 0; k < propellants.Count; k++)
        {
            var p = propellants[k];
            p.ConsumedMass = p.StartMass - this._simMoleMass[this._propellantMoleIdx[k]];
            propellants[k] = p;
        }
    }

    /// <summary>
    /// The core appends its rates to the pending lists, which are cleared first. On failure nothing
    /// reaches _drainRate.
    /// </summary>
    private bool TryCommitCoreDrain(CoreDrainState core, in DrainContext ctx)
    {
        this._pendingMoleIdx.Clear();
        this._pendingRate.Clear();
        if (!core.Core.TryAccumulateDrain(core, in ctx)) return false;

        for (var i = 0; i < this._pendingMoleIdx.Count; i++)
            this._drainRate[this._pendingMoleIdx[i]] += this._pendingRate[i];
        return true;
    }
}
