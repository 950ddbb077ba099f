/*
 * Supplies the BepuPhysics callbacks for a ConstraintSim. A shared filter keeps static changes
 * from waking bodies, and the pose integrator struct fixes the integration settings. The
 * narrow-phase struct gates which pairs may collide, then sets friction, recovery speed and spring
 * for each manifold and routes it: vehicle pairs with an active CollisionAvoidancePair are
 * suppressed or checked against each vehicle's decoupler axis, backfacing contacts on a body's own
 * terrain static are dropped, and the rest go to ConstraintSim.HandleManifold. Most of these
 * decisions look the body up in Sim.HandleToState.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using BepuPhysics;
using BepuPhysics.CollisionDetection;
using BepuPhysics.Collidables;
using BepuPhysics.Constraints;

namespace DORDEREN;

/// <summary>
/// Both members answer false, so with this filter no body is woken when statics change.
/// </summary>
public struct StaticsShouldntAwakenBodies : IStaticChangeAwakeningFilter
    {
    public static ref StaticsShouldntAwakenBodies Shared => ref _shared;
    public bool AllowAwakening => false;

    public bool ShouldAwaken(BodyReference body) => false;

    private static StaticsShouldntAwakenBodies _shared = new();
    }

internal readonly partial struct PoseIntegratorCallbacks(ConstraintSim sim) : IPoseIntegratorCallbacks
    {
    public readonly ConstraintSim Sim = sim;
    private const float ANGULAR_SERVO_AXIS_EPSILON = 0.0001f;
        
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float ApplyServoDeadband(float error, float deadband)
        {
        if (error > deadband) return error - deadband;
        if (error < -deadband) return error + deadband;
        return 0f;
        }

    /// <summary>
    /// Integrates angular velocity with momentum conservation plus the gyroscopic torque term,
    /// rather than bepu's nonconserving or plain conserving modes.
    /// </summary>
    public AngularIntegrationMode AngularIntegrationMode => AngularIntegrationMode.ConserveMomentumWithGyroscopicTorque;
    public bool AllowSubstepsForUnconstrainedBodies => false;
    public bool IntegrateVelocityForKinematics => false;

    public void Initialize(Simulation simulation)
        {
        }

    public void PrepareForIntegration(float dt)
        {
        }

    private static readonly Vector3 KittenBodyUpAxisBody = new(0f, 0f, -1f);
    private static readonly Vector3 KittenBodyForwardAxisBody = Vector3.UnitX;
    }

internal readonly struct NarrowPhaseCallbacks(ConstraintSim sim) : INarrowPhaseCallbacks
    {
    public readonly ConstraintSim Sim = sim;
    /// <summary>
    /// Used for every pair that is not a kitten against one of its ground surfaces, including all
    /// body-vs-body pairs.
    /// </summary>
    private const float STOCK_TERRAIN_FRICTION_COEFFICIENT = 0.95f;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Initialize(Simulation simulation) { }

    // Gate which collidable pairs are allowed to hit. Pairs without a dynamic
    // body are dropped; body-vs-static pairs pass only for clutter statics or
    // the body's ground surfaces. Body-vs-body pairs always pass.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool AllowContactGeneration(int workerIndex, CollidableReference a, CollidableReference b,
        ref float speculativeMargin)
        {
        if (a.Mobility != CollidableMobility.Dynamic && b.Mobility != CollidableMobility.Dynamic)
            return false;

        CollidableReference bodyCollidable;
        CollidableReference staticCollidable;
        if (a.Mobility == CollidableMobility.Static)
            {
            bodyCollidable = b;
            staticCollidable = a;
            }
        else
        if (b.Mobility == CollidableMobility.Static)
            {
            bodyCollidable = a;
            staticCollidable = b;
            }
        else
            {
            return true;
            }

        // A null ClutterStatics means no static counts as clutter.
        var clutterStatics = Sim.ClutterStatics;
        if (clutterStatics != null && clutterStatics.IsClutterStatic(staticCollidable.StaticHandle))
            return true;

        // A dynamic body without a state entry touches no non-clutter static.
        if (!Sim.HandleToState.TryGetValue(bodyCollidable.BodyHandle, out var state))
            return false;

        // Ground surfaces come from the body's own BepuHandles, so each body collides only with
        // its own set.
        return state.BepuHandles.IsGroundSurface(staticCollidable.StaticHandle);
        }

    // Per-child pair gate. Required as a companion when
    // AllowContactGeneration is overloaded; assume children are valid and let
    // materials / manifold callback decide. Inlined no-op so it folds away.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool AllowContactGeneration(int workerIndex, CollidablePair pair, int childIndexA, int childIndexB)
        => true;

    /// <summary>
    /// Succeeds only for two dynamic bodies that both have state and share a non-exonerated
    /// avoidance pair; after a false return the out values are unspecified and must not be read.
    /// </summary>
    private bool TryGetAvoidancePairStates(
        CollidablePair pair,
        [MaybeNullWhen(false)] out VehicleUpdateState aState,
        [MaybeNullWhen(false)] out VehicleUpdateState bState,
        [MaybeNullWhen(false)] out CollisionAvoidancePair avoidancePair)
        {
        Unsafe.SkipInit(out aState);
        Unsafe.SkipInit(out bState);
        Unsafe.SkipInit(out avoidancePair);

        if (pair.A.Mobility != CollidableMobility.Dynamic || pair.B.Mobility != CollidableMobility.Dynamic)
            return false;
        if (!Sim.HandleToState.TryGetValue(pair.A.BodyHandle, out aState) ||
            !Sim.HandleToState.TryGetValue(pair.B.BodyHandle, out bState))
            return false;

        // Only aState's list is searched, so the pair must be listed on A's state to be found.
        return TryGetActiveAvoidancePair(aState, bState, out avoidancePair);
        }

    /// <summary>
    /// Per-child decision for an avoidance pair; returning false tells bepu to create no constraint
    /// for this child manifold.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool FilterAvoidancePairContact(VehicleUpdateState aState, VehicleUpdateState bState, CollisionAvoidancePair avoidancePair,
        ref ConvexContactManifold manifold)
        {
        // Overlap is recorded before any filtering, so a fully suppressed pair still reports
        // penetration.
        if (ConstraintSim.ManifoldHasPenetratingContact(manifold))
            avoidancePair.OverlapThisStep = true;

        if (avoidancePair.SuppressAllContacts)
            {
            manifold.Count = 0;
            return false;
            }
                
        var aPhysAxis = aState.DecouplerAxisPhys;
        var bPhysAxis = bState.DecouplerAxisPhys;
        // With no decoupler axis on either vehicle the child gets no constraint, though its Count
        // is left unchanged.
        if (aPhysAxis.IsExactlyZero() && bPhysAxis.IsExactlyZero())
        {
            return false;
        }

        var normal = manifold.Normal;
        // A zero axis never violates, so a vehicle without one sets no limit. Example: normal
        // (0,0,1) with both axes (0,0,1) passes for A (dot 1) but fails for B, whose push along
        // -normal gives dot -1 < 0, so the manifold is emptied.
        if (RecoveryPushViolatesAxis(normal, true, aPhysAxis.ToBepu(), 0f) ||
            RecoveryPushViolatesAxis(normal, false, bPhysAxis.ToBepu(), 0f))
        {
            manifold.Count = 0;
            return false;
        }

        return true;
        }

    private static bool TryGetActiveAvoidancePair(
        VehicleUpdateState aState,
        VehicleUpdateState bState,
        [MaybeNullWhen(false)] out CollisionAvoidancePair avoidancePair)
        {
        foreach (var candidate in aState.CollisionAvoidancePairs)
            {
            if (candidate.Exonerated || !ReferenceEquals(candidate.Other(aState), bState))
                continue;

            avoidancePair = candidate;
            return true;
            }

        avoidancePair = null;
        return false;
        }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool TryGetKittenWalkingSurfacePair(
        CollidablePair pair,
        [MaybeNullWhen(false)] out VehicleUpdateState bodyState)
        {
        Unsafe.SkipInit(out bodyState);
        BodyHandle bodyHandle;
        CollidableReference staticRef;

        if (pair.A.Mobility == CollidableMobility.Static)
            {
            staticRef = pair.A;
            bodyHandle = pair.B.BodyHandle;
            }
        else
        if (pair.B.Mobility == CollidableMobility.Static)
            {
            staticRef = pair.B;
            bodyHandle = pair.A.BodyHandle;
            }
        else
            return false;

        if (!Sim.HandleToState.TryGetValue(bodyHandle, out bodyState))
            return false;
        if (!bodyState.IsKitten)
            return false;

        return Sim.IsGroundSurfaceFor(bodyState, staticRef.StaticHandle);
        }

    /// <summary>
    /// Friction for a kitten on its walking surface depends on its locomotion mode; every other
    /// pair gets the stock coefficient.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private float ResolveTerrainPairFriction(CollidablePair pair)
        {
        if (!TryGetKittenWalkingSurfacePair(pair, out var bodyState))
            return STOCK_TERRAIN_FRICTION_COEFFICIENT;

        if (bodyState.LocomotionState.Mode is LocomotionMode.Grounded
            or LocomotionMode.Rightening
            or LocomotionMode.Swimming)
            return bodyState.LocomotionTuning.TractionPairFriction;

        // Any other mode uses the tumble traction friction, scaled further only while tumbling.
        var pairFriction = bodyState.LocomotionTuning.TumbleTractionPairFriction;
        if (bodyState.LocomotionState.Mode == LocomotionMode.Tumbling)
            {
            // Example: TumbleTractionPairFriction 0.5, TumbleFaceDownFrictionFactor 3 and
            // FaceDownAlignment 0.5 give 0.5 × (1 + 2 × 0.5) = 1.0; a negative alignment clamps to
            // 0 and leaves 0.5.
            var faceDownAlignment = float.Max(0f, bodyState.LocomotionState.FaceDownAlignment);
            pairFriction *= 1f + (bodyState.LocomotionTuning.TumbleFaceDownFrictionFactor - 1f) * faceDownAlignment;
            }

        return pairFriction;
        }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool ConfigureContactManifold<TManifold>(
        int workerIndex, CollidablePair pair, ref TManifold manifold, out PairMaterialProperties pairMaterial)
        where TManifold : unmanaged, IContactManifold<TManifold>
        {
        pairMaterial.FrictionCoefficient = ResolveTerrainPairFriction(pair);
        // Recovery from penetration is capped at 1.5 units per second, with a 30 Hz contact spring
        // at damping ratio 1.
        pairMaterial.MaximumRecoveryVelocity = 1.5f;
        pairMaterial.SpringSettings = new SpringSettings(30f, 1f);

        if (TryGetAvoidancePairStates(pair, out var aState, out var bState, out var avoidancePair))
        {
            if (avoidancePair.SuppressAllContacts)
            {
                if (ConstraintSim.ManifoldHasPenetratingContact(manifold))
                    avoidancePair.OverlapThisStep = true;
                return false;
            }

            // A non-suppressed avoidance pair bypasses HandleManifold here and keeps a constraint
            // only while contacts remain.
            return manifold.Count > 0;
        }

        // -1 is passed for both child indices, unlike the per-child overload.
        Sim.HandleManifold(workerIndex, pair, ref manifold, -1, -1);
        return true;
        }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool ConfigureContactManifold(int workerIndex, CollidablePair pair, int childIndexA, int childIndexB,
        ref ConvexContactManifold manifold)
        {
        if (TryGetAvoidancePairStates(pair, out var aState, out var bState, out var avoidancePair))
            return FilterAvoidancePairContact(aState, bState, avoidancePair, ref manifold);

        if (manifold.Count > 0 && TryRejectBackfaceTerrainContact(pair, ref manifold))
            return false;

        Sim.HandleManifold(workerIndex, pair, ref manifold, childIndexA, childIndexB);
        return true;
        }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool RecoveryPushViolatesAxis(
        Vector3 normal, bool bodyIsA, Vector3 requiredPushAxis, float minAlignment)
        {
        if (requiredPushAxis == Vector3.Zero)
            return false;

        // Positive normal movement is A moving along +Normal and B moving along -Normal.
        var alignment = bodyIsA ? Vector3.Dot(normal, requiredPushAxis) : Vector3.Dot(-normal, requiredPushAxis);
        return alignment < minAlignment;
        }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool TryRejectBackfaceTerrainContact(CollidablePair pair, ref ConvexContactManifold manifold)
        {
        BodyHandle bodyHandle;
        bool bodyIsSecondPairMember;
        // The flag is true when pair.B is the static, so the body is A, matching the bodyIsA
        // parameter of RecoveryPushViolatesAxis.
        if (pair.A.Mobility == CollidableMobility.Static)
            {
            bodyIsSecondPairMember = false;
            bodyHandle = pair.B.BodyHandle;
            }
        else
        if (pair.B.Mobility == CollidableMobility.Static)
            {
            bodyIsSecondPairMember = true;
            bodyHandle = pair.A.BodyHandle;
            }
        else
            return false;

        if (!Sim.HandleToState.TryGetValue(bodyHandle, out var state))
            return false;

        var terrainHandle = state.BepuHandles.Terrain;
        if (terrainHandle is null)
            return false;

        var staticRef = bodyIsSecondPairMember ? pair.B : pair.A;
        if (terrainHandle.Value != staticRef.StaticHandle)
            return false;

        var terrainState = state.TerrainPatchState;
        // Without a valid patch anchor no backface test is made and contacts are kept.
        if (!terrainState.Anchor.IsValid)
            return false;

        var terrainPose = Sim.Simulation.Statics[terrainHandle.Value].Pose;
        // Terrain up is the static's local +Z rotated by its orientation.
        var terrainUpAxis = Vector3.Transform(Vector3.UnitZ, terrainPose.Orientation);
        // For a body as A on level terrain, normal (0,0,1) gives alignment 1 and is kept, while
        // horizontal or downward normals give 0 or -1, under 0.1, so contacts more than about 84°
        // from terrain up are dropped.
        if (RecoveryPushViolatesAxis(manifold.Normal, bodyIsSecondPairMember, terrainUpAxis, 0.1f))
            {
            // Backface terrain contact: drop it.
            manifold.Count = 0;
            return true;
            }

        return false;
        }

    public void Dispose()
        {
        }
    }
