using System;
using System.Collections.Generic;
using System.Threading;
using Ellatix.Numerics;

namespace DORDEREN;

public partial class SequencePerformanceList
{
    // ISA sea level, used for sequences set to the atmospheric environment in the editor.
    private const float ATMOSPHERIC_PRESSURE = 101325f;

    /// <summary>
    /// Runs the sequences in order over a copy of the tree's propellant masses. Each sequence
    /// drops the parts its decouplers separate, starts the engine controllers it holds (engines
    /// started earlier keep burning) and drains their propellant until the next group to be
    /// jettisoned runs dry or every engine stops. The results replace the published performance list
    /// and total delta-v, and the list is no longer dirty. In flight, the sequences before the
    /// active one have already fired: the run starts at the active sequence with the engines that
    /// are burning now.
    /// </summary>
    private void Recompute()
    {
        this._dirty = false;

        var sequences = this._partTree.SequenceList.Sequences;
        var count = sequences.Length;
        var moles = this._partTree.Moles;
        if (moles == null)
        {
            Volatile.Write(ref this._performanceSequences, Array.Empty<SequencePerformance>());
            Volatile.Write(ref this._totalDeltaV, 0f);
            return;
        }

        var molesCount = moles.States.Length;
        if (this._simMoleMass.Length < molesCount)
        {
            this._simMoleMass = new float[molesCount];
            this._drainRate = new float[molesCount];
            this._moleUnburnable = new float[molesCount];
        }

        var moleStates = moles.States;
        for (var i = 0; i < molesCount; i++)
        {
            this._simMoleMass[i] = moleStates[i].Mass;
            this._moleUnburnable[i] = 0f;
        }

        this.SnapshotSequenceParts(sequences, count);
        this.SnapshotJettisonSequences(count);

        this._attachedParts.Clear();
        var remainingInertMass = 0f;
        foreach (var part in this._partTree.Parts)
        {
            this._attachedParts.Add(part);
            remainingInertMass += part.InertMass?.MassPropertiesAsmb.Props.Mass ?? 0f;
        }

        foreach (var slot in this._activeCores)
            slot.Active = false;
        this._activeCoreCount = 0;

        var firstSequence = 0;
        if (this._flightMode)
        {
            var activeNumber = this._partTree.SequenceList.ActiveSequence;
            for (var k = 0; k < count; k++)
            {
                if (sequences[k].Number != activeNumber) continue;
                firstSequence = k;
                break;
            }

            var engines = this._partTree.Modules.Get<EngineController>();
            for (var i = 0; i < engines.Length; i++)
                if (engines[i].IsActive)
                    this.RegisterController(engines[i], this._flightAmbientPressure);
        }

        if (this._performanceScratch.Length != count)
            this._performanceScratch = new SequencePerformance[count];

        var totalDeltaV = 0f;
        for (var k = 0; k < count; k++)
        {
            var sequence = sequences[k];
            var performance = new SequencePerformance
            {
                AttachedParts = new HashSet<Part>(),
                Propellants = new List<SequencePropellantInfo>(),
                Phases = new List<SequencePhaseInfo>(),
                PhaseEngineParts = new List<HashSet<Part>>(),
            };

            // The parts this sequence separates drop away with the engines on them before its engines
            // start, as staging fires its decouplers and engines together.
            foreach (var (instanceId, jettisonIdx) in this._jettisonSequenceIdx)
            {
                if (jettisonIdx != k) continue;
                foreach (var part in this._partTree.Parts)
                {
                    if (part.InstanceId != instanceId) continue;
                    this.JettisonPart(part, ref remainingInertMass);
                    break;
                }
            }

            for (var i = 0; i < this._activeCoreCount; i++)
            {
                var core = this._activeCores[i];
                if (core.Active && !this._attachedParts.Contains(core.EnginePart))
                    core.Active = false;
            }

            if (k >= firstSequence)
            {
                var ambientPressure = this._flightMode
                    ? this._flightAmbientPressure
                    : sequence.Environment == PerformanceEnvironment.Atmospheric ? ATMOSPHERIC_PRESSURE : 0f;

                // The engine controllers of this sequence's parts that are still attached start.
                foreach (var part in this._sequencePartsScratch[k])
                {
                    if (!this._attachedParts.Contains(part)) continue;
                    foreach (var module in part.GetSubtreeSequencedModules())
                        if (module is EngineController controller && controller.Sequence == sequence.Number)
                            this.RegisterController(controller, ambientPressure);
                }

                var wetMass = remainingInertMass + this.SumAttachedMoleMass(molesCount);
                var thrust = float3.Zero;
                var massFlowRate = 0f;
                for (var i = 0; i < this._activeCoreCount; i++)
                {
                    var core = this._activeCores[i];
                    if (!core.Active) continue;
                    thrust += core.ThrustVec;
                    massFlowRate += core.MassFlowRate;
                }

                this._touchedMoleIdx.Clear();
                this._propellantMoleIdx.Clear();
                this.SnapshotPropellantStarts(performance.Propellants, out var solidResidueMass);
                this.ComputeCutoffParts(k);
                this.RunDrainSimulation(performance.Propellants, performance.Phases, performance.PhaseEngineParts, wetMass,
                    out var burnedFuel, out var deltaV);

                var thrustMagnitude = thrust.Length();
                var g0 = (float)Constants.STANDARD_GRAVITY;
                performance.DeltaV = deltaV;
                performance.Thrust = thrustMagnitude;
                performance.MassFlowRate = massFlowRate;
                performance.Isp = massFlowRate > 0f ? thrustMagnitude / (massFlowRate * g0) : 0f;
                performance.Twr = wetMass > 0f ? thrustMagnitude / (wetMass * g0) : 0f;
                performance.WetMass = wetMass;
                performance.InertMass = remainingInertMass;
                performance.FuelMass = MathF.Max(0f, wetMass - remainingInertMass);
                performance.BurnedFuelMass = burnedFuel;
                performance.SolidResidueMass = solidResidueMass;
                foreach (var part in this._attachedParts)
                    performance.AttachedParts.Add(part);
                totalDeltaV += deltaV;
            }

            this._performanceScratch[k] = performance;
        }

        // The finished list is published and the old one becomes the next scratch.
        var finished = this._performanceScratch;
        this._performanceScratch = Volatile.Read(ref this._performanceSequences);
        Volatile.Write(ref this._performanceSequences, finished);
        Volatile.Write(ref this._totalDeltaV, totalDeltaV);
    }

    // Registers each core of an engine controller at full throttle at the given ambient pressure,
    // with its thrust in the vehicle's assembly axes.
    private void RegisterController(EngineController controller, float ambientPressure)
    {
        var enginePart = controller.Parent.FullPart;
        var centerOfMass = this._partTree.StaticMassPropsAsmb.Offset;
        var cores = controller.Cores.AsSpan();
        for (var i = 0; i < cores.Length; i++)
        {
            var core = cores[i];
            if (core.Rocket == null) continue;
            // A core registered already (in flight, or by an earlier sequence) keeps its slot.
            var registered = false;
            for (var k = 0; k < this._activeCoreCount; k++)
                if (this._activeCores[k].Active && ReferenceEquals(this._activeCores[k].Core, core))
                    registered = true;
            if (registered) continue;

            var data = RocketControllerData.ComputeFromCores(cores.Slice(i, 1), centerOfMass, ambientPressure, 1f);
            if (data.MassFlowRateMax <= 0f) continue;
            this.RegisterDrainCore(enginePart, core, data.ThrustMax, data.MassFlowRateMax);
        }
    }

    // Propellant still aboard: the simulated mass of every mole on an attached part.
    private float SumAttachedMoleMass(int molesCount)
    {
        var modules = this._partTree.Moles.Modules;
        var mass = 0f;
        for (var i = 0; i < molesCount && i < modules.Length; i++)
        {
            var mole = modules[i];
            if (this._attachedParts.Contains(mole.Parent.FullPart))
                mass += this._simMoleMass[mole.StatesIdx];
        }

        return mass;
    }
}
