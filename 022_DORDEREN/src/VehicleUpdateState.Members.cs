/*
 * Holds one vehicle's working state for a simulation pass: a read-only vehicle, plus an UpdateData
 * record that collects pending new values such as flight plan, attitude, properties and module
 * states. The Current* properties return a pending value when one is set and otherwise fall back
 * to the vehicle's own. PrepareFromWorker resets per-pass scratch fields and grows the nozzle
 * buffer before physics work. Module, propellant and nozzle-statistics methods then write into
 * UpdateData, and the flight-plan methods rebuild trajectories and their cached points.
 * CollisionAvoidancePair is one object shared by two vehicle states; Dispose flags every pair this
 * state holds as exonerated and empties its list.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Buffers;

namespace DORDEREN;

public sealed partial class VehicleUpdateState : IDisposable
{
    public readonly Vehicle ReadOnlyVehicle;
    public PhysicsBubble? Bubble { get; internal set; }

    public bool UseHighFidelityOceanPhysics;

    public ManualControlInputs ManualControlInputs;

    public CharacterControlInputs CharacterControlInputs;

    public KittenLocomotionTuning LocomotionTuning;

    public LadderWorkerInputs LadderWorkerInputs;

    /// <summary>
    /// Fixed-capacity storage; PrepareLadderFromVehicle fills a prefix of it, and only the first
    /// LadderNodeCount entries are meaningful.
    /// </summary>
    public readonly LadderNode[] LadderNodes;

    public int LadderNodeCount;

    public FlightComputerNavigation FlightComputerNavigation;
    public FlightComputerOutput FlightComputerOutput;
    public Disturbances[] Disturbances;
    public LocomotionCommand LocomotionCommand;
    public LocomotionState LocomotionState;
    /// <summary>
    /// May be longer than NumActiveNozzles; only the first NumActiveNozzles entries are valid, as
    /// GetActiveNozzles exposes. PrepareFromWorker grows it to at least the vehicle's rocket nozzle
    /// module count and never shrinks it.
    /// </summary>
    public MemoryOwner<ActiveNozzle> ActiveNozzlesBuffer;
    public int NumActiveNozzles;
    /// <summary>The drag area, m², of the vehicle's chute canopies out this substep.</summary>
    public float ChuteCdA;
    public ActionSphere ActionSpherePhys;
    /// <summary>
    /// Both cluster links are set to -1 by PrepareFromWorker at the start of each pass.
    /// </summary>
    public int ClusterLeader;
    public int NextClusterFollower;
    public BepuHandles BepuHandles;

    /// <summary>
    /// Collision-avoidance pairs this vehicle belongs to.
    /// </summary>
    public readonly List<CollisionAvoidancePair> CollisionAvoidancePairs = [];

    public CollisionAvoidancePair? LadderSuppressionPair;

    public double3 LadderParkOffsetHostBody;

    public doubleQuat LadderParkKitten2HostBody;

    /// <summary>This vehicle's decoupler axis in bubble-physics coordinates.</summary>
    public double3 DecouplerAxisPhys;

    public VehicleUpdateData UpdateData;
    public DockingEvent? DockingEvent;
    public GroundImpactEvent? GroundImpactEvent;
    public UniverseTime LastGroundImpactTime;
    public WaterSplashEvent? WaterSplashEvent;
    public UniverseTime LastWaterSplashTime;
    public VehicleDestructionEvent? DestructionEvent;
    /// <summary>
    /// Both peaks are zeroed by PrepareFromWorker, so they cover one pass only.
    /// </summary>
    public double PeakGLoad, PeakDynamicPressure;
    public double FilteredGLoad;
    public bool HadVehicleContactThisFrame;
    public TerrainPatchState TerrainPatchState;
    public UniverseTime NextCoastRailCheckTime = UniverseTime.BeginningOfTime;
    public bool IsControlled;
    public bool IsKitten;
    public bool PreMmuCaptured;
    public float PreMmuRateLimit;
    public FlightComputerRollMode PreMmuRollMode;
    public float KittenServoImpulseBudget;
    public KittenServoPrecomp KittenServoPrecomp;

    /// <summary>Accumulates terrain contact normals.</summary>
    public float3 TerrainContactNormalSumPhys;

    public int TerrainContactNormalCount;

    public PatchedConic? KnownBandEntryPatch;

    public UniverseTime KnownBandEntryTime;

    public UniverseTime? CachedImpactLeadEndTime;

    public double CachedImpactLeadSeconds;

    private const double MinActionSphereTime = 2.0;

    public string Id => ReadOnlyVehicle.Id;
    /// <summary>
    /// Reads the first patch of the pending flight plan when one exists, so orbit queries see
    /// changes made earlier in the same pass.
    /// </summary>
    public PatchedConic CurrentPatch => UpdateData.NewFlightPlan?.FirstPatch ?? ReadOnlyVehicle.Patch;
    public Orbit CurrentOrbit => CurrentPatch.Orbit;
    public doubleQuat CurrentBody2Cce => UpdateData.NewBody2Cce ?? ReadOnlyVehicle.Body2Cce;
    public double3 CurrentBodyRates => UpdateData.NewBodyRates ?? ReadOnlyVehicle.BodyRates;
    public FlightPlan CurrentFlightPlan => UpdateData.NewFlightPlan ?? ReadOnlyVehicle.FlightPlan;
    public FlightComputer FlightComputer => UpdateData.NewFlightComputer;

    /// <summary>
    /// Returns a reference into UpdateData rather than a copy, so assignments through Origin or
    /// Kinematic change the pending state directly.
    /// </summary>
    public ref BubbleOrigin Origin
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => ref UpdateData.NewOrigin;
    }

    public ref KinematicStates Kinematic
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => ref UpdateData.NewKinematicStates;
    }

    public ReadOnlySpan<ActiveNozzle> GetActiveNozzles() => ActiveNozzlesBuffer.Span[..NumActiveNozzles];

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool AnyActuatorActive() => UpdateData.RocketCores.GlobalState.IsAnyFiring;

    /// <summary>
    /// Sets ValuesUpdated before handing out the writable span, so any caller is treated as a
    /// writer even if it only reads.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Span<MoleState> GetNewMoleStates()
    {
        UpdateData.Moles.GlobalState.ValuesUpdated = true;
        return UpdateData.Moles.GetNewStates();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ref VehicleProperties GetNewProps()
    {
        var updateData = UpdateData;
        updateData.NewVehicleProperties ??= ReadOnlyVehicle.Props;
        // DangerousGetValueOrNullReference yields a ref to the value stored inside the nullable
        // field, letting callers edit the pending properties in place.
        return ref CommunityToolkit.HighPerformance.NullableExtensions.DangerousGetValueOrNullReference(ref UpdateData.NewVehicleProperties);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ref PhysicsEnvironment GetNewEnvironment()
    {
        var updateData = UpdateData;
        updateData.NewPhysicsEnvironment ??= ReadOnlyVehicle.PhysicsEnvironment;
        return ref CommunityToolkit.HighPerformance.NullableExtensions.DangerousGetValueOrNullReference(ref UpdateData.NewPhysicsEnvironment);
    }

    /// <summary>
    /// The horizon is clamped to at least MinActionSphereTime; for example, dt = 0.02 computes the
    /// sphere over 2.0 seconds, while dt = 5 uses 5.
    /// </summary>
    public ActionSphere ComputeKinematicActionSpherePhys(double dt) =>
        Kinematic.ComputeActionSpherePhys(Math.Max(dt, MinActionSphereTime));

    public void InitializeUpdateData()
    {
        // Replaces the whole pending record. FlightComputerOutput is rebuilt right after because
        // it wraps the controllers of this new record, and the old output would still point at the
        // old controllers.
        UpdateData = new(ReadOnlyVehicle, TerrainPatchState.QuadResolution);
        FlightComputerOutput = new FlightComputerOutput(
            UpdateData.GimbalControllers,
            UpdateData.ThrusterControllers,
            UpdateData.EngineControllers
        );
    }

    public void PrepareCharacterFromVehicle(in CharacterControlInputs characterControlInputs,
        in KittenLocomotionTuning locomotionTuning)
    {
        CharacterControlInputs = characterControlInputs;
        LocomotionTuning = locomotionTuning;
    }

    public void PrepareLadderFromVehicle(in LadderWorkerInputs inputs,
        ReadOnlySpan<LadderNode> currentChainNodes)
    {
        LadderWorkerInputs = inputs;
        // Extra chain nodes are dropped silently; for example, 10 incoming nodes with a capacity
        // of 8 copies the first 8 and sets the count to 8.
        LadderNodeCount = int.Min(currentChainNodes.Length, LadderNodes.Length);
        currentChainNodes[..LadderNodeCount].CopyTo(LadderNodes);
    }

    public ReadOnlySpan<LadderNode> GetLadderNodes() => LadderNodes.AsSpan(0, LadderNodeCount);

    /// <summary>
    /// Per-pass reset called before the physics work. The nozzle buffer is reallocated only when it
    /// is too small, and the old buffer is disposed first so its pooled memory is returned.
    /// </summary>
    public void PrepareFromWorker(double dt)
    {
        int numNozzles = ReadOnlyVehicle.Parts.RocketNozzles.NumModules;
        if (ActiveNozzlesBuffer.Length < numNozzles)
        {
            ActiveNozzlesBuffer.Dispose();
            ActiveNozzlesBuffer = MemoryOwner<ActiveNozzle>.Allocate(numNozzles);
        }

        NumActiveNozzles = 0;
        ClusterLeader = -1;
        NextClusterFollower = -1;
        DockingEvent = null; // Not well defined if multiple events are triggered at once
        PeakGLoad = 0;
        PeakDynamicPressure = 0;
        HadVehicleContactThisFrame = false;

        // A zero or negative dt keeps the previous structural load instead of clearing it.
        if (dt > 0)
        {
            UpdateData.NewStructuralLoad = default;
        }
    }

    /// <summary>
    /// Unlike SnapOrigin, this forwards the origin change without adding anything to the
    /// accumulated position or velocity deltas.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void UpdateToPropagatedOrigin(in BubbleOrigin origin) => GetNewStates().UpdateToPropagatedOrigin(origin);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SnapOrigin(in BubbleOrigin origin, in double3 positionDeltaBubNew, in double3 velocityDeltaBubNew)
    {
        // The deltas are added to the running totals before the states are snapped, so the totals
        // cover every snap made in the pass.
        UpdateData.AccumulatedPosDeltaBubble += positionDeltaBubNew;
        UpdateData.AccumulatedVelDeltaBubble += velocityDeltaBubNew;
        GetNewStates().SnapOrigin(origin, positionDeltaBubNew, velocityDeltaBubNew);
    }

    public void UpdateKinematicOrigin(in BubbleOrigin newOrigin)
    {
        // When TryUpdateKinematicOrigin fails, the method returns early and leaves the accumulated
        // deltas unchanged.
        if (!GetNewStates().TryUpdateKinematicOrigin(newOrigin, Id,
                out var positionDeltaBubNew, out var velocityDeltaBubNew))
        {
            return;
        }
        UpdateData.AccumulatedPosDeltaBubble += positionDeltaBubNew;
        UpdateData.AccumulatedVelDeltaBubble += velocityDeltaBubNew;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void UpdateModules(SimStep step)
    {
        // All module updaters share this one context. They run in the fixed sequence below, each
        // against the same read-only states.
        var ctx = new ModuleUpdateContext
        {
            Step = step,
            States = GetReadOnlyStates(),
            Modules = ReadOnlyVehicle.Parts.Modules,
            Updaters = UpdateData.Updaters,
            Ctrl2Body = ReadOnlyVehicle.Ctrl2Body,
        };

        Gimbal.UpdateModules(ctx);
        Tank.UpdateTransfers(ctx);
        ThrusterController.UpdateModules(ctx);
        Rocket.UpdateRockets(ctx);
        FxTemperature.UpdateModules(ctx);
        FxWetness.UpdateModules(ctx);
        Generator.UpdateModules(ctx);
        SolarPanel.UpdateModules(ctx);
        PowerConsumer.UpdateModules(ctx);
        SolarTracker.UpdateModules(ctx);
        KeyframeAnimationModule.UpdateModules(ctx);
        Mole.UpdateModules(ctx);
        // Overwritten on every call with the value the parachute update returns, so it reflects
        // only the latest substep.
        ChuteCdA = Parachute.UpdateModules(ctx);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ConsumePropellantFromActiveNozzles(double intraStepTime, double dt)
    {
        // The early return also avoids GetNewMoleStates and GetNewProps, so mole states are not
        // flagged as updated when nothing fires.
        if (NumActiveNozzles == 0)
        {
            return;
        }
        var stores = UpdateData.SubstanceStores;
        var moles = GetNewMoleStates();
        GetNewProps().ConsumePropellantFromActiveNozzles(intraStepTime, dt, stores, moles, GetActiveNozzles());
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ClearRocketNozzleStatistics()
    {
        // Skips fetching writable nozzle states when no statistic needs clearing.
        if (!AreAnyRocketNozzleStatisticsNonzero())
        {
            return;
        }

        var rocketNozzleStates = UpdateData.RocketNozzles.GetNewStates();
        for (int i = 0; i < rocketNozzleStates.Length; i++)
        {
            ref var s = ref rocketNozzleStates[i];
            s.ClearStatistics();
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void AccumulateRocketNozzleStepData(float dt)
    {
        // Does nothing unless new nozzle states already exist; FinalizeRocketNozzleStatistics
        // applies the same guard.
        if (!UpdateData.RocketNozzles.HasNewStates())
        {
            return;
        }

        var rocketNozzleStates = UpdateData.RocketNozzles.GetNewStates();
        for (int i = 0; i < rocketNozzleStates.Length; i++)
        {
            ref var s = ref rocketNozzleStates[i];
            s.AccumulateStepData(dt);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void FinalizeRocketNozzleStatistics(float dt)
    {
        if (!UpdateData.RocketNozzles.HasNewStates())
        {
            return;
        }

        var rocketNozzleStates = UpdateData.RocketNozzles.GetNewStates();
        for (int i = 0; i < rocketNozzleStates.Length; i++)
        {
            ref var s = ref rocketNozzleStates[i];
            s.FinalizeStepData(dt);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetCurrentOrbit(Orbit currentOrbit, KeyHash idHash, bool computeFirstPatchTransition = true)
    {
        // Clears the pending state vectors so the orbit set below becomes the source of the
        // vehicle's state.
        UpdateData.NewStateVectors = null;

        // Orbit is fully specified mathematically, so we can simply create a
        // new flight plan that starts with the current orbit.
        UpdateData.NewFlightPlan ??= FlightPlan.CreateUninitialized(idHash);
        UpdateData.NewFlightPlan.ImpactClearanceMargin = ReadOnlyVehicle.BoundingSphereRadiusBody;
        UpdateData.NewFlightPlan.SetFirstOrbit(currentOrbit);

        if (computeFirstPatchTransition)
        {
            // When false, only the first orbit is set and the next patch transition is left
            // uncomputed.
            UpdateData.NewFlightPlan.ComputeUpToNextPatch();
        }
    }

    public void RecalculateFlightPlan(bool computePoints)
    {
        var wasImpactSearchResolved = false;
        var previousFlightPlan = CurrentFlightPlan;
        // Applies only when nothing is pending and the current plan's impact search is unresolved.
        // The plan is cloned, and each patch's cached points are copied into a newly allocated
        // buffer, so the clone does not share the previous plan's buffers.
        if (UpdateData.NewFlightPlan is null && previousFlightPlan.ImpactSearchUnresolved)
        {
            UpdateData.NewFlightPlan = new FlightPlan(previousFlightPlan);
            wasImpactSearchResolved = true;
            for (int i = 0; i < UpdateData.NewFlightPlan.Patches.Count; ++i)
            {
                var points = previousFlightPlan.Patches[i].Orbit.CachedPoints;
                if (points.Length <= 0) continue;
                var pointsCopy = MemoryOwner<OrbitPointCce>.Allocate(points.Length);
                points.CopyTo(pointsCopy.Span);
                UpdateData.NewFlightPlan.Patches[i].Orbit.UpdateCachedPoints(pointsCopy);
            }
        }

        // Otherwise the plan is rebuilt from the current plan's first orbit, and later patches are
        // recomputed by ComputeCompleteTrajectory.
        UpdateData.NewFlightPlan ??= new FlightPlan(previousFlightPlan.Patches[0].Orbit, previousFlightPlan.IdHash);
        UpdateData.NewFlightPlan.ImpactClearanceMargin = ReadOnlyVehicle.BoundingSphereRadiusBody;
        UpdateData.NewFlightPlan.ComputeCompleteTrajectory(out _);

        // If recomputing the clone resolved the impact search, every patch's points are
        // regenerated, because the copied points came from the unresolved trajectory.
        if (wasImpactSearchResolved && !UpdateData.NewFlightPlan.ImpactSearchUnresolved)
        {
            computePoints = true;
        }

        UpdateData.NewFlightPlan.CalculateTargetNodes(ReadOnlyVehicle.Target, true);

        // With computePoints set, every patch gets newly generated points. Otherwise only patches
        // whose cached point buffer is empty are filled.
        if (computePoints)
        {
            foreach (var patch in UpdateData.NewFlightPlan.Patches)
            {
                var points = UpdateTaskUtils.GenerateSpacedPoints(patch);
                patch.Orbit.UpdateCachedPoints(points);
            }
        }
        else
        {
            foreach (var patch in UpdateData.NewFlightPlan.Patches)
            {
                if (patch.Orbit.CachedPoints.Length > 0)
                {
                    continue;
                }

                patch.Orbit.UpdateCachedPoints(UpdateTaskUtils.GenerateSpacedPoints(patch));
            }
        }

        // Set after either branch, since every patch now has a non-empty point set or was just
        // generated.
        UpdateData.NewFlightPlan.HasCachedPoints = true;
    }

    public void RecalculateBurnPlan()
    {
        // Uses the pending flight plan when one exists, so burn plans start from the trajectory
        // recomputed in this pass.
        UpdateData.NewFlightComputer.CalculateNewFlightPlans(
            UpdateData.NewFlightPlan ?? CurrentFlightPlan, ReadOnlyVehicle.Hash, UpdateData.NewBurnFlightPlans);
        // Only the burn plan at this index calls CalculateTargetNodes with true; all other burn
        // plans pass false.
        int finalNontrivialBurnIdx = UpdateData.NewFlightComputer.BurnPlan.FindFinalNontrivialBurnIndex();
        for (int i = 0; i < UpdateData.NewBurnFlightPlans.Count; i++)
        {
            var burnPlan = UpdateData.NewBurnFlightPlans[i];
            burnPlan.CalculateTargetNodes(ReadOnlyVehicle.Target, i == finalNontrivialBurnIdx);

            foreach (var patch in burnPlan.Patches)
            {
                var points = UpdateTaskUtils.GenerateSpacedPoints(patch);
                patch.Orbit.UpdateCachedPoints(points);
            }
        }
    }

    /// <summary>
    /// Returns the part associated with a dynamic-compound collider sub-shape index.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetContactPart(int subShapeIdx, [NotNullWhen(true)] out Part? part)
    {
        // On the false path, part is left uninitialized; callers must check the return value
        // before reading it.
        Unsafe.SkipInit(out part);

        var contactGeomParts = BepuHandles.ColliderParts;
        // Succeeds only when the body collider is a BigCompound and the index is below the length
        // of the collider part array.
        if (BepuHandles.CollisionGeomBody.Type != BepuPhysics.Collidables.BigCompound.TypeId
            || subShapeIdx >= contactGeomParts.Length)
        {
            return false;
        }

        part = contactGeomParts[subShapeIdx];
        return true;
    }

    public void Dispose()
    {
        // Detaches the vehicle from its bubble before the handles and buffers are released.
        if (Bubble is { } bubble)
        {
            ReadOnlyVehicle.RemoveFromBubble(bubble);
        }

        // Exonerate any surviving pairs before releasing them.
        foreach (var pair in CollisionAvoidancePairs) pair.Exonerated = true;
        CollisionAvoidancePairs.Clear();

        LadderSuppressionPair = null;
        BepuHandles.Dispose();
        UpdateData.Updaters.Dispose();
        ActiveNozzlesBuffer.Dispose();
        NumActiveNozzles = 0;
    }
}

/// <summary>
/// A single instance shared by two vehicle states. The private constructor means pairs come only
/// from Link, which adds the instance to both vehicles' lists.
/// </summary>
public sealed class CollisionAvoidancePair
{
    public readonly VehicleUpdateState A;
    public readonly VehicleUpdateState B;
    public bool OverlapThisStep;
    public bool Exonerated;
    public bool SuppressAllContacts;

    private CollisionAvoidancePair(VehicleUpdateState a, VehicleUpdateState b)
    {
        A = a;
        B = b;
    }

    public static CollisionAvoidancePair Link(VehicleUpdateState a, VehicleUpdateState b)
    {
        var pair = new CollisionAvoidancePair(a, b);
        a.CollisionAvoidancePairs.Add(pair);
        b.CollisionAvoidancePairs.Add(pair);
        return pair;
    }

    /// <summary>
    /// Compares by reference; B is returned only when self is A, so a state that belongs to neither
    /// side gets A.
    /// </summary>
    public VehicleUpdateState Other(VehicleUpdateState self) => ReferenceEquals(self, A) ? B : A;
}
