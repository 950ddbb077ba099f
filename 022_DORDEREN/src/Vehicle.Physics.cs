using System.Numerics;
using BepuPhysics;
using BepuPhysics.Collidables;
using CommunityToolkit.HighPerformance.Buffers;
using Ellatix.Numerics;

namespace DORDEREN;

public partial class Vehicle
{
    public ref readonly VehicleProperties Props => ref _props;
    public ref readonly KinematicStates KinematicStates => ref _kinematicStates;
    public ref readonly PhysicsEnvironment PhysicsEnvironment => ref _environment;
    public ref readonly BubbleOrigin BubbleOrigin => ref _bubbleOrigin;
    public KinematicMeasurements KinematicMeasurements => _kinematicMeasurements;
    public StructuralLoad StructuralLoad => _structuralLoad;
    public NavBallData NavBallData => _navBallData;

    public double3 CenterOfMassAsmb => _props.CenterOfMassAsmb;
    public OffsetMassProperties TotalMassPropsAsmb => _props.TotalMassPropsAsmb;
    public OffsetMassProperties TotalMassPropsInvAsmb => _props.TotalMassPropsInvAsmb;

    /// <summary>
    /// Writable view of the vehicle's committed physics states.
    /// </summary>
    private PhysicsStates GetPhysicsStatesMutable() => new()
    {
        Origin = ref _bubbleOrigin,
        Kinematic = ref _kinematicStates,
        Props = ref _props,
        Environment = ref _environment,
    };

    /// <summary>
    /// Moves the vehicle's own origin onto the vehicle, so it no longer depends on a bubble's
    /// origin.
    /// </summary>
    private void ResetKinematicOrigin()
    {
        var origin = _bubbleOrigin;
        origin.SnapToLeader(GetPhysicsStates(), out var positionShift, out var velocityShift);
        GetPhysicsStatesMutable().SnapOrigin(in origin, in positionShift, in velocityShift);
        foreach (var emitter in _vehicleEmitters)
        {
            emitter.TryGet()?.UpdateParticles(positionShift, velocityShift);
        }
    }

    /// <summary>
    /// Builds the collider compound, one child per collider module placed about the centre of
    /// mass, and records each child's part and the contact map over those parts.
    /// </summary>
    public static void CreateColliderCompound(in ShapesUnlock unlock, ref BepuHandles handles, ReadOnlySpan<ColliderModule> colliders,
        Vector3 centerOfMassAsmb)
    {
        var shapes = unlock.Shapes;
        var pool = unlock.BufferPool;
        using (var builder = new CompoundBuilder(pool, shapes, colliders.Length))
        {
            foreach (var collider in colliders)
            {
                builder.AddForKinematic(collider.Handle, ComputeColliderChildPose(collider, centerOfMassAsmb));
                collider.NeedsColliderUpdate = false;
            }

            builder.BuildKinematicCompound(out var children);
            handles.CollisionGeomBody = shapes.Add(new BigCompound(children, shapes, pool));
        }

        handles.ColliderPartsBuffer.Dispose();
        handles.ColliderPartsBuffer = MemoryOwner<Part>.Allocate(colliders.Length);
        handles.NumColliderParts = colliders.Length;
        var colliderParts = handles.ColliderParts;
        for (var i = 0; i < colliders.Length; i++)
        {
            colliderParts[i] = colliders[i].Parent;
        }

        handles.RebuildContactMap();
    }

    /// <summary>
    /// Rewrites each child from its collider module (shape, pose about the centre of mass and
    /// part) and the leaf bounds the child's shape takes at that pose. The caller refits.
    /// </summary>
    public static void UpdateColliderCompoundLeaves<TWriter>(ref BigCompound compound, Span<Part> colliderParts,
        ReadOnlySpan<ColliderModule> colliders, Vector3 centerOfMassAsmb) where TWriter : struct, ILeafBoundsWriter
    {
        var shapes = ConstraintSim.MutableShapes;
        for (var i = 0; i < colliders.Length; i++)
        {
            var collider = colliders[i];
            var pose = ComputeColliderChildPose(collider, centerOfMassAsmb);
            ref var child = ref compound.Children[i];
            child.ShapeIndex = collider.Handle;
            child.LocalPosition = pose.Position;
            child.LocalOrientation = pose.Orientation;
            collider.NeedsColliderUpdate = false;
            colliderParts[i] = collider.Parent;

            shapes.UpdateBounds(pose, child.ShapeIndex, out var bounds);
            TWriter.Set(ref compound, i, bounds.Min, bounds.Max);
        }
    }

    private static RigidPose ComputeColliderChildPose(ColliderModule collider, Vector3 centerOfMassAsmb) =>
        new(collider.PositionVehicleAsmb.ToBepu() - centerOfMassAsmb, collider.Collider2VehicleAsmb.ToBepu());

    /// <summary>
    /// Forgets the contact load accumulated on one part.
    /// </summary>
    public void ClearContactAccumulator(Part part)
    {
        ref var handles = ref _threadWorkerUpdateState.BepuHandles;
        var parts = handles.ContactParts;
        for (var i = 0; i < parts.Length; i++)
        {
            if (ReferenceEquals(parts[i], part))
                handles.ContactAccumulators[i] = 0.0;
        }
    }
}
