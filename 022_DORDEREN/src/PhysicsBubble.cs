using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using BepuPhysics;
using Ellatix.Concurrency;
using Ellatix.Logging;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance.Buffers;
using DORDEREN.Concurrency;

namespace DORDEREN;

public sealed partial class PhysicsBubble : IPooled
{
    public const float CONTACT_PHYSICS_RATE = 60;

    public static bool _forceOffRails;

    public SimStep SimStep;

    /// <summary>Monotonically increasing ID for compact stable references. Zero is reserved so it can be a default value.</summary>
    public int BubbleId { get; } = Interlocked.Increment(ref _nextBubbleId);


    /// <summary>
    /// Starts at zero and is pre-incremented, so the first bubble gets ID 1.
    /// </summary>
    private static int _nextBubbleId;

    public int NumVehicles => _vehicleStates.Count;

    /// <summary>
    /// Bubble origin
    /// </summary>
    public BubbleOrigin Origin;

    /// <summary>
    /// Orbit of bubble origin, if it is in orbit around <see cref="Origin.Parent"/>.
    /// </summary>
    public Orbit OriginOrbit;

    public IParentBody Parent => Origin.Parent;

    /// <summary>
    /// Vehicles in the bubble, sorted in descending order of mass.
    /// </summary>
    private readonly List<VehicleUpdateState> _vehicleStates = [];

    /// <summary>
    /// Collision avoidance pairs owned by this bubble's vehicles this frame. Rebuilt in <see cref="Prepare"/>.
    /// </summary>
    private readonly List<CollisionAvoidancePair> _collisionAvoidancePairs = [];


    /// <summary>
    /// Vehicles whose destruction is pending render apply. Drained by
    /// <see cref="ApplyRenderEventsToVehicles"/>.
    /// </summary>
    private readonly List<VehicleUpdateState> _pendingDestruction = [];

    /// <summary>
    /// Bubble topology change counter, incremented whenever a vehicle is added to or removed from this bubble.
    /// </summary>
    public int TopologyVersion { get; private set; }

    // Per-iteration scratch for VehiclePostJob, sized to vehicle count and reused across passes.
    private VehiclePostJob[] _vehiclePostJobBuffer = [];

    /// <summary>
    /// Reused scratch for <see cref="UpdateModulesJob"/> slots.
    /// </summary>
    private UpdateModulesJob[] _updateModulesJobBuffer = [];

    /// <summary>
    /// Reused scratch for <see cref="UnconstrainedVehicleStepJob"/> slots.
    /// </summary>
    private UnconstrainedVehicleStepJob[] _unconstrainedStepJobBuffer = [];

    public readonly BubbleClutterStatics GroundClutterStatics = new();

    /// <summary>
    /// Constraint solver rented from the pool for constrained frames; null otherwise.
    /// </summary>
    public ConstraintSim ConstraintSim;

    public PhysicsBubble(ConstraintSimPool simPool, IParentBody parent, UniverseTime time)
    {
        _simPool = simPool;
        Origin = BubbleOrigin.CreateZero(parent, time);
    }

    /// <summary>
    /// Reinitializes a pooled PhysicsBubble for a new worker batch without allocating new instances.
    /// </summary>
    internal void InitializeFromPool(IParentBody parent, UniverseTime time)
    {
        // Vehicles and pools are cleared by TryResetForPool; this resets only per-batch state.
        Origin = BubbleOrigin.CreateZero(parent, time);
        OriginOrbit = null;
        SimStep = default;
        IsResultsReady = false;
        _failed = false;
        _firstFailure = null;
        _lastLeader = null;
    }

    /// <summary>
    /// Leader of the previous step; a change of leader re-snaps the origin.
    /// </summary>
    private VehicleUpdateState _lastLeader = null;
    /// <summary>
    /// A sim last needed at 100 s is returned once NextTime passes 130 s.
    /// </summary>
    private const double SIM_RETAIN_SECONDS = 30;
    private UniverseTime _simLastNeededTime;

    private UniverseTime _terrainClearUntil;

    private readonly ConstraintSimPool _simPool;

    private UniverseTime _stepCurrentTime;
    private double _intraStepTime;
    private double _nextFlightComputerTime;
    private double _minFlightComputerDeltaTime;

    private const float KITTEN_STRENGTH_MULTIPLIER = 2.5f;
    private const double CoastRailClearSeconds = 3;
    private const double CoastRailRecheckSeconds = 0.5;
    private const double EventVerificationRefreshFraction = 0.5;
    private const int PARALLEL_VEHICLE_THRESHOLD = 2;
    private const float KITTEN_MMU_FACING_EPSILON_SQR = 0.0001f;
    private const double SEPARATRIX_TOLERANCE = 1e-6;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Prepare(SimStep simStep)
    {
        IsResultsReady = false;

        _failed = false;
        _firstFailure = null;

        SimStep = simStep;

        // Single pass per vehicle: prepare it for the step, drop its exonerated pairs and collect the pairs
        // it owns into the bubble-wide list.
        _collisionAvoidancePairs.Clear();
        // Runs after the caller has set the step; pairs are rebuilt from scratch each prepare.
        for (var i = 0; i < _vehicleStates.Count; i++)
        {
            var v = _vehicleStates[i];
            v.PrepareFromWorker(simStep.DeltaTime);

            var pairs = v.CollisionAvoidancePairs;
            // Backwards, so RemoveAt does not skip the next pair.
            for (var j = pairs.Count - 1; j >= 0; j--)
            {
                var p = pairs[j];
                if (p.Exonerated) { pairs.RemoveAt(j); continue; }
                // Collected only from its A side, so a pair listed by both vehicles enters the
                // bubble list once.
                if (ReferenceEquals(p.A, v)) _collisionAvoidancePairs.Add(p);
            }
        }
    }

    /// <summary>
    /// Clears the per-step overlap flags of all pairs before a collision avoidance pass.
    /// </summary>
    private void BeginCollisionAvoidancePass()
    {
        for (var i = 0; i < _collisionAvoidancePairs.Count; i++)
        {
            _collisionAvoidancePairs[i].OverlapThisStep = false;
        }
    }

    /// <summary>
    /// Exonerates and drops every pair that saw no overlap this step.
    /// </summary>
    private void EndCollisionAvoidancePass()
    {
        // Backwards for the same RemoveAt reason. Exonerated pairs are then removed from the
        // vehicles' own lists in the next Prepare.
        for (var i = _collisionAvoidancePairs.Count - 1; i >= 0; i--)
        {
            var pair = _collisionAvoidancePairs[i];
            if (pair.OverlapThisStep) continue;

            pair.Exonerated = true;
            _collisionAvoidancePairs.RemoveAt(i);
        }
    }

    private void ClearCollisionAvoidance()
    {
        // Every pair is exonerated before the list is cleared, so the vehicles drop them in the
        // next Prepare.
        for (var i = 0; i < _collisionAvoidancePairs.Count; i++)
        {
            _collisionAvoidancePairs[i].Exonerated = true;
        }
        _collisionAvoidancePairs.Clear();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void AddVehicle(VehicleUpdateState vehicleState)
    {
        _vehicleStates.Add(vehicleState);
        // The owner is set before registration in the constraint sim.
        vehicleState.Bubble = this;
        ++TopologyVersion;
        ConstraintSim?.AddVehicle(vehicleState);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void RemoveVehicle(VehicleUpdateState vehicleState)
    {
        // Removing a non-member is a no-op and leaves TopologyVersion unchanged.
        if (!_vehicleStates.Remove(vehicleState)) return;

        vehicleState.Bubble = null;
        ++TopologyVersion;
        ConstraintSim?.RemoveVehicle(vehicleState);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public IEnumerable<string> GetVehicleIds()
    {
        for (var i = 0; i < _vehicleStates.Count; i++)
        {
            yield return _vehicleStates[i].ReadOnlyVehicle.Id;
        }
    }

    /// <summary>
    /// Moves all vehicles from another bubble into this one.
    /// </summary>
    public void MergeFrom(PhysicsBubble otherBubble)
    {
        // Backwards, because RemoveVehicle shrinks the other bubble's list during the loop.
        for (var vehicleIndex = otherBubble._vehicleStates.Count - 1; vehicleIndex >= 0; --vehicleIndex)
        {
            var otherState = otherBubble._vehicleStates[vehicleIndex];
            otherBubble.RemoveVehicle(otherState);
            // The origin is re-expressed before AddVehicle, so a held constraint sim registers the
            // vehicle against this bubble's origin.
            otherState.UpdateKinematicOrigin(Origin);
            AddVehicle(otherState);
        }
    }

    public void PopulatePendingExclusions(List<BubbleClutterStatics.ClutterInstanceKey> destination)
        => GroundClutterStatics.PopulatePendingExclusions(destination);

    public void RemoveExcludedClutterInstance(in BubbleClutterStatics.ClutterInstanceKey instance)
    {
        ConstraintSim sim = ConstraintSim;
        // Only instances of this bubble's parent celestial are removed, and only while a
        // constraint sim exists.
        if (sim == null || Parent is not Celestial parentCelestial || parentCelestial.Hash != instance.CelestialHash) return;
        GroundClutterStatics.RemoveInstance(sim, in instance);
    }

    public void SyncGroundClutterStatics()
    {
        ConstraintSim sim = ConstraintSim;
        if (sim == null) return;

        GroundClutterRenderer renderer = Program.GetPlanetRenderer()?.GroundClutterRenderer;
        // Any failed precondition clears the statics instead of leaving stale colliders.
        if (renderer == null
            || !GameSettings.GetGroundClutterCollisions()
            || !BubbleFrameEx.IsCcf(Origin.BubFrame)
            || Parent is not Celestial celestial
            || !renderer.PlanetPhysicalData.TryGetValue(celestial.Hash, out ClutterEcotypePhysicalData[] ecotypes))
        {
            GroundClutterStatics.Clear(sim);
            return;
        }

        GroundClutterStatics.Update(sim, celestial, ecotypes, _vehicleStates, Origin);
    }

    /// <summary>
    /// Folds this bubble's member vehicles into a <see cref="BubbleMergePredicate.BubbleState"/>: the first
    /// member's state, widened by the envelope, velocity spread and thrust bound of every further member.
    /// </summary>
    public BubbleMergePredicate.BubbleState ComputeMergeState()
        => ComputeMergeStateCore(clusterLeaderIdx: int.MinValue, insideCluster: false, out _);

    /// <summary>
    /// The merge state folded over the members of the cluster rooted at <paramref name="clusterLeaderIdx"/>.
    /// </summary>
    public BubbleMergePredicate.BubbleState ComputeClusterMergeState(int clusterLeaderIdx, out Orbit railsOrbit)
        => ComputeMergeStateCore(clusterLeaderIdx, insideCluster: true, out railsOrbit);

    /// <summary>
    /// The cluster's complement: the member state folded over every vehicle NOT in the cluster rooted at
    /// <paramref name="clusterLeaderIdx"/>.
    /// </summary>
    public BubbleMergePredicate.BubbleState ComputeRemainderMergeState(int clusterLeaderIdx, out Orbit railsOrbit)
        => ComputeMergeStateCore(clusterLeaderIdx, insideCluster: false, out railsOrbit);

    private BubbleMergePredicate.BubbleState ComputeMergeStateCore(
        int clusterLeaderIdx, bool insideCluster, out Orbit railsOrbit)
    {
        var state = default(BubbleMergePredicate.BubbleState);
        railsOrbit = null;

        var count = 0;
        for (var i = 0; i < _vehicleStates.Count; i++)
        {
            var member = _vehicleStates[i];
            // With clusterLeaderIdx = int.MinValue and insideCluster false, no ClusterLeader (≥
            // -1) matches, so every member is folded. With no match at all the result is the
            // default state and a null orbit.
            if ((member.ClusterLeader == clusterLeaderIdx) != insideCluster) continue;
            // The first matching member seeds the state, and later members only widen bounds
            // around the first one's position and velocity.
            if (++count == 1)
            {
                state = ComputeSoloMergeState(member, Parent, out railsOrbit);
                continue;
            }

            // Several members: too complex to track representative dominant velocity. Fold for bounds.
            PhysicsStates.GetStatesCci(in member.Origin, in member.Kinematic, out var posCci, out var velCci, out _);
            // The envelope reaches the farthest member's sphere. A member 100 units away with
            // radius 5 widens it to at least 105.
            state.EnvelopeRadius = Math.Max(state.EnvelopeRadius,
                (posCci - state.PositionCci).Length() + member.GetReadOnlyProps().BoundingSphereRadiusBody);
            state.VelocitySpread = Math.Max(state.VelocitySpread, (velCci - state.VelocityCci).Length());
            state.ThrustAccelBound = Math.Max(state.ThrustAccelBound, ComputeThrustAccelBound(member));
            // More than one member can never be rails-coasting, so both the flag and the orbit are
            // cleared.
            state.IsRailsCoasting = false;
            railsOrbit = null;
        }

        return state;
    }

    /// <summary>
    /// Builds a <see cref="BubbleMergePredicate.BubbleState"/> from a single member vehicle, including the
    /// rails-coasting shell band when the vehicle coasts on its orbit around <paramref name="parent"/>.
    /// </summary>
    public static BubbleMergePredicate.BubbleState ComputeSoloMergeState(VehicleUpdateState member, IParentBody parent, out Orbit railsOrbit)
    {
        PhysicsStates.GetStatesCci(in member.Origin, in member.Kinematic, out var pos, out var vel, out _);
        var state = new BubbleMergePredicate.BubbleState
        {
            PositionCci = pos,
            VelocityCci = vel,
            EnvelopeRadius = member.GetReadOnlyProps().BoundingSphereRadiusBody,
            ThrustAccelBound = ComputeThrustAccelBound(member),
            ParentDistance = pos.Length()
        };

        // The shell band runs from periapsis to apoapsis; a NaN apoapsis means unbounded above.
        railsOrbit = FindRailsCoastingOrbit(member, parent);
        if (railsOrbit != null)
        {
            state.IsRailsCoasting = true;
            state.ShellMinRadius = railsOrbit.Periapsis;

            // Without an apoapsis the shell is unbounded above.
            state.ShellMaxRadius = double.IsNaN(railsOrbit.Apoapsis) ? double.PositiveInfinity : railsOrbit.Apoapsis;
        }

        return state;
    }

    /// <summary>
    /// Collects the leader slot of each cluster whose members are all farther from the bubble origin than
    /// the hysteresis radius into <paramref name="clusterLeaders"/>. Returns the count.
    /// </summary>
    public int CollectSplitClusters(Span<int> clusterLeaders, double hysteresisFactor)
    {
        var count = 0;
        // With factor 1.2 and a recommended radius of 1000, clusters clear at 1200.
        var clearThreshold = hysteresisFactor * Origin.GetRecommendedRadius();

        // Slot 0 is the bubble leader; a cluster leader is a slot that leads itself.
        for (var leaderIdx = 1; leaderIdx < _vehicleStates.Count && count < clusterLeaders.Length; leaderIdx++)
        {
            // Only self-led slots are cluster leaders. Cluster 0, the bubble leader, is never a
            // candidate.
            if (_vehicleStates[leaderIdx].ClusterLeader != leaderIdx) continue;

            var stillAttached = false;
            foreach (var member in _vehicleStates)
            {
                if (member.ClusterLeader != leaderIdx) continue;
                // One member still inside the threshold keeps the whole cluster attached.
                if (member.Kinematic.PositionPhys.Length() <= clearThreshold)
                {
                    stillAttached = true;
                    break;
                }
            }

            // Collection stops once clusterLeaders is full, so later clusters are not reported
            // this call.
            if (!stillAttached) clusterLeaders[count++] = leaderIdx;
        }

        return count;
    }

    /// <summary>
    /// Appends every member of the cluster rooted at <paramref name="clusterLeaderIdx"/> to
    /// <paramref name="into"/>.
    /// </summary>
    public void CollectClusterMembers(int clusterLeaderIdx, List<VehicleUpdateState> into)
    {
        foreach (var member in _vehicleStates)
            if (member.ClusterLeader == clusterLeaderIdx) into.Add(member);
    }

    /// <summary>
    /// Seeds a freshly rented bubble from the bubble it is about to be split out of.
    /// </summary>
    public void InitializeSplitFrom(PhysicsBubble source)
    {
        Origin = source.Origin;
        OriginOrbit = source.OriginOrbit;
        SimStep = source.SimStep;
    }

    /// <summary>
    /// Seeds a freshly rented bubble from a single vehicle, taking over its origin and current orbit.
    /// </summary>
    public void InitializeIntakeFrom(VehicleUpdateState orphan)
    {
        Origin = orphan.Origin;
        OriginOrbit = orphan.CurrentOrbit;
    }

    /// <summary>
    /// Returns the lone member's rails orbit if it is coasting along it, otherwise <c>null</c>: it must be in
    /// freefall, have no thrust and orbit this bubble's parent. Only meaningful for single-vehicle bubbles.
    /// </summary>
    public Orbit FindRailsCoastingOrbit()
        => _vehicleStates.Count == 1 ? FindRailsCoastingOrbit(_vehicleStates[0], Parent) : null;

    private static Orbit FindRailsCoastingOrbit(VehicleUpdateState member, IParentBody parent)
    {
        if (member.GetReadOnlyProps().Situation.HasAnyContact()) return null;
        // Any non-zero thrust bound rules out coasting.
        if (ComputeThrustAccelBound(member) > 0.0) return null;
        // An orbit around another parent is not reported, even in freefall.
        return ReferenceEquals(member.CurrentOrbit.Parent, parent) ? member.CurrentOrbit : null;
    }

    private void DoWorkAndStageResults()
    {
        VehicleUpdateState vehicleState;
        if (_vehicleStates.Count > 0)
        {
            // Slot 0 must be the heaviest vehicle; clustering and the leader-based origin rely on
            // that order.
            _vehicleStates.Sort(DescendingMassComparer.Instance);
            vehicleState = _vehicleStates[0];

            // A new leader re-snaps the origin onto it before any stepping. An unchanged leader
            // keeps the current origin.
            if (!ReferenceEquals(_lastLeader, vehicleState))
            {
                SnapOriginToLeader(vehicleState.GetReadOnlyStates());
            }

            _lastLeader = vehicleState;
        }

        // Wake-up deltas are reset to zero before stepping, even for the empty and single-vehicle
        // paths.
        foreach (var state in _vehicleStates)
        {
            state.FlightComputerOutput.NextWakeupDeltaTime = 0.0;
        }

        switch (_vehicleStates.Count)
        {
            case <= 0:
                // no vehicles, nothing to do here
                return;

            case 1:
                // unconstrained single vehicle motion
                ApplySingleVehicleMotion(_vehicleStates[0]);
                return;

            default:
                // multiple vehicles. Full physics!
                ApplyFullPhysics();
                return;
        }
    }

    public void RunPostWorkAndCluster()
    {
        // Per-vehicle post-work has no cross-vehicle data dependencies, so it runs as a parallel batch on the
        // vehicle worker pool, followed by the clustering job.
        var slots = PinnedBuffers.Get(ref _vehiclePostJobBuffer, NumVehicles);
        // One slot per vehicle, indexed into _vehicleStates. The buffer is reused, so it must not
        // be held beyond this call.
        for (var i = 0; i < slots.Length; i++) slots[i] = new VehiclePostJob(i);

        // Disposing the batch ends it; the retain check below runs afterwards.
        using (var batch = JobSystems.VehicleWorkerPool.ParallelBatch())
        {
            batch.Execute<VehiclePostJob, PhysicsBubble>(this, slots);
            batch.Execute<BubbleClusterJob, PhysicsBubble>(this);
        }

        // Return the constraint sim once it has gone unused for longer than the retain window.
        if (ConstraintSim is { } sim && SimStep.NextTime - _simLastNeededTime > SIM_RETAIN_SECONDS)
            ReturnConstraintSim(sim);
    }

    public void RunVehiclePostWork(int vehicleIdx) => RunVehiclePostWorkInner(_vehicleStates[vehicleIdx]);

    public void RunCluster() => ClusterVehicles();

    private void ClusterVehicles()
    {
        var bubbleRadius = Origin.GetRecommendedRadius();
        // Needs a positive step and at least two vehicles; otherwise the cluster fields from the
        // last run are left as they are.
        if (SimStep.DeltaTime is not > 0 || _vehicleStates.Count <= 1) return;

        // partition vehicles into clusters based on their surroundings
        for (var i = 0; i < _vehicleStates.Count; ++i)
        {
            var state = _vehicleStates[i];

            // evaluate the action sphere for every vehicle
            state.ActionSpherePhys = state.ComputeKinematicActionSpherePhys(SimStep.DeltaTime);
            // -1 marks unassigned for both fields. Follower checks use "> 0", since slot 0 can
            // never be a follower.
            state.ClusterLeader = -1;
            state.NextClusterFollower = -1;
        }

        // the bubble leader leads cluster 0
        _vehicleStates[0].ClusterLeader = 0;
        // Slot 0 is the heaviest vehicle after the sort, so the scan below only links a vehicle to
        // heavier ones at lower indices.
        for (var vehicleIdx = 1; vehicleIdx < _vehicleStates.Count; ++vehicleIdx)
        {
            var state = _vehicleStates[vehicleIdx];
            var distance = state.Kinematic.PositionPhys.Length();
            // Anything inside the bubble radius joins cluster 0 without any overlap test.
            if (distance < bubbleRadius)
            {
                // within the bubble radius, belongs to the leader's cluster
                MoveVehicleToCluster(vehicleIdx, 0);
                continue;
            }

            // potentially free-floating, check for overlaps
            var actionSphere = state.ActionSpherePhys;
            // Scans downwards over lower slots. After joining a cluster, the scan jumps to just
            // below that cluster's leader, so chains can merge into still lower clusters.
            var otherIdx = vehicleIdx - 1;
            while (otherIdx >= 0)
            {
                var otherState = _vehicleStates[otherIdx];
                if (!actionSphere.OverlapsWith(otherState.ActionSpherePhys))
                {
                    --otherIdx;
                    continue;
                }

                // already in a cluster: move its whole chain over
                if (state.ClusterLeader > 0)
                {
                    // The vehicle already leads or belongs to a cluster. Its whole follower chain
                    // is re-pointed to the other vehicle's leader.
                    var otherStateIdx = state.ClusterLeader;
                    while (otherStateIdx > 0)
                    {
                        var followerState = _vehicleStates[otherStateIdx];
                        followerState.ClusterLeader = otherState.ClusterLeader;
                        otherStateIdx = followerState.NextClusterFollower;
                    }
                }
                else
                {
                    // This links only the joining vehicle into the other's chain. Its own chain,
                    // if any, was re-pointed above.
                    MoveVehicleToCluster(vehicleIdx, otherState.ClusterLeader);
                }

                state.ClusterLeader = otherState.ClusterLeader;

                // continue the scan below the new cluster leader
                otherIdx = state.ClusterLeader - 1;
            }

            // -1 after the scan means nothing overlapped, so the vehicle leads a new cluster at
            // its own slot.
            if (state.ClusterLeader < 0)
            {
                // new cluster!
                state.ClusterLeader = vehicleIdx;
            }
        }
    }

    public void ApplyResultsToVehicles()
    {
        // results are not ready yet
        if (!IsResultsReady) throw new Exception("Cannot apply PhysicsBubble results until they are ready");

        // Slot 0 is the leader passed to every vehicle; an empty bubble applies nothing.
        if (_vehicleStates.Count > 0)
        {
            // someone needs to be leader
            var leaderVehicle = _vehicleStates[0].ReadOnlyVehicle;

            // Build the peer pool once per bubble.
            var peerCount = _vehicleStates.Count;
            // The peer pool is rented per call and returned at scope end, so vehicles must not
            // keep the span.
            using var ownedPeers = SpanOwner<Vehicle>.Allocate(peerCount);
            Span<Vehicle> peerPool = ownedPeers.Span.Slice(0, peerCount);
            for (var i = 0; i < peerCount; i++) peerPool[i] = _vehicleStates[i].ReadOnlyVehicle;

            foreach (var vehicleState in _vehicleStates)
            {
                // update non-atomically
                vehicleState.ReadOnlyVehicle.UpdateFromTaskResultsUnsynchronized(
                    in vehicleState.UpdateData, Origin, leaderVehicle, peerPool);
            }
        }
    }

    public void ApplySynchronizedResultsToVehicles()
    {
        foreach (var vehicleState in _vehicleStates)
        {
            vehicleState.ReadOnlyVehicle.UpdateFromTaskResultsSynchronized();
        }
    }

    /// <summary>
    /// Applies and clears the docking, ground impact, water splash and destruction events of every vehicle.
    /// Docking is skipped for vehicles that are being destroyed.
    /// </summary>
    public void ApplyRenderEventsToVehicles()
    {
        for (var i = 0; i < _vehicleStates.Count; i++)
        {
            var state = _vehicleStates[i];
            bool hasDestruction = state.DestructionEvent != null;

            // Docking of a vehicle being destroyed is skipped and its event is left set.
            if (!hasDestruction)
            {
                var docking = state.DockingEvent;
                if (docking != null)
                {
                    docking.Apply(state.ReadOnlyVehicle);
                    state.DockingEvent = null;
                }
            }

            var ground = state.GroundImpactEvent;
            if (ground != null)
            {
                ground.Apply(state.ReadOnlyVehicle);
                state.GroundImpactEvent = null;
            }

            var splash = state.WaterSplashEvent;
            if (splash != null)
            {
                splash.Apply(state.ReadOnlyVehicle);
                state.WaterSplashEvent = null;
            }

            // Destruction is deferred to a second pass, so ground and splash events of every
            // vehicle are applied first.
            if (hasDestruction) _pendingDestruction.Add(state);
        }

        // Destruction is applied after all other events of this bubble have been handled.
        for (var i = 0; i < _pendingDestruction.Count; i++)
        {
            var state = _pendingDestruction[i];
            var destruction = state.DestructionEvent;
            if (destruction != null)
            {
                destruction.Apply(state.ReadOnlyVehicle);
                state.DestructionEvent = null;
            }
        }
        _pendingDestruction.Clear();
    }

    public void RemoveEligibleVehicles()
    {
        // Vehicles are never removed during a zero-length step.
        if (_vehicleStates.Count <= 0 || SimStep.DeltaTime <= 0.0) return;

        // a vehicle leaves when its orbit parent or its desired bubble frame no longer matches this bubble
        for (var i = _vehicleStates.Count - 1; i >= 0; --i)
        {
            // Backwards, so a removal from _vehicleStates during the loop does not skip the next
            // entry.
            var vehicleState = _vehicleStates[i];
            var vehicleBody = vehicleState.GetReadOnlyStates();

            bool parentChanged = !ReferenceEquals(vehicleState.CurrentOrbit.Parent, Parent);
            bool frameChanged = vehicleBody.GetDesiredBubFrame() != Origin.BubFrame;

            // vehicle wants to move bubbles
            if (!parentChanged && !frameChanged) continue;

            vehicleState.ReadOnlyVehicle.RemoveFromBubble(this);
        }
    }

    public bool TryResetForPool()
    {
        // Backwards, so a removal during the loop does not skip the next entry. The explicit Clear
        // below covers any vehicle left over.
        for (var i = _vehicleStates.Count - 1; i >= 0; i--)
        {
            _vehicleStates[i].ReadOnlyVehicle.RemoveFromBubble(this);
        }

        _vehicleStates.Clear();
        _collisionAvoidancePairs.Clear();
        _pendingDestruction.Clear();

        _lastLeader = null;
        _firstFailure = null;
        OriginOrbit = null;
        _terrainClearUntil = UniverseTime.BeginningOfTime;

        // The sim is returned while the clutter statics are still linked to it; the statics are
        // then cleared with no sim.
        if (ConstraintSim is { } sim) ReturnConstraintSim(sim);
        GroundClutterStatics.Clear(null);
        GroundClutterStatics.ClearPendingExclusions();

        // This reset always reports success.
        return true;
    }

    public bool IsResultsReady { get; private set; }
    private volatile bool _failed;
    private Exception _firstFailure;

    public bool Failed => _failed;

    public void RunStep()
    {
        // Prepare must run first; it is what resets IsResultsReady.
        if (IsResultsReady) throw new Exception("PhysicsBubble should only be run after being prepared");
        DoWorkAndStageResults();
    }

    internal void MarkFailed(Exception e)
    {
        // Only the first failure is kept; it is rethrown on the main thread by RethrowApplyFailure.
        if (Interlocked.CompareExchange(ref _firstFailure, e, null) != null) return;
        // The failed flag is raised only by the thread whose exception won the exchange.
        _failed = true;

        var ids = GetVehicleIds();
        var s = string.Empty;
        foreach (var id in ids)
        {
            if (s.Length > 0) s += ", " + id;
            else s += id;
        }

        DefaultCategory.Log.Error($"Update task failed for vehicle(s): {s}\n{e}");
    }

    private void ThrowIfFailed()
    {
        // Reports only that a failure happened; the details are kept in _firstFailure.
        if (_failed) throw new Exception("physics bubble step failed");
    }

    /// <summary>
    /// Main-thread rethrow of any failure cached by <see cref="MarkFailed"/> during the parallel step.
    /// The failure is wrapped so its original stack trace is preserved.
    /// </summary>
    public void RethrowApplyFailure()
    {
        var e = _firstFailure;
        if (e != null) throw new Exception("physics bubble result apply failed", e);
    }

    public void PublishResults()
    {
        // failed bubbles can't be applied
        if (!_failed) IsResultsReady = true;
    }


    private static double GetStateWakeLead(VehicleUpdateState vehicleState, double3 position, double3 velocity)
    {
        // Both speeds have a floor of 1 m/s, so a slow or receding vehicle cannot produce huge
        // leads.
        var speed = Math.Max(velocity.Length(), 1.0);

        // Time to cover 50 m at the approach rate towards the target.
        var approachSpeed = Math.Max(-double3.Dot(velocity, position.NormalizeOrZero()), 1.0);
        // 10 m/s towards the target gives 5 s. A 20 m sphere at 10 m/s adds 2 s, for 7 s in total.
        var lead = 50.0 / approachSpeed;

        // Add the time the bounding sphere needs to pass, so we wake in advance.
        var sphereTime = vehicleState.ReadOnlyVehicle.BoundingSphereRadiusBody / speed;

        lead += sphereTime;

        // A non-finite result gives no lead.
        return double.IsFinite(lead) ? lead : 0.0;
    }

    /// <summary>
    /// Re-verifies the tail of the vehicle's current flight plan: advances an unresolved impact search over
    /// terrain, and rescans a bound final patch for encounters once its verified window runs short.
    /// Results are staged on the vehicle's update data. Returns true when the plan needs to be rebuilt.
    /// </summary>
    private bool TickPlanVerification(VehicleUpdateState vehicleState)
    {
        // A plan already staged this step takes precedence, so nothing is verified.
        if (vehicleState.UpdateData.NewFlightPlan != null) return false;
        if (SituationEx.HasAnyContact(vehicleState.GetReadOnlyProps().Situation)) return false;

        FlightPlan plan = vehicleState.CurrentFlightPlan;
        if (plan.Patches.Count <= 0) return false;

        List<PatchedConic> patches = plan.Patches;
        PatchedConic lastPatch = patches[patches.Count - 1];
        bool controlled = vehicleState.IsControlled;

        // Uncontrolled vehicles are searched only while on rails, and only over a celestial with a
        // heightmap.
        if (plan.ImpactSearchUnresolved
            && (controlled || SituationEx.IsOnRails(vehicleState.GetReadOnlyProps().Situation))
            && lastPatch.PrimaryBody is Celestial celestial
            && celestial.HasTerrainHeightmap)
        {
            double searchHorizon = double.PositiveInfinity;
            // Uncontrolled vehicles search a bounded horizon: dt = 0.5 s and a 7 s lead give
            // max(2, 3 + 7) = 10 s.
            if (!controlled)
                searchHorizon = Math.Max(4.0 * SimStep.DeltaTime, CoastRailClearSeconds + GetImpactWakeLead(vehicleState, lastPatch));

            // The cached band entry is reused only while it belongs to this same last patch.
            UniverseTime? knownBandEntry = ReferenceEquals(vehicleState.KnownBandEntryPatch, lastPatch)
                ? vehicleState.KnownBandEntryTime
                : (UniverseTime?)null;

            ImpactSearchResult result = PatchedConic.MarchImpactSearch(lastPatch.Orbit, celestial, lastPatch.StartTime,
                lastPatch.ImpactSearchFrontier, false, out UniverseTime frontier, out _, out UniverseTime bandEntryTime,
                searchHorizon, vehicleState.ReadOnlyVehicle.BoundingSphereRadiusBody, knownBandEntry);

            vehicleState.KnownBandEntryPatch = lastPatch;
            vehicleState.KnownBandEntryTime = bandEntryTime;
            // Any resolved result, impact or not, asks for a plan rebuild. Only an unresolved
            // search stages a new frontier.
            if (result != ImpactSearchResult.Unresolved) return true;

            vehicleState.UpdateData.NewImpactSearchFrontier = frontier;
        }

        // A bound final patch is rescanned once its verified window ends within half a period of
        // the next time: with a 6000 s period, when less than 3000 s remain.
        if (lastPatch.EndTransition == PatchTransition.Final
            && lastPatch.Orbit.IsBound()
            && !plan.EventsVerifiedUntil.IsEndOfTime()
            && plan.EventsVerifiedUntil < SimStep.NextTime + lastPatch.Orbit.Period * EventVerificationRefreshFraction)
        {
            // Finding an encounter asks for a plan rebuild instead of staging a verified time.
            if (lastPatch.ScanForEncounters(vehicleState.ReadOnlyVehicle.Hash, out UniverseTime verifiedUntil)) return true;
            vehicleState.UpdateData.NewEventVerifiedUntil = verifiedUntil;
        }

        return false;
    }

    private void ApplyFullPhysics()
    {
        if (SimStep.DeltaTime <= 0.0) return;

        FullPhysicsBeginFrame();
        FullPhysicsStepUntil(SimStep.DeltaTime, SimStep.NextTime);
        FullPhysicsEndFrame();
    }

    private void FullPhysicsBeginFrame()
    {
        _stepCurrentTime = SimStep.PreviousTime;
        _intraStepTime = 0.0;

        FullPhysicsPreStep(out var currentValue);

        // At a maximum rate of 50 per second, flight computer updates are at least 0.02 s apart.
        _minFlightComputerDeltaTime = 1.0 / GameSettings.Current.Simulation.MaxFlightComputerRate;
        _nextFlightComputerTime = double.Max(_minFlightComputerDeltaTime, currentValue);
    }

    /// <summary>
    /// Returns true when <paramref name="stateA"/> holds a live, non-exonerated pair with
    /// <paramref name="stateB"/> that suppresses all contacts.
    /// </summary>
    private static bool AreContactsSuppressed(VehicleUpdateState stateA, VehicleUpdateState stateB)
    {
        var pairs = stateA.CollisionAvoidancePairs;
        for (var i = 0; i < pairs.Count; i++)
        {
            var p = pairs[i];
            if (p != null && !p.Exonerated && p.SuppressAllContacts && ReferenceEquals(p.Other(stateA), stateB)) return true;
        }

        return false;
    }

    /// <summary>
    /// Computes the longest free-flight span over all vehicle pairs before any pair could come into contact,
    /// bounding each pair's relative acceleration by both vehicles' thrust and the tidal acceleration of the
    /// parent body. <paramref name="anyPairNearContact"/> is set when at least one pair is close to contact
    /// within <paramref name="contactDt"/>.
    /// </summary>
    private double ComputeBubbleUnconstrainedTime(double contactDt, out bool anyPairNearContact)
    {
        anyPairNearContact = false;
        double minTime = double.PositiveInfinity;
        double mu = Origin.Parent.Mu;
        int count = _vehicleStates.Count;

        // Per-vehicle thrust bounds and parent distances are computed once here, so the pair loop
        // below stays O(n²) without repeating them.
        using var thrustBoundsOwner = SpanOwner<double>.Allocate(count);
        using var parentDistancesOwner = SpanOwner<double>.Allocate(count);
        Span<double> thrustBounds = thrustBoundsOwner.Span;
        Span<double> parentDistances = parentDistancesOwner.Span;

        for (var i = 0; i < count; i++)
        {
            VehicleUpdateState state = _vehicleStates[i];
            thrustBounds[i] = ComputeThrustAccelBound(state);
            // Parent distance adds the origin's bubble position to the vehicle's physics position.
            parentDistances[i] = (Origin.PositionBub + state.Kinematic.PositionPhys).Length();
        }

        for (var i = 0; i < count; i++)
        {
            VehicleUpdateState stateA = _vehicleStates[i];
            ref KinematicStates kinematicA = ref stateA.Kinematic;
            double radiusA = stateA.GetReadOnlyProps().BoundingSphereRadiusBody;

            // With fewer than two vehicles no pair exists and the result stays infinite.
            for (var j = i + 1; j < count; j++)
            {
                VehicleUpdateState stateB = _vehicleStates[j];
                ref KinematicStates kinematicB = ref stateB.Kinematic;

                double contactRadius = radiusA + stateB.GetReadOnlyProps().BoundingSphereRadiusBody;
                double distance = (kinematicB.PositionPhys - kinematicA.PositionPhys).Length();
                double relativeSpeed = (kinematicB.VelocityPhys - kinematicA.VelocityPhys).Length();
                double tidalAccel = PairFreeFlight.ComputeTidalAccelBound(mu, distance, parentDistances[i], parentDistances[j]);
                // The relative acceleration bound is the sum of both thrust bounds plus the tidal
                // term.
                double accelBound = thrustBounds[i] + thrustBounds[j] + tidalAccel;

                PairFreeFlight.ComputeApproach(distance, contactRadius, relativeSpeed, accelBound, contactDt,
                    AreContactsSuppressed(stateA, stateB), out double pairTime, out bool nearContact);

                if (nearContact) anyPairNearContact = true;
                minTime = Math.Min(minTime, pairTime);
            }
        }

        return minTime;
    }

    /// <summary>
    /// Returns true when a kitten has input or ladder activity that needs it awake.
    /// </summary>
    private static bool KittenWantsWake(VehicleUpdateState vehicleState)
    {
        // A pending ladder attach wakes the kitten even when it is not yet in ladder mode.
        return vehicleState.IsKitten &&
               (vehicleState.ManualControlInputs.ThrusterCommandFlags != ThrusterMapFlags.None ||
                vehicleState.ManualControlInputs.GrabHeld ||
                (vehicleState.LocomotionState.Mode is LocomotionMode.Ladder
                    && (!vehicleState.LocomotionState.LadderParked
                        || vehicleState.LadderWorkerInputs.PendingAttach.Valid))
                || vehicleState.LadderWorkerInputs.PendingAttach.Valid);
    }

    /// <summary>
    /// Flight-computer inputs for <paramref name="vehicleState"/> this substep. A kitten outside MMU mode
    /// passes no thruster command to the flight computer.
    /// </summary>
    private static ManualControlInputs FlightComputerInputsFor(VehicleUpdateState vehicleState)
    {
        ManualControlInputs manualInputs = vehicleState.ManualControlInputs;
        // Outside MMU mode a kitten's thruster keys are withheld from the flight computer.
        if (vehicleState.IsKitten && vehicleState.LocomotionState.Mode != LocomotionMode.Mmu)
            manualInputs.ThrusterCommandFlags = ThrusterMapFlags.None;
        return manualInputs;
    }

    /// <summary>
    /// Writes the MMU attitude target onto <paramref name="vehicleState"/>'s flight computer: the kitten faces
    /// the camera's forward direction with the camera's up, tracked at
    /// <see cref="KittenLocomotionTuning.MmuFacingRateLimit"/>. The previous rate limit and roll mode are
    /// captured on first engagement.
    /// </summary>
    private static void ApplyMmuAttitudeTarget(VehicleUpdateState vehicleState, in LocomotionCommand command, in KittenLocomotionTuning tuning)
    {
        // 0.0001 squared is a length of 0.01; shorter camera vectors leave the target unchanged.
        if (command.CameraForwardPhys.LengthSquared() < KITTEN_MMU_FACING_EPSILON_SQR
            || command.CameraUpPhys.LengthSquared() < KITTEN_MMU_FACING_EPSILON_SQR)
            return;

        // physics axes -> Cci, the frame the ENU body frame is expressed in
        doubleQuat physToCci = vehicleState.Origin.GetBub2Cci();
        double3 positionCci = Double3Ex.Transform(vehicleState.Origin.PositionBub + vehicleState.Kinematic.PositionPhys, physToCci);
        if (VehicleReferenceFrameEx.GetEnuBody2Cci(positionCci) is not { } enuBody2Cci) return;

        double3 forwardCci = Double3Ex.Normalized(Double3Ex.Transform(double3.Unpack(in command.CameraForwardPhys), physToCci));
        double3 upCci = Double3Ex.Transform(double3.Unpack(in command.CameraUpPhys), physToCci);
        // Removes the forward component from up, so the basis stays orthogonal.
        upCci -= forwardCci * double3.Dot(upCci, forwardCci);
        double upLength = upCci.Length();
        // An up parallel to the gaze has no usable component left, and the target is skipped.
        if (MathEx.IsNearlyZero(upLength)) return;
        upCci /= upLength;

        // body axes: +X along the gaze, -Z along the camera up
        double3 nHat = -upCci;
        double3 eHat = double3.Cross(nHat, forwardCci);
        var absoluteEnu = doubleQuat.CreateFromRotationMatrix(
            new double4x4(forwardCci.X, forwardCci.Y, forwardCci.Z, 0,
                          eHat.X, eHat.Y, eHat.Z, 0,
                          nHat.X, nHat.Y, nHat.Z, 0,
                          0, 0, 0, 1));

        // target relative to the ENU body frame: relative = absolute ∘ inverse(enu)
        doubleQuat relativeEnu = doubleQuat.Concatenate(absoluteEnu, QuaternionEx.Inverse(enuBody2Cci));

        FlightComputer flightComputer = vehicleState.FlightComputer;
        // Settings are captured only on first engagement, so later calls do not save the MMU rate
        // limit as the prior one.
        if (!vehicleState.LocomotionState.MmuAttitudeApplied)
        {
            vehicleState.PreMmuCaptured = true;
            vehicleState.PreMmuRateLimit = flightComputer.RateLimit;
            vehicleState.PreMmuRollMode = flightComputer.RollMode;
        }

        flightComputer.AttitudeMode = FlightComputerAttitudeMode.Auto;
        flightComputer.AttitudeFrame = VehicleReferenceFrame.EnuBody;
        flightComputer.AttitudeTrackTarget = FlightComputerAttitudeTrackTarget.Custom;

        flightComputer.CustomAttitudeTarget = VehicleReferenceFrameEx.QuaternionToEulerAngles(VehicleReferenceFrame.EnuBody, relativeEnu);
        flightComputer.RateLimit = tuning.MmuFacingRateLimit;

        flightComputer.RollMode = FlightComputerRollMode.Up;

        vehicleState.LocomotionState.MmuAttitudeApplied = true;
    }

    /// <summary>
    /// Rate limit of the attitude profile whose deadband matches the flight computer's current deadband;
    /// Balanced when none matches.
    /// </summary>
    private static float ResolveRateLimitForCurrentProfile(FlightComputer flightComputer)
    {
        // Profiles are matched by exact deadband equality; any other value gives Balanced.
        return flightComputer.AngleDeadband == FlightComputerAttitudeProfileEx.GetDeadband(FlightComputerAttitudeProfile.Strict)
            ? FlightComputerAttitudeProfileEx.GetRateLimit(FlightComputerAttitudeProfile.Strict)
            : flightComputer.AngleDeadband == FlightComputerAttitudeProfileEx.GetDeadband(FlightComputerAttitudeProfile.Relaxed)
                ? FlightComputerAttitudeProfileEx.GetRateLimit(FlightComputerAttitudeProfile.Relaxed)
                : FlightComputerAttitudeProfileEx.GetRateLimit(FlightComputerAttitudeProfile.Balanced);
    }

    /// <summary>
    /// Releases the MMU attitude target: manual attitude, and the captured rate limit and roll mode restored,
    /// or the current profile's rate limit when nothing was captured.
    /// </summary>
    private static void ResetMmuAttitudeTarget(VehicleUpdateState vehicleState)
    {
        FlightComputer flightComputer = vehicleState.FlightComputer;
        flightComputer.AttitudeMode = FlightComputerAttitudeMode.Manual;
        flightComputer.AttitudeFrame = VehicleReferenceFrame.EclBody;
        flightComputer.AttitudeTrackTarget = FlightComputerAttitudeTrackTarget.None;
        flightComputer.CustomAttitudeTarget = double3.Zero;

        // Without a capture, the rate limit falls back to the profile matched by deadband, and
        // roll mode is left as it is.
        if (vehicleState.PreMmuCaptured)
        {
            flightComputer.RateLimit = vehicleState.PreMmuRateLimit;
            flightComputer.RollMode = vehicleState.PreMmuRollMode;
            vehicleState.PreMmuCaptured = false;
        }
        else
        {
            flightComputer.RateLimit = ResolveRateLimitForCurrentProfile(flightComputer);
        }
    }

    /// <summary>
    /// Runs the per-substep locomotion upkeep for a kitten.
    /// </summary>
    private static void AdvanceKittenLocomotion(VehicleUpdateState vehicleState, ConstraintSim constraintSim, double time, double deltaTime)
    {
        if (!vehicleState.IsKitten) return;

        LocomotionFacts facts = BuildKittenLocomotionFacts(vehicleState, constraintSim, time, deltaTime);
        // The locomotion command computed here is the one the MMU attitude target reads below, so
        // this must run first.
        vehicleState.LocomotionCommand = KittenLocomotion.Advance(
            in vehicleState.CharacterControlInputs,
            in facts,
            in vehicleState.LocomotionTuning,
            ref vehicleState.LocomotionState,
            in vehicleState.ManualControlInputs,
            in vehicleState.LadderWorkerInputs,
            vehicleState.GetLadderNodes());

        // Off the ladder, release the ladder contact suppression.
        if (vehicleState.LocomotionState.Mode != LocomotionMode.Ladder)
        {
            ClearLadderContactSuppression(vehicleState);
        }

        // The servo impulse budget follows the terrain contact impulse while contact is fresh, and drops to
        // zero once the last contact is older than the coyote time.
        if (constraintSim != null)
        {
            int bodyHandle = vehicleState.BepuHandles.Body.Value;
            // A fresh terrain contact sets the budget to this step's contact impulse. Within the
            // coyote time the previous budget is kept; after it, the budget drops to zero.
            if (constraintSim.BodyHasFreshTerrainContact.Contains(bodyHandle))
            {
                vehicleState.KittenServoImpulseBudget = constraintSim.BodyTerrainAccumulatedImpulse[vehicleState.BepuHandles.Body];
            }
            else if (time - vehicleState.LocomotionState.LastContactTrueTime >= vehicleState.LocomotionTuning.CoyoteTime)
            {
                vehicleState.KittenServoImpulseBudget = 0f;
            }
        }
        else
        {
            vehicleState.KittenServoImpulseBudget = 0f;
        }

        // MMU attitude applies only to a controlled kitten not under direct control.
        bool mmuEngaged = vehicleState.LocomotionState.Mode == LocomotionMode.Mmu
                          && vehicleState.IsControlled
                          && !vehicleState.CharacterControlInputs.DirectControl;
        bool translating = ThrusterMapFlagsEx.HasTranslate(vehicleState.ManualControlInputs.ThrusterCommandFlags);
        if (mmuEngaged && translating)
        {
            ApplyMmuAttitudeTarget(vehicleState, in vehicleState.LocomotionCommand, in vehicleState.LocomotionTuning);
        }
        else if (!mmuEngaged && vehicleState.LocomotionState.MmuAttitudeApplied)
        {
            // The release happens only when the target was applied before, so the captured
            // settings are restored once.
            ResetMmuAttitudeTarget(vehicleState);
            vehicleState.LocomotionState.MmuAttitudeApplied = false;
        }

        // The locomotion state is staged every call, including the release path.
        vehicleState.UpdateData.NewLocomotionState = vehicleState.LocomotionState;
    }

    /// <summary>
    /// Resolves the host state referenced by the kitten's locomotion state to a <see cref="VehicleUpdateState"/>
    /// on the same bubble, returning false if the host is missing, has no body in the constraint sim, or the
    /// kitten is reporting itself as its own host.
    /// </summary>
    private bool TryResolveLadderHostState(VehicleUpdateState vehicleState, ConstraintSim constraintSim, [NotNullWhen(true)] out VehicleUpdateState hostState)
    {
        if (!TryResolveLadderHost(vehicleState, out hostState))
            return false;

        // The host must also have a body in the constraint sim, or ladder following has nothing to
        // read.
        if (!constraintSim.Simulation.Bodies.BodyExists(hostState.BepuHandles.Body))
        {
            hostState = null;
            return false;
        }

        return true;
    }

    private bool TryResolveLadderHost(VehicleUpdateState vehicleState, [NotNullWhen(true)] out VehicleUpdateState hostState)
    {
        hostState = null;
        KeyHash hostVehicleHash = vehicleState.LocomotionState.LadderHostVehicleHash;
        foreach (VehicleUpdateState stateVehicle in _vehicleStates)
        {
            if (stateVehicle.ReadOnlyVehicle.Hash != hostVehicleHash)
                continue;
            hostState = stateVehicle;
            break;
        }
        // A kitten naming itself as host is rejected; the first vehicle with a matching hash wins.
        if (hostState == null || ReferenceEquals(hostState, vehicleState))
        {
            hostState = null;
            return false;
        }
        return true;
    }

    private static bool IsLadderParked(VehicleUpdateState vehicleState) =>
        vehicleState.IsKitten && vehicleState.LocomotionState.Mode == LocomotionMode.Ladder
        && vehicleState.LocomotionState.LadderParked;

    private static void UnparkLadderKitten(VehicleUpdateState kittenState)
    {
        kittenState.LocomotionState.LadderParked = false;
        kittenState.GetNewProps().SetOnRails(false);
    }

    /// <summary>
    /// Advances the ladder-park state of every kitten in the bubble. On entering park the offset to the host
    /// is frozen; while parked the kitten takes over the host's situation; on leaving park it is unparked.
    /// </summary>
    private void UpdateLadderParkStates(double time)
    {
        for (var i = 0; i < _vehicleStates.Count; i++)
        {
            VehicleUpdateState vehicleState = _vehicleStates[i];
            if (!vehicleState.IsKitten) continue;
            bool onLadder = vehicleState.LocomotionState.Mode == LocomotionMode.Ladder;
            VehicleUpdateState hostState = null;
            bool hostReady = onLadder && TryResolveLadderHost(vehicleState, out hostState);
            var facts = new LadderParkFacts
            {
                OnLadder = onLadder,
                AnyPlayerInput = vehicleState.ManualControlInputs.ThrusterCommandFlags != ThrusterMapFlags.None
                              || vehicleState.ManualControlInputs.GrabHeld,
                PendingAttach = vehicleState.LadderWorkerInputs.PendingAttach.Valid,
                ForceRelease = vehicleState.LadderWorkerInputs.ForceRelease,
                HostQuiescent = hostReady && SituationEx.IsOnRails(hostState.GetReadOnlyProps().Situation),
                AnchorResolved = vehicleState.LocomotionCommand.LadderActive,
                Time = time,
                ParkTime = vehicleState.LocomotionTuning.LadderParkTime
            };
            bool wasParked = vehicleState.LocomotionState.LadderParked;
            // Parking is decided by the locomotion rules; this method only acts on the
            // transitions.
            bool nowParked = KittenLocomotion.AdvanceLadderPark(in facts, ref vehicleState.LocomotionState);
            if (nowParked)
            {
                if (!wasParked)
                {
                    // The offset is frozen only on entering park, so the kitten keeps that pose
                    // relative to its host for the whole park.
                    ref KinematicStates kittenKinematic = ref vehicleState.Kinematic;
                    ref KinematicStates hostKinematic = ref hostState.Kinematic;
                    LadderPark.FreezeOffset(kittenKinematic.PositionPhys, kittenKinematic.Body2Phys,
                        hostKinematic.PositionPhys, hostKinematic.Body2Phys,
                        out vehicleState.LadderParkOffsetHostBody, out vehicleState.LadderParkKitten2HostBody);
                }

                // While parked, the kitten copies its host's situation every step.
                vehicleState.GetNewProps().Situation = hostState.GetReadOnlyProps().Situation;
            }
            else if (wasParked)
            {
                // Leaving park also takes the kitten off rails.
                UnparkLadderKitten(vehicleState);
            }
        }
    }

    /// <summary>
    /// Refreshes the ladder contact suppression of every kitten in ladder mode whose host is in this bubble.
    /// </summary>
    private void RefreshLadderSuppressionPairs()
    {
        for (var i = 0; i < _vehicleStates.Count; i++)
        {
            VehicleUpdateState vehicleState = _vehicleStates[i];
            if (!vehicleState.IsKitten || vehicleState.LocomotionState.Mode != LocomotionMode.Ladder)
                continue;

            if (!TryResolveLadderHost(vehicleState, out VehicleUpdateState hostState))
                continue;

            RefreshLadderContactSuppression(vehicleState, hostState);
        }
    }

    /// <summary>
    /// Finds or links the pair between kitten and host and makes it suppress all contacts, remembering it as
    /// the kitten's <see cref="VehicleUpdateState.LadderSuppressionPair"/>. A previous pair with another host
    /// is released first.
    /// </summary>
    private static void RefreshLadderContactSuppression(VehicleUpdateState kittenState, VehicleUpdateState hostState)
    {
        CollisionAvoidancePair lastSuppressed = kittenState.LadderSuppressionPair;
        // A pair left over from a different host is released first, so it no longer suppresses
        // contacts with that host.
        if (lastSuppressed != null
            && !ReferenceEquals(lastSuppressed.Other(kittenState), hostState))
        {
            ClearLadderContactSuppression(kittenState);
        }

        List<CollisionAvoidancePair> pairs = kittenState.CollisionAvoidancePairs;
        for (var i = 0; i < pairs.Count; i++)
        {
            CollisionAvoidancePair pair = pairs[i];
            if (!ReferenceEquals(pair.Other(kittenState), hostState))
                continue;

            // An exonerated pair found here is revived rather than replaced.
            pair.SuppressAllContacts = true;
            pair.Exonerated = false;
            // Marking overlap keeps EndCollisionAvoidancePass from exonerating the suppression
            // pair while the kitten stays on the ladder.
            pair.OverlapThisStep = true;
            kittenState.LadderSuppressionPair = pair;
            return;
        }
        var linkage = CollisionAvoidancePair.Link(kittenState, hostState);
        linkage.SuppressAllContacts = true;
        linkage.OverlapThisStep = true;
        kittenState.LadderSuppressionPair = linkage;
    }

    /// <summary>
    /// Releases the kitten's ladder-suppression pair: the pair stops suppressing contacts and the kitten
    /// drops its handle.
    /// </summary>
    private static void ClearLadderContactSuppression(VehicleUpdateState kittenState)
    {
        CollisionAvoidancePair lastSuppressed = kittenState.LadderSuppressionPair;
        if (lastSuppressed == null)
            return;

        // The pair is not exonerated here; it leaves only through the normal collision avoidance
        // pass.
        lastSuppressed.SuppressAllContacts = false;
        kittenState.LadderSuppressionPair = null;
    }

    /// <summary>
    /// Fills the kitten's <see cref="VehicleUpdateState.KittenServoPrecomp"/> ladder-follow velocities from the
    /// current poses of kitten and host, the host's velocity, the ladder anchor and the averaged terrain
    /// contact normal.
    /// </summary>
    private void FillLadderFollowPrecomp(VehicleUpdateState vehicleState, VehicleUpdateState hostState, ConstraintSim constraintSim, float substepDt)
    {
        BodyReference kittenBodyRef = constraintSim.Simulation.Bodies[vehicleState.BepuHandles.Body];
        BodyReference hostBodyRef = constraintSim.Simulation.Bodies[hostState.BepuHandles.Body];
        var kittenPosPhys = kittenBodyRef.Pose.Position;
        var kittenOrientation = kittenBodyRef.Pose.Orientation;
        var hostLinVelCci = hostBodyRef.Velocity.Linear;
        var hostAngVelCci = hostBodyRef.Velocity.Angular;
        var anchorPosHostBody = vehicleState.LocomotionCommand.LadderAnchorPositionHostBody.ToBepu();
        var kitten2HostBody = vehicleState.LocomotionCommand.LadderKitten2HostBody.ToBepu();

        // With no terrain contacts, a zero normal is passed.
        float3 tangentNormalPhys = float3.Zero;

        if (vehicleState.TerrainContactNormalCount > 0)
        {
            tangentNormalPhys = vehicleState.TerrainContactNormalSumPhys / (float)vehicleState.TerrainContactNormalCount;
        }

        KittenServoPrecomp.ComputeLadderFollow(
            kittenPosPhys,
            kittenOrientation,
            hostBodyRef.Pose.Position,
            hostBodyRef.Pose.Orientation,
            hostLinVelCci,
            hostAngVelCci,
            anchorPosHostBody,
            kitten2HostBody,
            tangentNormalPhys.ToBepu(),
            vehicleState.LocomotionTuning.LadderMaxCorrectionSpeed,
            vehicleState.LocomotionTuning.LadderMaxCorrectionRate,
            substepDt,
            out vehicleState.KittenServoPrecomp.LadderDesiredLinearVelocityPhys,
            out vehicleState.KittenServoPrecomp.LadderDesiredAngularVelocityPhys);
    }

    private void FullPhysicsUnconstrainedStep(ref PhysicsContext context, in SimStep subStep)
    {
        // The leader's orbit is taken when it is freefalling at the origin; see PropagateOrigin.
        var nextOrigin = PropagateOrigin(subStep.NextTime);

        var anyLadderParked = false;
        Span<UnconstrainedVehicleStepJob> slots = PinnedBuffers.Get(ref _unconstrainedStepJobBuffer, _vehicleStates.Count);
        for (var i = 0; i < slots.Length; i++)
        {
            slots[i] = new UnconstrainedVehicleStepJob(subStep, context.IntraStepTime, in nextOrigin, i);
            if (IsLadderParked(_vehicleStates[i])) anyLadderParked = true;
        }

        // The leader's slot (index 0) runs on its own, and the remaining slots run only after it
        // has finished.
        ForEachVehicleParallel(slots.Slice(0, 1));
        ForEachVehicleParallel(slots.Slice(1));

        // Ladder-parked kittens are moved with their host here, after the per-vehicle steps.
        if (anyLadderParked)
        {
            // Ladder-parked kittens are moved with their host only after all per-vehicle steps, so
            // the host's new pose is already in place.
            for (var i = 0; i < _vehicleStates.Count; i++)
            {
                VehicleUpdateState kittenState = _vehicleStates[i];
                if (!IsLadderParked(kittenState)) continue;
                kittenState.UpdateToPropagatedOrigin(nextOrigin);
                ApplyLadderParkedMotion(kittenState);
                var ladderParkedKinem = new KinematicMeasurements(subStep.DeltaTime);

                var newStates = kittenState.GetNewStates();
                IngestStepKinematicMeasurements(kittenState, newStates.AsReadOnly(), ref ladderParkedKinem, subStep.DeltaTime);
                newStates.UpdateActivity(subStep.DeltaTime);
                // A null constraint sim sets the kitten's servo impulse budget to zero on this
                // path.
                AdvanceKittenLocomotion(kittenState, null, subStep.NextTime.Seconds(), subStep.DeltaTime);
            }
        }

        // The bubble origin itself is advanced last, after every vehicle has been moved to
        // nextOrigin.
        UpdateToPropagatedOrigin(nextOrigin);

        context.RecordTimestep(in subStep);
    }

    /// <summary>
    /// True when the kitten is in ladder mode, where ladder following drives its body.
    /// </summary>
    private static bool LadderFollowOwnsBody(VehicleUpdateState vehicleState) =>
        vehicleState.IsKitten && vehicleState.LocomotionState.Mode == LocomotionMode.Ladder;

    private void UpdateOriginFrame()
    {
        if (NumVehicles <= 0) return;

        var vehicleState = _vehicleStates[0];
        var vehicleStates = vehicleState.GetNewStates();
        var desiredBubFrame = vehicleStates.GetDesiredBubFrame();

        // ConvertTo returning true means the frame changed. The leader is then re-expressed in
        // that frame before the re-snap.
        if (Origin.ConvertTo(desiredBubFrame))
        {
            // move the vehicle into the new window
            vehicleStates.UpdateToPropagatedOrigin(Origin);

            // compute a new origin as needed
            SnapOriginToLeader(vehicleStates.AsReadOnly());
        }
    }

    private BubbleOrigin PropagateOrigin(UniverseTime time)
    {
        if (NumVehicles <= 0) return Origin;
        var vehicleState = _vehicleStates[0];

        // a freefalling leader sitting at the origin defines the origin orbit
        if (!vehicleState.GetReadOnlyProps().Situation.HasAnyContact() && vehicleState.Kinematic.IsAtOrigin())
        {
            // A freefalling leader at the origin shares its orbit with the origin, so both
            // propagate together.
            OriginOrbit = vehicleState.CurrentOrbit;
        }
        // otherwise build the orbit from the origin's own state
        if (OriginOrbit == null && Origin.BubFrame.IsCci())
        {
            // Only a Cci origin with no orbit builds one from its own state. A surface-fixed
            // origin propagates with a null orbit.
            OriginOrbit = Orbit.CreateFromStateCci(Origin.Parent, Origin.Time, Origin.PositionBub, Origin.VelocityBub,
                byte4.Zero);
        }

        return Origin.PropagateFrom(OriginOrbit, time);
    }

    private void SnapOriginToLeader(ReadOnlyPhysicsStates leaderBody)
    {
        // The snap reports the shifts it applied, and each vehicle is moved by the same shifts, so
        // absolute states are kept.
        Origin.SnapToLeader(leaderBody, out var positionShift, out var velocityShift);
        if (Origin.BubFrame.IsCcf())
        {
            // a surface-fixed origin has no orbit
            OriginOrbit = null;
        }
        else
        {
            Origin.GetStatesCci(out var originPositionCci, out var originVelocityCci);
            // update our orbit to the new origin
            OriginOrbit =
                Orbit.CreateFromStateCci(
                    Origin.Parent, Origin.Time, originPositionCci, originVelocityCci, byte4.Zero);
        }


        for (int vehicleIdx = 0; vehicleIdx < _vehicleStates.Count; ++vehicleIdx)
        {
            var vehicleState = _vehicleStates[vehicleIdx];
            vehicleState.SnapOrigin(Origin, positionShift, velocityShift);
        }

        // Constraint-sim bodies and clutter statics are re-described afterwards, so they match the
        // snapped origin.
        UpdateBepuStatesForSnappedOrigin();
    }

    private void UpdateBepuStatesForSnappedOrigin()
    {
        var sim = ConstraintSim;
        if (sim is null) return;

        foreach (var vehicleState in _vehicleStates)
        {
            sim.UpdateSimForSnappedOrigin(vehicleState);
        }

        GroundClutterStatics.RedescribeForSnappedOrigin(sim, Origin);
    }

    private void ApplySingleSurfaceMotion(UniverseTime nextTime,
        VehicleUpdateState vehicleState, ref KinematicMeasurements kinematicMeasurements, bool isFloating)
    {
        if (!Origin.BubFrame.IsCcf())
        {
            DefaultCategory.Log.Error($"Applying surface motion to a single vehicle in a non-CCF frame: {Origin.BubFrame}");
        }

        // Errors are only logged; the surface motion still runs in whatever frame the origin has.
        Origin = Origin.PropagateFrom(null, nextTime);
        ApplySurfaceMotion(vehicleState, Origin, ref kinematicMeasurements, isFloating);

        // If the vehicle drifted off the origin, the origin is snapped back onto it.
        if (!vehicleState.Kinematic.IsAtOrigin())
        {
            SnapOriginToLeader(vehicleState.GetReadOnlyStates());
        }
    }

    /// <summary>
    /// Returns a ConstraintSim to the pool and removes it from this bubble, after clearing the clutter statics
    /// and unregistering every vehicle from the sim. The bubble's <c>_vehicleStates</c> are unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void ReturnConstraintSim(ConstraintSim sim)
    {
        // Clutter statics are cleared while the sim is still linked to them, and only then
        // unlinked.
        GroundClutterStatics.Clear(sim);
        sim.ClutterStatics = null;

        // Every vehicle is removed before the sim goes back to the pool, so the next renter gets
        // it without this bubble's bodies.
        foreach (var vehicle in _vehicleStates)
            sim.RemoveVehicle(vehicle);

        // Afterwards ConstraintSim is null, and AddVehicle and RemoveVehicle no longer forward to
        // a sim.
        _simPool.Return(sim);
        ConstraintSim = null;
    }

    /// <summary>
    /// Rents a <see cref="ConstraintSim"/> if the bubble has none and populates it with every vehicle
    /// currently in <see cref="_vehicleStates"/>.
    /// </summary>
    private ConstraintSim InitializeConstraintSim()
    {
        // Calling this again returns the existing sim; a new one is rented only when none is held.
        if (ConstraintSim != null) return ConstraintSim;

        // Update the frame first so the new sim is built against the post-snap origin.
        UpdateOriginFrame();

        // Every current vehicle is added here. Later arrivals reach the sim through AddVehicle.
        ConstraintSim = _simPool.Rent();
        ConstraintSim.ClutterStatics = GroundClutterStatics;
        foreach (var state in _vehicleStates)
        {
            ConstraintSim.AddVehicle(state);
        }

        return ConstraintSim;
    }

    /// <summary>
    /// Unconstrained advance of a single freefalling vehicle along its orbit. In a surface-fixed frame the
    /// origin stays put and is re-snapped once the vehicle leaves the window; otherwise the origin is rebuilt
    /// around the vehicle.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void ApplySingleFreefallMotion(UniverseTime nextTime, VehicleUpdateState vehicleState)
    {
        var orbit = vehicleState.CurrentOrbit;

        var stateVectors = orbit.GetStateVectorsAt(nextTime);
        // A surface-fixed origin does not follow the orbit. The origin is moved to the new time
        // and only the vehicle flies along the orbit.
        if (Origin.BubFrame.IsCcf())
        {
            OriginOrbit = null;
            Origin = Origin.PropagateFrom(null, nextTime);
            ApplyFreefallMotion(vehicleState, Origin, orbit, stateVectors);

            // Beyond this distance from the origin, the fixed-frame origin is re-snapped onto the
            // vehicle.
            if (vehicleState.Kinematic.PositionPhys.Length() > 2097.152)
            {
                // Re-snap: the vehicle has left the window.
                SnapOriginToLeader(vehicleState.GetReadOnlyStates());
            }
        }
        else
        {
            // the vehicle is freefalling and is the leader of this bubble, so we can
            // just rebuild the origin directly around it
            OriginOrbit = orbit;
            // Outside the surface-fixed frame, the origin is rebuilt exactly at the vehicle's
            // state vectors, so the vehicle stays at the origin.
            Origin = BubbleOrigin.CreateFrom(orbit.Parent, in stateVectors);
            ApplyFreefallMotion(vehicleState, Origin, orbit, stateVectors);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void ApplyFreefallMotion(VehicleUpdateState vehicleState, in BubbleOrigin nextOrigin)
    {
        var orbit = vehicleState.CurrentOrbit;
        var stateVectors = orbit.GetStateVectorsAt(nextOrigin.Time);
        ApplyFreefallMotion(vehicleState, nextOrigin, orbit, stateVectors);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void ApplyStateVectors(VehicleUpdateState vehicleState, in StateVectors stateVectors)
    {
        // flight plan updating
        if (vehicleState.UpdateData.NewFlightPlan != null)
        {
            vehicleState.UpdateData.NewFlightPlan.FirstPatch.Orbit.UpdatePosition(stateVectors);
            vehicleState.UpdateData.NewStateVectors = null;
        }
        else
        {
            vehicleState.UpdateData.NewStateVectors = stateVectors;
        }
    }



    /// <summary>
    /// Torque-free rotation of an isoinertial body: the body rates are constant, so the orientation turns
    /// uniformly about the rate axis.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void ApplyEulerPoinsotRotationIsoinertial(UniverseTime simTime,
        VehicleUpdateState vehicleState, ReadOnlyPhysicsStates body)
    {
        double deltaTime = (simTime - body.Time).Seconds();
        vehicleState.UpdateData.NewBody2Cce = ConstantRotation(deltaTime, body.GetBodyRates(), body.GetBody2Cce());
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static doubleQuat ConstantRotation(double dt, double3 bodyRates, doubleQuat initialBody2Cce)
    {
        // axis-angle rotation by |ω|·dt about the rate axis, followed by the prior body-to-CCE rotation
        double bodyRateMagnitude = bodyRates.Length();
        if (bodyRateMagnitude == 0.0) return initialBody2Cce;
        // The rate axis is the unit rate vector; the angle is |ω|·dt. With rates (0, 0, 0.5) rad/s
        // and dt = 2 s, this is a 1 rad turn about Z.
        double3 bodyRateAxis = bodyRates / bodyRateMagnitude;
        double rotationAngle = bodyRateMagnitude * dt;
        var wBlwSinceLastUpdate = QuaternionEx.CreateFromAxisAngle(bodyRateAxis, rotationAngle);
        return doubleQuat.Concatenate(wBlwSinceLastUpdate, initialBody2Cce);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void ApplyEulerPoinsotRotationAxisymmetric(
        UniverseTime simTime, VehicleUpdateState vehicleState, ReadOnlyPhysicsStates body,
        doubleQuat paf2Body, double3 pmiPaf)
    {
        double deltaTime = (simTime - body.Time).Seconds();

        // Convert the body-fixed rate to PAF.
        var body2Paf = QuaternionEx.Inverse(paf2Body);

        var bodyRates = body.GetBodyRates();
        var omegaPaf = Double3Ex.Transform(bodyRates, body2Paf);

        // PAF X is the symmetry axis.
        var symmetryAxis = double3.UnitX;
        // Only Y is read as the transverse moment, so Z is assumed equal to it.
        var transversePmi = pmiPaf.Y;
        var axialPmi = pmiPaf.X;

        // Angular momentum in PAF is the component-wise product of rates and principal moments.
        var angularMomentumPaf = Double3Ex.Hadamard(omegaPaf, pmiPaf);
        double angularMomentumMagnitude = angularMomentumPaf.Length();
        double3 angularMomentumAxis = angularMomentumPaf / angularMomentumMagnitude;

        // The rate precesses about the symmetry axis in the body frame.
        double precessionRateOmegaZ = (transversePmi - axialPmi) / transversePmi * omegaPaf.X;
        // With I_t = 10, I_a = 4 and ω_x = 2 rad/s, the body-frame precession rate is (10 - 4) /
        // 10 · 2 = 1.2 rad/s.
        double precessionAngle = precessionRateOmegaZ * deltaTime;
        var bodyPrecessRotationPaf = doubleQuat.CreateFromAxisAngle(symmetryAxis, precessionAngle);

        // The body turns about the angular momentum at |L| / I_transverse.
        double inertialPrecessionRate = angularMomentumMagnitude / transversePmi;
        double inertialPrecessionAngle = inertialPrecessionRate * deltaTime;
        var inertialPrecessRotationPaf = doubleQuat.CreateFromAxisAngle(angularMomentumAxis, inertialPrecessionAngle);

        // Total rotation the body underwent this step, applied to the current body-to-CCE quaternion.
        var combinedPaf = doubleQuat.Concatenate(bodyPrecessRotationPaf, inertialPrecessRotationPaf);
        // Conjugating by paf2Body expresses the PAF rotation in body axes before it is
        // concatenated with the body-to-CCE rotation.
        var blwSinceLastStepPaf = paf2Body * combinedPaf * body2Paf;

        vehicleState.UpdateData.NewBody2Cce = doubleQuat.Concatenate(blwSinceLastStepPaf, body.GetBody2Cce());

        // the body rates turn back by the body-frame precession
        var inverseBodyPrecessionPaf = QuaternionEx.Inverse(bodyPrecessRotationPaf);
        // The rates in the body frame turn opposite to the body-frame precession, so the inverse
        // precession is applied to them.
        var rateRotationBody = paf2Body * inverseBodyPrecessionPaf * body2Paf;
        vehicleState.UpdateData.NewBodyRates = Double3Ex.Transform(bodyRates, rateRotationBody);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void ApplyEulerPoinsotRotationAsymmetric(UniverseTime simTime,
        VehicleUpdateState vehicleState, ReadOnlyPhysicsStates body, doubleQuat paf2Body, double3 pmiPaf)
    {
        double deltaTime = (simTime - body.Time).Seconds();

        var (newBlwAsmm, newOmegaBlwAsmm) = SolveEulerPoinsotAsymmetric(
            deltaTime, pmiPaf, body.GetBodyRates(), paf2Body, body.GetBody2Cce());
        vehicleState.UpdateData.NewBody2Cce = newBlwAsmm;
        vehicleState.UpdateData.NewBodyRates = newOmegaBlwAsmm;
    }

    /// <summary>
    /// Closed-form torque-free rotation of an asymmetric rigid body over <paramref name="analyticDeltaTime"/>.
    /// The body rates follow Jacobi elliptic functions; the attitude is rebuilt from ZXZ Euler angles relative
    /// to the angular momentum, with the precession angle from the incomplete elliptic integral of the third
    /// kind. Close to the separatrix it falls back to a constant rotation.
    /// </summary>
    public static (doubleQuat newBlw, double3 newOmegaBlw) SolveEulerPoinsotAsymmetric(
        double analyticDeltaTime, double3 pmiPaf, double3 bodyRatesBody, doubleQuat paf2Body, doubleQuat body02Cce)
    {
        var body2Paf = QuaternionEx.Inverse(paf2Body);

        var (pmiA, pmiB, pmiC) = pmiPaf;
        var (omegaA, omegaB, omegaC) = Double3Ex.Transform(bodyRatesBody, body2Paf);

        double omegaASqr = omegaA * omegaA;
        double omegaBSqr = omegaB * omegaB;
        double omegaCSqr = omegaC * omegaC;

        // Products of principal moments and their differences; the sign of each depends on how A,
        // B and C are ordered.
        double aAB = pmiA * (pmiA - pmiB);
        double cCB = pmiC * (pmiC - pmiB);
        double bAB = pmiB * (pmiA - pmiB);
        double cAC = pmiC * (pmiA - pmiC);

        double momentumSqr = (pmiA * pmiA) * omegaASqr + (pmiB * pmiB) * omegaBSqr + (pmiC * pmiC) * omegaCSqr;
        double momentum = Math.Sqrt(momentumSqr);
        double energy = 0.5 * (pmiA * omegaASqr + pmiB * omegaBSqr + pmiC * omegaCSqr);
        // L²/(2E) lies between the smallest and largest principal moments. Comparing it with C
        // decides the motion regime.
        double effectiveInertia = momentumSqr / (2.0 * energy);

        // Distance of L²/(2E) from the middle principal moment, scaled by (A - B). This divides by
        // pmiA - pmiB, so it needs A ≠ B.
        double separatrixDistance = Math.Abs(effectiveInertia - pmiC) / (pmiA - pmiB);
        // At the separatrix the modulus reaches 1, and the 1/sqrt(1 - k²) peak terms below blow
        // up. Inside the tolerance, a constant rotation at the current rates is used and the rates
        // are returned unchanged.
        if (separatrixDistance < SEPARATRIX_TOLERANCE)
        {
            return (ConstantRotation(analyticDeltaTime, bodyRatesBody, body02Cce), bodyRatesBody);
        }

        double modulus, rateScale, phaseStart, phase, amplitudeC;
        double newOmegaA, newOmegaB, newOmegaC, jacobiAngle;

        // L² < 2·C·E is the same as L²/(2E) < C, and selects the branch where the B rate keeps its
        // sign (dn carries B). The other branch has dn on the A rate, and its weights use A
        // instead of B.
        if (momentumSqr < 2.0 * pmiC * energy)
        {
            double bBC = pmiB * (pmiB - pmiC);
            double cBC = pmiC * (pmiB - pmiC);
            // Rounding can make these weights slightly negative; clamping to zero keeps the square
            // roots real.
            double weightB = Math.Max(0.0, (momentumSqr - 2.0 * pmiC * energy) / bBC);
            double weightC = Math.Max(0.0, (2.0 * pmiB * energy - momentumSqr) / cBC);
            double sqrtWeightC = Math.Sqrt(weightC);
            double amplitudeB = Math.CopySign(Math.Sqrt(weightB), omegaB);
            amplitudeC = Math.CopySign(sqrtWeightC, omegaC);

            // Elliptic modulus k, which must stay below 1 for SnCnDn, EllipF and EllipK.
            modulus = sqrtWeightC * Math.Sqrt(cAC / (bAB * weightB + cAC * weightC));
            double modulusSqr = modulus * modulus;
            double amplitudeA = amplitudeC * Math.Sqrt(cCB / aAB);
            // Peak of the dn-carried rate. It grows as the modulus approaches 1, which is why the
            // separatrix guard runs first.
            double peakB = amplitudeB / Math.Sqrt(1.0 - modulusSqr);
            rateScale = Math.CopySign(1.0, amplitudeB)
                        * Math.Sqrt((pmiC - pmiB) * (bAB * weightB + cAC * weightC) / (pmiA * pmiB * pmiC));

            // Starting point on the elliptic curve, from the current rates normalised by their
            // amplitudes. EllipF turns it into the starting phase.
            double startAmplitude = Math.Atan2(omegaC / amplitudeC, omegaA / amplitudeA);
            phaseStart = MathEx.EllipF(startAmplitude, modulus);
            // rateScale takes its sign from the dn-carried amplitude, so the phase runs backwards
            // for negative rates.
            phase = rateScale * analyticDeltaTime + phaseStart;

            JacobiValues jacobi = MathEx.SnCnDn(phase, modulus);
            newOmegaA = amplitudeA * jacobi.Cn;
            newOmegaB = peakB * jacobi.Dn;
            newOmegaC = amplitudeC * jacobi.Sn;
            jacobiAngle = Math.Atan2(jacobi.Sn, jacobi.Cn);
        }
        else
        {
            double aAC = pmiA * (pmiA - pmiC);
            double weightA = Math.Max(0.0, (momentumSqr - 2.0 * pmiC * energy) / aAC);
            double weightC = Math.Max(0.0, (2.0 * pmiA * energy - momentumSqr) / cAC);
            double sqrtWeightC = Math.Sqrt(weightC);
            double amplitudeA = Math.CopySign(Math.Sqrt(weightA), omegaA);
            amplitudeC = Math.CopySign(sqrtWeightC, omegaC);

            modulus = sqrtWeightC * Math.Sqrt(cCB / (aAB * weightA + cCB * weightC));
            double modulusSqr = modulus * modulus;
            double amplitudeB = amplitudeC * Math.Sqrt(cAC / bAB);
            // Same role as peakB in the other branch, with A as the rate that never changes sign.
            double peakA = amplitudeA / Math.Sqrt(1.0 - modulusSqr);
            rateScale = Math.CopySign(1.0, amplitudeA)
                        * Math.Sqrt((pmiA - pmiC) * (aAB * weightA + cCB * weightC) / (pmiA * pmiB * pmiC));

            double startAmplitude = Math.Atan2(omegaC / amplitudeC, omegaB / amplitudeB);
            phaseStart = MathEx.EllipF(startAmplitude, modulus);
            phase = rateScale * analyticDeltaTime + phaseStart;

            JacobiValues jacobi = MathEx.SnCnDn(phase, modulus);
            newOmegaA = peakA * jacobi.Dn;
            newOmegaB = amplitudeB * jacobi.Cn;
            newOmegaC = amplitudeC * jacobi.Sn;
            jacobiAngle = Math.Atan2(jacobi.Sn, jacobi.Cn);
        }

        // unwrap the amplitude angle by the number of full periods elapsed
        double quarterPeriod = MathEx.EllipK(modulus);
        // Atan2 only returns angles in (-π, π], while the amplitude angle gains 2π every 4K of
        // phase, where K is the quarter period. With phase = 5K, turns = floor(7K / 4K) = 1, so 2π
        // is added. Without this the precession integral would jump back each period.
        double turns = Math.Floor((phase + 2.0 * quarterPeriod) / (4.0 * quarterPeriod));
        jacobiAngle += turns * Math.Tau;

        // Clamped so the Π characteristic stays within [0, 1] when rounding pushes the ratio just
        // past ±1.
        double cosNutation = Math.Clamp(pmiC * amplitudeC / momentum, -1.0, 1.0);
        double cosNutationSqr = cosNutation * cosNutation;
        double scaledTime = analyticDeltaTime * momentum / pmiC;

        JacobiValues startJacobi = MathEx.SnCnDn(phaseStart, modulus);
        double startJacobiAngle = Math.Atan2(startJacobi.Sn, startJacobi.Cn);
        double startPi = MathEx.EllipPiInc(cosNutationSqr, startJacobiAngle, modulus);
        double endPi = MathEx.EllipPiInc(cosNutationSqr, jacobiAngle, modulus);
        // Shares its numerator with the branch test (L² - 2·C·E). The precession angle is the
        // linear term L·t/C minus this scale times the incomplete Π integral.
        double precessionScale = (momentumSqr - 2.0 * pmiC * energy) / (pmiC * rateScale * momentum);

        // The start precession is measured from zero, so only the difference between the end and
        // start attitudes matters.
        double endPrecession = scaledTime - precessionScale * endPi;
        double startPrecession = -precessionScale * startPi;
        double endNutation = MathEx.SafeAcos(pmiC * newOmegaC / momentum);
        double startNutation = MathEx.SafeAcos(pmiC * omegaC / momentum);
        double endSpin = Math.Atan2(pmiA * newOmegaA, pmiB * newOmegaB);
        double startSpin = Math.Atan2(pmiA * omegaA, pmiB * omegaB);

        // ZXZ angles are relative to the angular momentum frame. The step rotation is end ∘
        // inverse(start), wrapped between PAF-to-CCE and body-to-PAF, so the fixed frame of the
        // angles cancels out.
        doubleQuat paf2Cce = doubleQuat.Concatenate(paf2Body, body02Cce);
        doubleQuat endAttitude = ZxzRotation(endPrecession, endNutation, endSpin);
        doubleQuat startAttitudeInverse = QuaternionEx.Inverse(ZxzRotation(startPrecession, startNutation, startSpin));
        doubleQuat rotation = doubleQuat.Concatenate(endAttitude, startAttitudeInverse);
        doubleQuat newBody2Cce = doubleQuat.Concatenate(body2Paf, doubleQuat.Concatenate(rotation, paf2Cce));

        // Rates are solved in PAF and turned back into body axes for the caller.
        double3 newRatesBody = Double3Ex.Transform(new double3(newOmegaA, newOmegaB, newOmegaC), paf2Body);
        return (newBody2Cce, newRatesBody);
    }

    private void PopulateBepuStatesFromKinematic(double terrainLeadTime, double subStepDt = 0)
    {
        var sim = ConstraintSim;
        if (sim is null) return;

        foreach (var vehicleState in _vehicleStates)
        {
            sim.UpdateSimFromVehicle(vehicleState, terrainLeadTime, subStepDt);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void MoveVehicleToCluster(int vehicleIdx, int clusterLeaderIdx)
    {
        var vehicleState = _vehicleStates[vehicleIdx];
        // A positive follower index means the vehicle already has a follower in some chain, and
        // linking it twice would corrupt the chain.
        if (vehicleState.NextClusterFollower > 0)
        {
            throw new Exception("Vehicle " + vehicleState.Id + " already part of a cluster led by " + _vehicleStates[vehicleState.ClusterLeader].Id);
        }

        // find the last vehicle in the cluster
        var lastVehicleIdx = clusterLeaderIdx;
        // Walks the chain to its tail. Cost is linear in the cluster size.
        var lastVehicleState = _vehicleStates[lastVehicleIdx];
        while (lastVehicleState.NextClusterFollower > 0)
        {
            lastVehicleIdx = lastVehicleState.NextClusterFollower;
            lastVehicleState = _vehicleStates[lastVehicleIdx];
        }

        // order the vehicle after the last member of the cluster
        vehicleState.ClusterLeader = clusterLeaderIdx;
        lastVehicleState.NextClusterFollower = vehicleIdx;
    }

    internal static doubleQuat ZxzRotation(double phi, double theta, double psi)
    {
        // Angles are packed in reverse order, (psi, theta, phi), for the CreateFromZxzRadians
        // argument.
        return QuaternionEx.CreateFromZxzRadians(new double3(psi, theta, phi));
    }

    // Single shared instance; the comparer is stateless.
    private sealed partial class DescendingMassComparer : IComparer<VehicleUpdateState>
    {
        public static readonly DescendingMassComparer Instance = new();
    }

    private struct UpdateModulesJob(SimStep subStep, double intraStepTime, int vehicleIdx) : IBubbleJob<UpdateModulesJob>
    {
        public readonly SimStep SubStep = subStep;
        public readonly double IntraStepTime = intraStepTime;
        public readonly int VehicleIdx = vehicleIdx;

        public static void ExecuteOnBubble(PhysicsBubble bubble, ref UpdateModulesJob job)
        {
            var state = bubble._vehicleStates[job.VehicleIdx];
            state.UpdateModules(job.SubStep);
            state.UpdateActiveNozzles(job.IntraStepTime);
        }
    }

    private partial struct UnconstrainedVehicleStepJob(SimStep subStep, double intraStepTime, in BubbleOrigin nextOrigin, int vehicleIdx) : IBubbleJob<UnconstrainedVehicleStepJob>
    {
        public readonly SimStep SubStep = subStep;
        public readonly double IntraStepTime = intraStepTime;
        public readonly int VehicleIdx = vehicleIdx;
        /// <summary>
        /// Holds a raw pointer to the caller's origin. That origin must stay alive and unmoved
        /// until every job built with it has run.
        /// </summary>
        private readonly unsafe void* _nextOrigin = Unsafe.AsPointer(ref Unsafe.AsRef(in nextOrigin));

        public static void ExecuteOnBubble(PhysicsBubble bubble, ref UnconstrainedVehicleStepJob job) => bubble.RunUnconstrainedVehicleStep(in job);
    }
}
