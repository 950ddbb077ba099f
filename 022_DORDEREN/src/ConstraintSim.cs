using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using Ellatix.Logging;
using DORDEREN.Concurrency;
using BepuPhysics;
using BepuPhysics.Collidables;
using BepuPhysics.CollisionDetection;
using BepuUtilities;
using BepuUtilities.Collections;
using BepuUtilities.Memory;
using Ellatix.Numerics;

namespace DORDEREN;

public sealed partial class ConstraintSim : IPooled, IDisposable
{
    /// <summary>
    /// Written only by BeginVehicleUpdate, and cleared back to 0 only by EndVehicleUpdate.
    /// </summary>
    private const int SHAPES_VEHICLE_UPDATE_RUNNING = -1;            // Vehicle-update guard: the shapes registry cannot be unlocked until EndVehicleUpdate.
    /// <summary>
    /// Managed thread ids are positive, so they never collide with 0 or -1. One int encodes all
    /// three states, letting a single compare-exchange move between them.
    /// </summary>
    private static int _shapesState;                                 // 0 = locked, a managed thread id = unlocked by that thread, -1 = vehicle update running.
    /// <summary>
    /// Read and written only by the thread whose id is in _shapesState, so it is a plain field with
    /// no interlocked access.
    /// </summary>
    private static int _shapesUnlockDepth;                           // Re-entrant unlock depth for the current owner.
    public double IntraStepTime;
    public SimStep SimStep;
    public BufferPool BufferPool;
    public Simulation Simulation;
    public IndexSet BodyHasFreshTerrainContact;
    private BubbleClutterStatics? _clutterStatics;
    public CollidableProperty<float> BodyTerrainAccumulatedImpulse;
    public readonly Dictionary<BodyHandle, VehicleUpdateState> HandleToState = new(128);
    public bool IsAnyConstrained = false;
    private readonly object _terrainContactLock = new();

    // Static-object colliders begin generating contacts only within this far of their owning body. Wholly arbitrary...
    private const double STATIC_OBJECT_COLLIDER_RANGE_METERS = 300.0;

    private readonly BepuWorkerDispatcher _workerDispatcher;

    public ConstraintSim()
    {
        _workerDispatcher = new BepuWorkerDispatcher(JobSystems.VehicleWorkerPool);

        var solveDescription = new SolveDescription(8, 1, 64);
        BufferPool = new BufferPool(16384, 16);

        var allocationSizes = new SimulationAllocationSizes(
            128,
            32,
            16,
            128,
            2048,
            128,
            8);
        // ReSharper disable once UseObjectOrCollectionInitializer
        Simulation = Simulation.Create(BufferPool, new NarrowPhaseCallbacks(this), new PoseIntegratorCallbacks(this),
            // Solve description chosen to keep boxes stable and ping pong balls bouncing.
            solveDescription, null, allocationSizes,
            GlobalShapes);
        // Created after the Simulation because the property is bound to it.
        BodyTerrainAccumulatedImpulse = new CollidableProperty<float>(Simulation, BufferPool);
    }

    public BubbleClutterStatics? ClutterStatics
    {
        get => _clutterStatics;
        set
        {
            _clutterStatics = value;
            // ReportHit is indexed by worker index, so the hit buffers are sized to the
            // dispatcher's thread count. A clutter set assigned here gets buffers before any pass
            // can report into it.
            value?.CreateHitBuffers(_workerDispatcher.ThreadCount);
        }
    }

    // True when the static handle counts as ground for this vehicle: one of its own ground surfaces, or a clutter static.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsGroundSurfaceFor(VehicleUpdateState state, StaticHandle handle) =>
        state.BepuHandles.IsGroundSurface(handle) || (_clutterStatics?.IsClutterStatic(handle) ?? false);

    public bool TryResetForPool()
    {
        // Once set, nothing shown here clears it, so a poisoned instance is never handed back for
        // reuse.
        if (_isPoisoned)
        {
            // A pass failed midway; the BufferPool may have leaked arenas
            // and the Simulation's internal state is unknown, so this
            // instance cannot be reset for reuse.
            return false;
        }

        // Zero the accumulated terrain impulse of every tracked body so reused handles start clean.
        foreach (BodyHandle h in HandleToState.Keys)
        {
            BodyTerrainAccumulatedImpulse[h] = 0f;
        }

        Simulation.Solver.Clear();
        Simulation.Bodies.Clear();
        Simulation.Statics.Clear();
        Simulation.BroadPhase.Clear();
        Simulation.NarrowPhase.Clear();
        Simulation.Sleeper.Clear();
        HandleToState.Clear();
        BodyHasFreshTerrainContact.Clear();
        IsAnyConstrained = false;
        IntraStepTime = 0;
        SimStep = default;
        return true;
    }

    public void Dispose()
    {
        // Drop the pool's global-Shapes slots before disposing it; the next Simulation borrows GlobalShapes, so they must not be freed here.
        Simulation.Shapes = new BepuPhysics.Collidables.Shapes(BufferPool, 0);
        BufferPool.Clear();
        BufferPool = null!;
        Simulation = null!;
        BodyTerrainAccumulatedImpulse = null!;
        _workerDispatcher.Dispose();
    }

    // The shape registry shared by every ConstraintSim.
    public static BepuPhysics.Collidables.Shapes ReadOnlyShapes => GlobalShapes;
    internal static BepuPhysics.Collidables.Shapes MutableShapes => GlobalShapes;
    internal static BufferPool MutableShapesBufferPool => GlobalShapesBufferPool;

    public static void BeginVehicleUpdate()
    {
        // The exchange from 0 succeeds only while the registry is locked and no update is running.
        // Any unlock held by a thread makes the vehicle update fail to start instead of stepping
        // against shapes that are being changed.
        if (Interlocked.CompareExchange(ref _shapesState, SHAPES_VEHICLE_UPDATE_RUNNING, 0) != 0)
        {
            throw new InvalidOperationException("Cannot start the vehicle update while the shapes registry is unlocked for mutation");
        }
    }

    /// <summary>
    /// Writes 0 unconditionally, so it must be called only by whoever began the update. Calling it
    /// while a thread holds an unlock would drop that unlock.
    /// </summary>
    public static void EndVehicleUpdate() => Volatile.Write(ref _shapesState, 0);

    // Grants the calling thread exclusive, unlocked access to the GlobalShapes registry (the shape slot arrays and their BufferPool backing storage) for one
    // scope. Fails while the vehicle update is stepping or while another thread holds the unlock. Returns a disposable scope; the current owner's scopes nest.
    public static ShapesUnlock UnlockShapes()
    {
        var owner = Environment.CurrentManagedThreadId; // Only this thread is granted mutation; concurrent unlock attempts must see a different owner and fail.
        var state = Volatile.Read(in _shapesState);

        // If this thread already owns the unlock, the exchange is skipped and the scope nests.
        // Otherwise the exchange from 0 claims ownership. It fails while the update runs (-1) or
        // while another thread holds the registry.
        if (state != owner && Interlocked.CompareExchange(ref _shapesState, owner, 0) != 0)
        {
            // The state is read again here only to pick the message. It may have changed since the
            // failed exchange.
            throw new InvalidOperationException(Volatile.Read(in _shapesState) == SHAPES_VEHICLE_UPDATE_RUNNING
                ? "The shapes registry cannot be mutated while the vehicle update is stepping; stage the change and apply it at the frame sync point"
                : "The shapes registry is already unlocked by another thread; shapes mutation is single-threaded");
        }

        ++_shapesUnlockDepth;
        // The scope is a default struct; all its state lives in the static fields. Disposing it
        // must reach RelockShapes on this same thread.
        return default;
    }

    // Grants exclusive, unlocked access to the registry for one scope, spinning while the vehicle update is running. An unlock held by another thread is
    // an error. Returns a disposable scope.
    public static ShapesUnlock UnlockShapesBlocking()
    {
        var owner = Environment.CurrentManagedThreadId;
        var spin = default(SpinWait);

        for (;;)
        {
            // Same ownership test as UnlockShapes. Only the -1 state is retried below.
            if (Volatile.Read(in _shapesState) == owner || Interlocked.CompareExchange(ref _shapesState, owner, 0) == 0)
            {
                ++_shapesUnlockDepth;
                return default;
            }

            // Only the vehicle update is waited out; another thread's unlock fails.
            if (Volatile.Read(in _shapesState) != SHAPES_VEHICLE_UPDATE_RUNNING)
            {
                throw new InvalidOperationException("The shapes registry is already unlocked by another thread; shapes mutation is single-threaded");
            }

            // Spins with SpinWait back-off until EndVehicleUpdate writes 0. It has no timeout, so
            // an update that never ends keeps this thread spinning.
            spin.SpinOnce();
        }
    }

    // Closes one 'ShapesUnlock' scope; relocks on the final exit. Called from the scope's Dispose, on the thread that opened it.
    internal static void RelockShapes()
    {
        if (Volatile.Read(in _shapesState) != Environment.CurrentManagedThreadId)
        {
            throw new InvalidOperationException("A ShapesUnlock must be disposed on the thread that opened it");
        }

        // Only the outermost scope writes 0. For example, two nested unlocks take the depth to 2,
        // and only the second relock frees the registry.
        if (--_shapesUnlockDepth == 0)
        {
            Interlocked.Increment(ref _shapesVersion);
            Volatile.Write(ref _shapesState, 0);
        }
    }

    private static BufferPool GlobalShapesBufferPool { get; } = new(16384, 16);
    private static BepuPhysics.Collidables.Shapes GlobalShapes { get; } = new(GlobalShapesBufferPool, 128);

    public void RemoveVehicle(VehicleUpdateState vehicleState)
    {
        ref var bepuHandles = ref vehicleState.BepuHandles;
        // The vehicle is dropped from HandleToState first, so contact callbacks stop treating the
        // body as a vehicle.
        HandleToState.Remove(bepuHandles.Body);
        Simulation.Bodies.Remove(bepuHandles.Body);
        if (bepuHandles.Terrain is { } terrain)
        {
            Simulation.Statics.Remove(terrain);
        }

        if (bepuHandles.StaticObjectCollider is { } staticObjectCollider)
        {
            Simulation.Statics.Remove(staticObjectCollider);
        }

        // Handles are reset so that later removal calls see no terrain or collider and return
        // early.
        bepuHandles.Body = default;
        bepuHandles.Terrain = default;
        bepuHandles.StaticObjectCollider = default;
    }

    public void UpdateTerrainForNextStep(VehicleUpdateState vehicleState, double leadTime, double subStepDt)
    {
        ref var bepuHandles = ref vehicleState.BepuHandles;
        // Terrain and static-object colliders are refreshed only when the vehicle's bubble frame
        // is CCF.
        if (BubbleFrameEx.IsCcf(vehicleState.Origin.BubFrame))
        {
            ReadOnlyPhysicsStates readOnlyStates = vehicleState.GetReadOnlyStates();
            UpdateTerrain(readOnlyStates, ref bepuHandles, vehicleState.TerrainPatchState, leadTime, subStepDt);
            UpdateStaticObjectCollider(readOnlyStates, ref bepuHandles);
        }
    }

    public bool UpdateShape(in VehicleProperties vehicleProps, ReadOnlySpan<ColliderModule> colliders, ref BepuHandles handles)
    {
        // handles.CenterOfMassAsmb is written only at the end, so this compares against the value
        // from the previous successful update.
        var cmChanged = vehicleProps.CenterOfMassAsmb != handles.CenterOfMassAsmb;
        var needsColliderUpdate = false;
        foreach (ColliderModule module in colliders)
        {
            if (module.NeedsColliderUpdate)
            {
                needsColliderUpdate = true;
                break;
            }
        }

        // Returns false when neither the mass centre nor any collider changed, so the caller can
        // skip the shape work.
        if (!cmChanged && !needsColliderUpdate)
        {
            return false;
        }

        if (handles.CollisionGeomBody.Type == BigCompound.TypeId)
        {
            ref var collisionGeometryCompound = ref Simulation.Shapes.GetShape<BigCompound>(handles.CollisionGeomBody.Index);
            // Rebuild the collider compound around the current center of mass.
            Vehicle.UpdateColliderCompound(ref collisionGeometryCompound, handles.ColliderParts, colliders, vehicleProps.CenterOfMassAsmb.ToBepu());
        }
        else
        {
            // Mass-only change: re-center the placeholder geometry about the new mass location.
            if (cmChanged)
            {
                // This branch expects a Compound whose child 0 is the placeholder geometry, plus a
                // separate Box at BoundingBoxAsmb.
                ref var collisionGeometryCompound = ref Simulation.Shapes.GetShape<Compound>(handles.CollisionGeomBody.Index);
                ref var boundingBox = ref Simulation.Shapes.GetShape<Box>(handles.BoundingBoxAsmb.Index);
                boundingBox = vehicleProps.BoundingBoxAsmb;
                collisionGeometryCompound.GetChild(0).LocalPosition = vehicleProps.MassToGeometryAsmb.ToBepu();
            }
        }

        if (cmChanged)
        {
            handles.CenterOfMassAsmb = vehicleProps.CenterOfMassAsmb;
        }

        return true;
    }

    public void RemoveStaticObjectCollider(ref BepuHandles handles)
    {
        // A no-op when no collider exists, so this may be called repeatedly.
        if (handles.StaticObjectCollider is not { } staticObjectCollider)
        {
            return;
        }

        Simulation.Statics.Remove(staticObjectCollider);
        handles.StaticObjectCollider = null;
    }

    private static double3 GetLocalTerrainVertex(int localRow, int localColumn, int vertexResolution, in TerrainPatchState state,
        in double3 terrainPositionCcf, in doubleQuat terrain2CcfInv)
    {
        // The patch is stored as a ring: the anchor offsets shift local indices, and WrapIndex
        // folds them back into the grid. Local (0,0) therefore reads the source row and column at
        // the anchor offsets.
        var sourceRow = TerrainPatch.WrapIndex(localRow + state.Anchor.RowOffset, vertexResolution);
        var sourceColumn = TerrainPatch.WrapIndex(localColumn + state.Anchor.ColumnOffset, vertexResolution);
        double3 ccfPosition = state.VertexPositionsCcf[TerrainPatch.GetVertexIndex(sourceRow, sourceColumn, vertexResolution)];
        // Translates to the terrain static's position, then rotates by the inverse orientation,
        // giving coordinates in the terrain's own frame.
        return (ccfPosition - terrainPositionCcf).Transform(terrain2CcfInv);
    }

    private void UploadTerrainGeometry<TWriter>(in ReadOnlyPhysicsStates states, int quadResolution, int vertexResolution, ref BigCompound terrainCompound, TerrainPatchState state,
        in double3 terrainPositionCcf, in doubleQuat terrain2CcfInv, double subStepDt) where TWriter : struct, ILeafBoundsWriter
    {
        // Coarse mode once a single substep covers more than half the patch span.
        var velocityCcf = states.GetVelocityBub().Length();
        var baseQuadSize = quadResolution * state.Anchor.GridStep * 0.5;
        // The mode switches once one substep's travel exceeds half the patch span. For example,
        // with 16 quads of 2 m the threshold is 16 m. At 400 m/s and a substep of 1/60 s the
        // travel is about 6.7 m, so fine mode is kept.
        var isCoarseMode = velocityCcf * subStepDt > baseQuadSize;
        var modeChanged = isCoarseMode != state.IsCoarseMode;
        state.IsCoarseMode = isCoarseMode;

        // The guard distance follows the per-substep travel in powers of two; it only shrinks once the travel drops below a quarter of it.
        var requiredGuard = Math.Max(velocityCcf * subStepDt, 2.0);
        var guardChanged = false;
        // This is hysteresis: growth happens at once, but shrinking waits until the travel falls
        // below a quarter of the guard. For example, 20 m of travel gives a 32 m guard. That guard
        // stays until the travel drops below 8 m; then 5 m of travel gives 8 m.
        if (requiredGuard > state.GuardExtensionDistance || requiredGuard < 0.25 * state.GuardExtensionDistance)
        {
            // Starts at 2, the minimum of requiredGuard, so the guard is always a power of two of
            // at least 2.
            var guard = 2.0;
            while (guard < requiredGuard)
            {
                guard *= 2.0;
            }

            guardChanged = guard != state.GuardExtensionDistance;
            state.GuardExtensionDistance = guard;
        }

        // A pending full triangle upload is only done in fine mode.
        var needsFullUpload = !isCoarseMode && state.NeedsFullTriangleUpload;
        // All four triggers are checked so that a pass with nothing changed skips both the upload
        // and the refit.
        if (!needsFullUpload && !state.AnyQuadsDirty && !modeChanged && !guardChanged)
        {
            return;
        }

        if (isCoarseMode)
        {
            this.UploadCoarsePatch<TWriter>(in states, quadResolution, ref terrainCompound, in state, in terrainPositionCcf, in terrain2CcfInv);
            // No triangle children in coarse mode; keep the dirty sets empty so re-entering fine mode is a no-op unless the terrain itself changed.
            Array.Clear(state.DirtyQuadColumns);
            Array.Clear(state.DirtyQuadRows);
            state.AnyQuadsDirty = false;
        }
        else if (needsFullUpload)
        {
            for (var quadRow = 0; quadRow < quadResolution; ++quadRow)
            {
                for (var quadColumn = 0; quadColumn < quadResolution; ++quadColumn)
                {
                    this.UploadTerrainQuadSlot<TWriter>(quadRow, quadColumn, quadResolution, vertexResolution, ref terrainCompound, in state, in terrainPositionCcf, in terrain2CcfInv);
                }
            }

            state.NeedsFullTriangleUpload = false;
            Array.Clear(state.DirtyQuadColumns);
            Array.Clear(state.DirtyQuadRows);
            state.AnyQuadsDirty = false;
            this.UpdateCoarseBoxForFineMode<TWriter>(quadResolution, ref terrainCompound, in state, in terrainPositionCcf, in terrain2CcfInv);
        }
        else
        {
            // Scoped fine upload: refresh every slot of each dirty column.
            for (var quadColumn = 0; quadColumn < quadResolution; ++quadColumn)
            {
                if (!state.DirtyQuadColumns[quadColumn])
                {
                    continue;
                }

                for (var quadRow = 0; quadRow < quadResolution; ++quadRow)
                {
                    this.UploadTerrainQuadSlot<TWriter>(quadRow, quadColumn, quadResolution, vertexResolution, ref terrainCompound, in state, in terrainPositionCcf, in terrain2CcfInv);
                }
            }

            // Then every slot of each dirty row.
            for (var quadRow = 0; quadRow < quadResolution; ++quadRow)
            {
                if (!state.DirtyQuadRows[quadRow])
                {
                    continue;
                }

                for (var quadColumn = 0; quadColumn < quadResolution; ++quadColumn)
                {
                    this.UploadTerrainQuadSlot<TWriter>(quadRow, quadColumn, quadResolution, vertexResolution, ref terrainCompound, in state, in terrainPositionCcf, in terrain2CcfInv);
                }
            }

            Array.Clear(state.DirtyQuadColumns);
            Array.Clear(state.DirtyQuadRows);
            state.AnyQuadsDirty = false;
            this.UpdateCoarseBoxForFineMode<TWriter>(quadResolution, ref terrainCompound, in state, in terrainPositionCcf, in terrain2CcfInv);
        }

        // Guard quads are rewritten in every mode after the main upload and before the single
        // refit below.
        this.UploadGuardQuads<TWriter>(in states, quadResolution, ref terrainCompound, in state, in terrainPositionCcf, in terrain2CcfInv);

        // One refit per pass: the triangle bounds, guard bounds and fine coarse box are all in place by now.
        terrainCompound.Tree.Refit();
    }

    private void UpdateCoarseBoxForFineMode<TWriter>(int quadResolution, ref BigCompound terrainCompound, in TerrainPatchState state,
        in double3 terrainPositionCcf, in doubleQuat terrain2CcfInv) where TWriter : struct, ILeafBoundsWriter
    {
        // In fine mode the coarse box spans the patch around its center cell, reaching down to the lowest
        // vertex of the patch and extended by the guard distance.
        var vertexResolution = TerrainPatch.GetVertexResolution(quadResolution);
        var gridStep = state.Anchor.GridStep;
        var halfSpan = (float)(quadResolution * 0.5 * gridStep);
        // Never below 2, matching the smallest guard distance.
        var overlap = (float)Math.Max(state.GuardExtensionDistance, 2.0);

        // The lowest vertex in the terrain frame sets the bottom of the coarse box. Every vertex
        // is scanned, including the wrapped ones.
        float minimumBodyZ = float.MaxValue;
        for (var localRow = 0; localRow < vertexResolution; ++localRow)
        {
            for (var localColumn = 0; localColumn < vertexResolution; ++localColumn)
            {
                var sourceRow = TerrainPatch.WrapIndex(localRow + state.Anchor.RowOffset, vertexResolution);
                var sourceColumn = TerrainPatch.WrapIndex(localColumn + state.Anchor.ColumnOffset, vertexResolution);
                double3 ccfPosition = state.VertexPositionsCcf[TerrainPatch.GetVertexIndex(sourceRow, sourceColumn, vertexResolution)];
                var bodyZ = (float)(ccfPosition - terrainPositionCcf).Transform(terrain2CcfInv).Z;
                if (bodyZ < minimumBodyZ)
                {
                    minimumBodyZ = bodyZ;
                }
            }
        }

        this.UploadCoarseBox<TWriter>(quadResolution, ref terrainCompound,
            (float)(state.Anchor.CenterCellX * gridStep), (float)(state.Anchor.CenterCellY * gridStep),
            halfSpan, minimumBodyZ, overlap);
    }

    public void RemoveTerrain(ref BepuHandles handles)
    {
        // A no-op when no terrain static exists, so this may be called repeatedly.
        if (handles.Terrain is not { } terrain)
        {
            return;
        }

        Simulation.Statics.Remove(terrain);
        handles.Terrain = null;
    }

    // Runs collision detection only, without solving, then refreshes the constrained flag.
    public void DetectCollisions(double dt)
    {
        BeginContactPass();

        try
        {
            // Predict the bounding boxes from body motion before detecting collisions.
            Simulation.PredictBoundingBoxes((float)dt, _workerDispatcher);
            Simulation.CollisionDetection((float)dt, _workerDispatcher);
        }
        catch
        {
            // Marks the instance poisoned before rethrowing, so TryResetForPool will reject it.
            // Pending clutter hits and the constrained flag are skipped on this path.
            _isPoisoned = true;
            throw;
        }

        // Clutter hits are gathered per worker during detection and applied here, after the
        // parallel pass has finished.
        _clutterStatics?.ApplyPendingHits(this);
        UpdateIsAnyConstrained();
    }

    // Respond to BEPU collisions for the next timestep.
    public void Simulate(double intraStepTime, in SimStep simStep)
    {
        // Stored before the timestep because the narrow-phase callbacks read SimStep.NextTime to
        // rate-limit ground impacts.
        IntraStepTime = intraStepTime;
        SimStep = simStep;
        BeginContactPass();

        try
        {
            Simulation.Timestep((float)simStep.DeltaTime, _workerDispatcher);
        }
        catch
        {
            _isPoisoned = true;
            throw;
        }

        _clutterStatics?.ApplyPendingHits(this);
    }

    private void BeginContactPass()
    {
        // Cleared at the start of each pass, so fresh contacts and normal sums cover only the pass
        // about to run.
        BodyHasFreshTerrainContact.Clear();
        foreach (VehicleUpdateState state in HandleToState.Values)
        {
            state.TerrainContactNormalSumPhys = float3.Zero;
            state.TerrainContactNormalCount = 0;
        }
    }

    public MotionState SnapshotKinematics(VehicleUpdateState vehicleState)
    {
        BodyReference bodyRef = Simulation.Bodies[vehicleState.BepuHandles.Body];
        return bodyRef.MotionState;
    }

    public void AccumulateKinematicMeasurements(VehicleUpdateState vehicleState, in MotionState motion0, double dt, ref KinematicMeasurements measurements)
    {
        BodyReference bodyRef = Simulation.Bodies[vehicleState.BepuHandles.Body];
        ref var motion1 = ref bodyRef.MotionState;
        ref var disturbances = ref vehicleState.Disturbances[0];

        // The velocity change over the step, minus the part the disturbance acceleration alone
        // would give over dt. What remains comes from contacts and constraints.
        double3 linearBepu = Double3Ex.FromBepu(motion1.Velocity.Linear - motion0.Velocity.Linear);
        double3 deltaLinearBepu = (linearBepu - dt * disturbances.AccelPhys);

        // ReSharper disable once InconsistentNaming
        Vector3 angular0Local = Vector3.Transform(motion0.Velocity.Angular, Quaternion.Conjugate(motion0.Pose.Orientation));
        Vector3 angular1Local = Vector3.Transform(motion1.Velocity.Angular, Quaternion.Conjugate(motion1.Pose.Orientation));
        Vector3 deltaAngularLocal = angular1Local - angular0Local;

        // The linear change is rotated into the body frame using the end-of-step orientation.
        measurements.AccelerationBody += deltaLinearBepu.Transform(DoubleQuatEx.FromBepu(motion1.Pose.Orientation).Inverse());
        measurements.AngularAccelerationBody += Double3Ex.FromBepu(deltaAngularLocal);
        measurements.DeltaVelocityCci += deltaLinearBepu;
    }

    public void UpdateIsAnyConstrained()
    {
        IsAnyConstrained = false;
        foreach (VehicleUpdateState state in HandleToState.Values)
        {
            // Only kittens are checked here, for ladder or swim modes that are not parked. Any
            // match ends the scan early.
            if (!state.IsKitten)
            {
                continue;
            }

            DORDEREN.LocomotionState locomotionState = state.LocomotionState;
            if (locomotionState.Mode == DORDEREN.LocomotionMode.Ladder && !locomotionState.LadderParked ||
                locomotionState.Mode == DORDEREN.LocomotionMode.Swimming && !locomotionState.SwimParked && !state.GetReadOnlyProps().Situation.IsOnRails())
            {
                IsAnyConstrained = true;
                return;
            }
        }

        // Otherwise the flag is set when any awake active body still has at least one constraint.
        BodySet bodyList = Simulation.Bodies.ActiveSet;
        for (var activeSetIndex = 0; activeSetIndex < bodyList.Count; ++activeSetIndex)
        {
            var handle = bodyList.IndexToHandle[activeSetIndex];
            BodyReference bodyRef = Simulation.Bodies[handle];
            if (bodyRef.Awake && bodyRef.Constraints.Count > 0)
            {
                IsAnyConstrained = true;
                return;
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void HandleManifold<TManifold>(int workerIndex, CollidablePair pair, ref TManifold manifold, int childIndexA, int childIndexB) where TManifold : unmanaged, IContactManifold<TManifold>
    {
        bool isAVehicle = TryGetVehicle(pair.A, out VehicleUpdateState stateA);
        bool isBVehicle = TryGetVehicle(pair.B, out VehicleUpdateState stateB);

        // A vehicle–vehicle pair is handled once from each side with the roles and child indices
        // swapped. Pairs involving no vehicle are ignored.
        if (isAVehicle && isBVehicle)
        {
            HandleManifoldForVehiclePair(stateA, stateB, pair.A, pair.B, pair, ref manifold, childIndexA, childIndexB);
            HandleManifoldForVehiclePair(stateB, stateA, pair.B, pair.A, pair, ref manifold, childIndexB, childIndexA);
        }
        else if (isAVehicle)
        {
            // sourceIsA tells the callee whether manifold normals must be flipped to point
            // relative to the source.
            HandleManifoldForVehicle(workerIndex, stateA, pair.A, pair.B, pair, ref manifold, childIndexA, childIndexB, true);
        }
        else if (isBVehicle)
        {
            HandleManifoldForVehicle(workerIndex, stateB, pair.B, pair.A, pair, ref manifold, childIndexB, childIndexA, false);
        }
    }
    private void HandleManifoldForVehiclePair<TManifold>(VehicleUpdateState sourceState, VehicleUpdateState otherState, CollidableReference source,
        CollidableReference other, CollidablePair pair, ref TManifold manifold, int sourceSubShapeIdx, int otherSubShapeIdx) where TManifold : unmanaged, IContactManifold<TManifold>
    {
        if (manifold.Count > 0)
        {
            sourceState.HadVehicleContactThisFrame = true;
        }

        DetectDockingEvent(sourceState, otherState, source, other, sourceSubShapeIdx, otherSubShapeIdx);
    }

    // True when any contact in the manifold has a positive depth.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool ManifoldHasPenetratingContact<TManifold>(in TManifold manifold) where TManifold : unmanaged, IContactManifold<TManifold>
    {
        for (var i = 0; i < manifold.Count; i++)
        {
            // Zero depth counts as touching, not penetrating.
            if (manifold.GetDepth(i) > 0f)
            {
                return true;
            }
        }

        return false;
    }

    private void HandleManifoldForVehicle<TManifold>(int workerIndex, VehicleUpdateState sourceState, CollidableReference source, CollidableReference other,
        CollidablePair pair, ref TManifold manifold, int sourceSubShapeIdx, int otherSubShapeIdx, bool sourceIsA) where TManifold : unmanaged, IContactManifold<TManifold>
    {
        // An empty manifold gives no contact centre, so no clutter hit, normal or terrain contact
        // is recorded for it.
        if (!TryGetManifoldContactCenter(in manifold, out Vector3 contactCenter))
        {
            return;
        }

        if (other.Mobility == CollidableMobility.Static && _clutterStatics is { } clutter && clutter.IsClutterStatic(other.StaticHandle))
        {
            var kineticEnergy = ComputeImpactKineticEnergy(sourceState, source, ref manifold, contactCenter, sourceSubShapeIdx, sourceIsA);
            if (kineticEnergy > 0f)
            {
                clutter.ReportHit(workerIndex, other.StaticHandle, kineticEnergy);
            }
        }

        lock (_terrainContactLock)
        {
            AccumulateTerrainContactNormal(sourceState, source, other, ref manifold, sourceIsA);
        }

        // New pairs may have no cache entry yet. For those the terrain contact is not recorded
        // this pass.
        if (!Simulation.NarrowPhase.PairCache.Mapping.TryGetValue(pair, out ConstraintCache cache))
        {
            return;
        }

        // This is the impulse already stored for this pair's constraint handle.
        var accumulatedImpulse = Simulation.Solver.GetAccumulatedImpulseMagnitude(cache.ConstraintHandle);
        lock (_terrainContactLock)
        {
            DetectTerrainContact(sourceState, source, other, pair, accumulatedImpulse, contactCenter, sourceSubShapeIdx);
        }
    }

    // Sums the contact normals, pointing away from the source body, of a dynamic body's contacts with ground statics.
    private void AccumulateTerrainContactNormal<TManifold>(VehicleUpdateState sourceState, CollidableReference source, CollidableReference other, ref TManifold manifold, bool sourceIsA) where TManifold : unmanaged, IContactManifold<TManifold>
    {
        if (source.Mobility != CollidableMobility.Dynamic || other.Mobility != CollidableMobility.Static)
        {
            return;
        }

        if (!IsGroundSurfaceFor(sourceState, other.StaticHandle))
        {
            return;
        }

        for (int contactIdx = 0; contactIdx < manifold.Count; contactIdx++)
        {
            Vector3 normalFromA = manifold.GetNormal(contactIdx);
            // Flipping when the source is B gives every summed normal the same orientation
            // relative to the source body.
            Vector3 normalFromSource = sourceIsA ? normalFromA : -normalFromA;
            sourceState.TerrainContactNormalSumPhys += Float3Ex.FromBepu(normalFromSource);
            ++sourceState.TerrainContactNormalCount;
        }
    }

    // Sets impact state and event. Shall be called while holding _terrainContactLock.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void DetectTerrainContact(VehicleUpdateState sourceState, CollidableReference source, CollidableReference other, CollidablePair pair,
        float accumulatedImpulse, Vector3 contactCenter, int sourceSubShapeIdx)
    {
        // The first stored event blocks later ones until something clears GroundImpactEvent.
        if (sourceState.GroundImpactEvent is not null) // Respond to only one at a time.
        {
            return;
        }

        if (source.Mobility != CollidableMobility.Dynamic || other.Mobility != CollidableMobility.Static)
        {
            return;
        }

        // Only ground surfaces count.
        if (!IsGroundSurfaceFor(sourceState, other.StaticHandle))
        {
            return;
        }

        ref var props = ref sourceState.GetNewProps();
        // The contact is recorded here even when no impact event follows below.
        BodyHasFreshTerrainContact.Add(source.BodyHandle.Value, BufferPool);
        BodyTerrainAccumulatedImpulse[source.BodyHandle] = accumulatedImpulse;
        props.Situation = props.Situation.WithTerrainContact(true);

        // Compute direction and speed between source and target relative to terrain origin.
        BodyReference bodyRef = Simulation.Bodies[source.BodyHandle];
        double3 bodyPosBubDouble = Double3Ex.FromBepu(bodyRef.Pose.Position);
        if (!TryGetContactOffset(bodyRef, sourceSubShapeIdx, out Vector3 sourceContactOffset))
        {
            return;
        }

        Vector3 contactPointLocalBub = contactCenter + sourceContactOffset;
        double3 deltaBub = sourceState.Origin.PositionBub + bodyPosBubDouble;
        double3 contactCenterDouble = Double3Ex.FromBepu(contactPointLocalBub);
        // Points from the contact toward the origin of the frame: origin position plus body
        // position plus contact offset, negated.
        double3 impactDirBub = -double3.NormalizeOrZero(deltaBub + contactCenterDouble);
        // The contact-point velocity includes the rotational term ω × r, with r measured from the
        // body position.
        Vector3 vel = bodyRef.Velocity.Linear + Vector3.Cross(bodyRef.Velocity.Angular, contactPointLocalBub);
        var impactVel = Vector3.Dot(vel, impactDirBub.ToBepu());

        if (impactVel <= 0) // Not moving towards the terrain.
        {
            return;
        }
        
        // For example, 1000 kg hitting at 3 m/s gives 0.5 · 1000 · 9 = 4500 J.
        var impactKineticEnergy = 0.5 * props.TotalMass * impactVel * impactVel;

        // Limit the frequency of the impact event to prevent spamming.
        if ((SimStep.NextTime - sourceState.LastGroundImpactTime).Seconds() < 0.5)
        {
            return;
        }

        sourceState.LastGroundImpactTime = SimStep.NextTime;
        sourceState.GroundImpactEvent = new GroundImpactEvent()
        {
            Parent = sourceState.GetReadOnlyEnvironment().ClosestParent,
            Vehicle = sourceState.ReadOnlyVehicle,
            ImpactKineticEnergy = (float)impactKineticEnergy,
            ImpactVelocity = impactVel,
            ImpactDirCcf = impactDirBub,
            ImpactPosCcf = contactCenterDouble,
            IsLaunchPad = other.StaticHandle == sourceState.BepuHandles.StaticObjectCollider,
        };
    }

    // Derives a contact center from a manifold as the average of its contact offsets. The offsets lie midway between the two bodies' surfaces, so at
    // depth 0 the center is the actual contact position and at positive depth it lies inside the surface by half the depth. False when the manifold holds
    // no contact.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool TryGetManifoldContactCenter<TManifold>(in TManifold manifold, out Vector3 contactCenter) where TManifold : unmanaged, IContactManifold<TManifold>
    {
        Unsafe.SkipInit(out contactCenter);
        if (manifold.Count <= 0) return false;
        contactCenter = Vector3.Zero;
        // For example, offsets (1,0,0) and (3,0,0) average to (2,0,0).
        for (int i = 0; i < manifold.Count; ++i) contactCenter += manifold.GetOffset(i);
        contactCenter /= manifold.Count;
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool TryGetVehicle(CollidableReference collidable, [MaybeNullWhen(false)] out VehicleUpdateState state)
    {
        Unsafe.SkipInit(out state);
        // Only dynamic bodies can be vehicles; statics and kinematics return false without a
        // lookup.
        if (collidable.Mobility != CollidableMobility.Dynamic)
        {
            return false;
        }

        return HandleToState.TryGetValue(collidable.BodyHandle, out state);
    }

    // Resolve the narrow-phase child's local position back to a body-local offset. BEPU only reports child indices for compound-backed manifolds, so the source body
    // is expected to use a Compound or BigCompound shape here.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool TryGetContactOffset(BodyReference bodyRef, int sourceSubShapeIdx, out Vector3 contactOffset)
    {
        Unsafe.SkipInit(out contactOffset);
        // A negative child index means the manifold did not come from a compound child, so no
        // offset is available.
        if (sourceSubShapeIdx < 0)
        {
            return false;
        }

        TypedIndex collidableShape = bodyRef.Collidable.Shape;
        Vector3 localPosition;
        if (collidableShape.Type == BigCompound.TypeId)
        {
            BigCompound compound = Simulation.Shapes.GetShape<BigCompound>(collidableShape.Index);
            localPosition = compound.Children[sourceSubShapeIdx].LocalPosition;
        }
        else
        {
            Compound compound = Simulation.Shapes.GetShape<Compound>(collidableShape.Index);
            localPosition = compound.Children[sourceSubShapeIdx].LocalPosition;
        }

        // The result is rotated into world orientation but not translated, so it stays relative to
        // the body position.
        contactOffset = Vector3.Transform(localPosition, bodyRef.Pose.Orientation);
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool TryGetContactDockingPort(VehicleUpdateState state, int subShapeIdx, [MaybeNullWhen(false)] out DockingPort dockingPort)
    {
        Unsafe.SkipInit(out dockingPort);
        if (!state.TryGetContactPart(subShapeIdx, out Part part))
        {
            return false;
        }

        if (!Module<DockingPort>.TryGetFrom(part.FullPart.SubtreeModules, out Module<DockingPort>.List dockingPorts))
        {
            return false;
        }

        if (dockingPorts.NumModules <= 0)
        {
            return false;
        }

        // Only the first docking port in the part's subtree is used.
        dockingPort = dockingPorts[0];
        return true;
    }

    public const float MOTIONLESS_ENERGY_THRESHOLD = 0.005f;

    public const byte KITTEN_SLEEP_TIMESTEP_COUNT = 32;

    /// <summary>
    /// Set when a detection or timestep pass throws. TryResetForPool then refuses to reset this
    /// instance.
    /// </summary>
    private bool _isPoisoned;
}
