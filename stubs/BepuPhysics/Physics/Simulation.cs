// Stand-in for BepuPhysics.Simulation (BepuPhysics is served by no package registry): only the
// members the game calls. One thread does everything: bounds, every overlapping pair tested
// through the game's narrow-phase callbacks, then the solver's substeps.
using System.Numerics;
using BepuPhysics.Collidables;
using BepuPhysics.CollisionDetection;
using BepuUtilities;
using BepuUtilities.Memory;

namespace BepuPhysics;

public sealed class Simulation
{
    public Bodies Bodies { get; }
    public Statics Statics { get; }
    public Shapes Shapes { get; set; }
    public Solver Solver { get; }
    public NarrowPhase NarrowPhase { get; }
    public BroadPhase BroadPhase { get; } = new();
    public IslandSleeper Sleeper { get; } = new();
    internal CallbackHost Callbacks = null!;

    private Simulation(BufferPool pool, SolveDescription solveDescription, Shapes? shapes)
    {
        Shapes = shapes ?? new Shapes(pool, 16);
        Bodies = new Bodies(this);
        Statics = new Statics(this);
        Solver = new Solver(this, solveDescription);
        NarrowPhase = new NarrowPhase(this);
    }

    /// <summary>
    /// The timestepper and initialAllocationSizes arguments are ignored here; BepuPhysics drives
    /// Timestep through the given timestepper, or through a DefaultTimestepper when none is passed.
    /// </summary>
    public static Simulation Create<TNarrowPhaseCallbacks, TPoseIntegratorCallbacks>(BufferPool bufferPool, TNarrowPhaseCallbacks narrowPhaseCallbacks,
        TPoseIntegratorCallbacks poseIntegratorCallbacks, SolveDescription solveDescription, ITimestepper? timestepper = null,
        SimulationAllocationSizes? initialAllocationSizes = null, Shapes? shapes = null)
        where TNarrowPhaseCallbacks : struct, INarrowPhaseCallbacks
        where TPoseIntegratorCallbacks : struct, IPoseIntegratorCallbacks
    {
        var simulation = new Simulation(bufferPool, solveDescription, shapes);
        simulation.Callbacks = new CallbackHost<TNarrowPhaseCallbacks, TPoseIntegratorCallbacks>(narrowPhaseCallbacks, poseIntegratorCallbacks);
        simulation.Callbacks.Initialize(simulation);
        return simulation;
    }

    /// <summary>Bounds of every body, swept by its velocity over <paramref name="dt"/>.</summary>
    public void PredictBoundingBoxes(float dt, IThreadDispatcher? threadDispatcher = null)
    {
        for (var i = 0; i < Bodies.ActiveSet.Count; i++)
        {
            UpdateBodyBounds(i, dt);
        }
    }

    internal void UpdateBodyBounds(int index, float dt)
    {
        var set = Bodies.ActiveSet;
        ref var bounds = ref set.Bounds[index];
        if (!set.Collidables[index].Shape.Exists)
        {
            return;
        }

        ref var motion = ref set.MotionStates[index];
        Shapes.UpdateBounds(motion.Pose, set.Collidables[index].Shape, out bounds);
        // Only linear velocity widens the box here; BepuPhysics also widens it for angular
        // velocity and caps the growth by the speculative margin.
        var sweep = motion.Velocity.Linear * dt;
        bounds.Min += Vector3.Min(sweep, Vector3.Zero);
        bounds.Max += Vector3.Max(sweep, Vector3.Zero);
    }

    /// <summary>Tests every pair whose bounds overlap and replaces last step's contact constraints with the new ones.</summary>
    public void CollisionDetection(float dt, IThreadDispatcher? threadDispatcher = null) => NarrowPhase.Detect(dt);

    /// <summary>Predicts bounds, detects contacts, then integrates and solves over the solver's substeps.</summary>
    public void Timestep(float dt, IThreadDispatcher? threadDispatcher = null)
    {
        PredictBoundingBoxes(dt);
        CollisionDetection(dt);
        Solver.Solve(dt);
    }
}

/// <summary>This stand-in keeps no broad-phase state: pairs come from a pass over all bounds.</summary>
public sealed class BroadPhase
{
    public void Clear()
    {
    }
}

/// <summary>Nothing sleeps in this stand-in.</summary>
public sealed class IslandSleeper
{
    public void Clear()
    {
    }
}

/// <summary>The game's callbacks behind one non-generic face.</summary>
internal abstract class CallbackHost
{
    public abstract void Initialize(Simulation simulation);
    public abstract bool AllowContactGeneration(CollidableReference a, CollidableReference b, ref float speculativeMargin);
    public abstract bool AllowContactGeneration(CollidablePair pair, int childIndexA, int childIndexB);
    public abstract bool ConfigureContactManifold<TManifold>(CollidablePair pair, ref TManifold manifold, out PairMaterialProperties material)
        where TManifold : unmanaged, IContactManifold<TManifold>;
    public abstract bool ConfigureContactManifold(CollidablePair pair, int childIndexA, int childIndexB, ref ConvexContactManifold manifold);
    public abstract bool IntegrateVelocityForKinematics { get; }
    public abstract void PrepareForIntegration(float dt);
    public abstract void IntegrateVelocity(Vector<int> bodyIndices, Vector3Wide position, QuaternionWide orientation, Vector<int> integrationMask,
        Vector<float> dt, ref BodyVelocityWide velocity);
}

internal sealed class CallbackHost<TNarrow, TPose>(TNarrow narrow, TPose pose) : CallbackHost
    where TNarrow : struct, INarrowPhaseCallbacks
    where TPose : struct, IPoseIntegratorCallbacks
{
    private TNarrow _narrow = narrow;
    private TPose _pose = pose;

    public override void Initialize(Simulation simulation)
    {
        _narrow.Initialize(simulation);
        _pose.Initialize(simulation);
    }

    public override bool AllowContactGeneration(CollidableReference a, CollidableReference b, ref float speculativeMargin) =>
        _narrow.AllowContactGeneration(0, a, b, ref speculativeMargin);

    public override bool AllowContactGeneration(CollidablePair pair, int childIndexA, int childIndexB) =>
        _narrow.AllowContactGeneration(0, pair, childIndexA, childIndexB);

    public override bool ConfigureContactManifold<TManifold>(CollidablePair pair, ref TManifold manifold, out PairMaterialProperties material) =>
        _narrow.ConfigureContactManifold(0, pair, ref manifold, out material);

    public override bool ConfigureContactManifold(CollidablePair pair, int childIndexA, int childIndexB, ref ConvexContactManifold manifold) =>
        _narrow.ConfigureContactManifold(0, pair, childIndexA, childIndexB, ref manifold);

    public override bool IntegrateVelocityForKinematics => _pose.IntegrateVelocityForKinematics;

    public override void PrepareForIntegration(float dt) => _pose.PrepareForIntegration(dt);

    /// <summary>
    /// The local inertia argument is always default here, so the game's callback sees zero masses
    /// and inertias, whereas BepuPhysics passes each body's inertia; the worker index is always 0.
    /// </summary>
    public override void IntegrateVelocity(Vector<int> bodyIndices, Vector3Wide position, QuaternionWide orientation, Vector<int> integrationMask,
        Vector<float> dt, ref BodyVelocityWide velocity) =>
        _pose.IntegrateVelocity(bodyIndices, position, orientation, default, integrationMask, 0, dt, ref velocity);
}
