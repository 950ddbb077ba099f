// Stand-in for BepuPhysics' handles, poses and descriptions (BepuPhysics is served by no package
// registry): only the members the game calls.
using System.Numerics;
using BepuPhysics.Collidables;
using BepuUtilities;

namespace BepuPhysics;

public readonly record struct BodyHandle(int Value);

public readonly record struct StaticHandle(int Value);

public readonly record struct ConstraintHandle(int Value);

public struct RigidPose
{
    public Vector3 Position;
    public Quaternion Orientation;

    public RigidPose(Vector3 position, Quaternion orientation)
    {
        Position = position;
        Orientation = orientation;
    }

    public RigidPose(Vector3 position) : this(position, Quaternion.Identity)
    {
    }

    public static RigidPose Identity => new(Vector3.Zero);

    public static implicit operator RigidPose(Vector3 position) => new(position);

    internal readonly Vector3 Transform(Vector3 local) => Position + Vector3.Transform(local, Orientation);

    /// <summary>The pose of a child given in this pose's frame.</summary>
    internal readonly RigidPose Compose(in RigidPose child) =>
        new(Transform(child.Position), Quaternion.Normalize(Quaternion.Concatenate(child.Orientation, Orientation)));
}

public struct BodyVelocity
{
    public Vector3 Linear;
    public Vector3 Angular;
}

public struct BodyInertia
{
    public Symmetric3x3 InverseInertiaTensor;
    public float InverseMass;
}

public struct MotionState
{
    public RigidPose Pose;
    public BodyVelocity Velocity;
}

public struct Collidable
{
    public TypedIndex Shape;
}

public struct CollidableDescription
{
    internal TypedIndex Shape;
    internal float MaximumSpeculativeMargin;

    public CollidableDescription(TypedIndex shape, float maximumSpeculativeMargin = float.MaxValue)
    {
        Shape = shape;
        MaximumSpeculativeMargin = maximumSpeculativeMargin;
    }
}

/// <summary>When a body may sleep; nothing sleeps in this stand-in.</summary>
public struct BodyActivityDescription
{
    /// <summary>
    /// Both arguments are dropped in this stub, unlike BepuPhysics, which keeps them as the
    /// description's sleep threshold and minimum timestep count.
    /// </summary>
    public BodyActivityDescription(float sleepThreshold, byte minimumTimestepCountUnderThreshold = 32)
    {
    }
}

public struct BodyDescription
{
    public RigidPose Pose;
    public BodyVelocity Velocity;
    public BodyInertia LocalInertia;
    public CollidableDescription Collidable;
    /// <summary>
    /// The activity argument is ignored in this stub, whereas BepuPhysics copies it into the
    /// description's Activity field; CreateKinematic below drops it the same way.
    /// </summary>
    public static BodyDescription CreateDynamic(RigidPose pose, BodyInertia inertia, CollidableDescription collidable, BodyActivityDescription activity) =>
        new() { Pose = pose, LocalInertia = inertia, Collidable = collidable };

    public static BodyDescription CreateKinematic(RigidPose pose, CollidableDescription collidable, BodyActivityDescription activity) =>
        new() { Pose = pose, Collidable = collidable };
}

public struct StaticDescription
{
    public RigidPose Pose;
    public TypedIndex Shape;

    public StaticDescription(RigidPose pose, TypedIndex shape)
    {
        Pose = pose;
        Shape = shape;
    }

    public static StaticDescription Create(Vector3 position, Quaternion orientation, TypedIndex shape) => new(new RigidPose(position, orientation), shape);
}

public struct SolveDescription
{
    internal int VelocityIterationCount;
    internal int SubstepCount;

    /// <summary>
    /// The fallback batch threshold is discarded in this stub; BepuPhysics stores it on the
    /// description.
    /// </summary>
    public SolveDescription(int velocityIterationCount, int substepCount, int fallbackBatchThreshold = 64)
    {
        VelocityIterationCount = velocityIterationCount;
        SubstepCount = substepCount;
    }
}

/// <summary>Initial capacities; this stand-in grows its storage on demand instead.</summary>
public struct SimulationAllocationSizes
{
    public SimulationAllocationSizes(int bodies, int statics, int islands, int shapesPerType, int constraints, int constraintsPerTypeBatch, int constraintCountPerBodyEstimate)
    {
    }
}

/// <summary>Decides whether changing a static wakes the bodies near it; nothing sleeps in this stand-in, so it is never asked.</summary>
public interface IStaticChangeAwakeningFilter
{
}
