// Stand-in for BepuPhysics' body and static storage (BepuPhysics is served by no package
// registry): only the members the game calls. Every body stays in the active set; nothing sleeps.
using System.Numerics;
using BepuPhysics.Collidables;
using BepuUtilities;

namespace BepuPhysics;

public struct BodyMemoryLocation
{
    public int Index;
}

/// <summary>Bodies stored densely by index; removal moves the last body into the gap.</summary>
public sealed class BodySet
{
    public BodyHandle[] IndexToHandle = new BodyHandle[16];
    public int Count;
    internal MotionState[] MotionStates = new MotionState[16];
    internal BodyInertia[] LocalInertias = new BodyInertia[16];
    internal Collidable[] Collidables = new Collidable[16];
    internal float[] SpeculativeMargins = new float[16];
    internal BoundingBox[] Bounds = new BoundingBox[16];
    internal List<ConstraintHandle>[] Constraints = new List<ConstraintHandle>[16];

    internal int Add(BodyHandle handle, in BodyDescription description)
    {
        if (Count == IndexToHandle.Length)
        {
            var capacity = Count * 2;
            Array.Resize(ref IndexToHandle, capacity);
            Array.Resize(ref MotionStates, capacity);
            Array.Resize(ref LocalInertias, capacity);
            Array.Resize(ref Collidables, capacity);
            Array.Resize(ref SpeculativeMargins, capacity);
            Array.Resize(ref Bounds, capacity);
            Array.Resize(ref Constraints, capacity);
        }

        IndexToHandle[Count] = handle;
        MotionStates[Count] = new MotionState { Pose = description.Pose, Velocity = description.Velocity };
        LocalInertias[Count] = description.LocalInertia;
        // Only the shape goes into the collidable here. BepuPhysics also copies the description's
        // continuity settings into it, and this stub drops them.
        Collidables[Count] = new Collidable { Shape = description.Collidable.Shape };
        SpeculativeMargins[Count] = description.Collidable.MaximumSpeculativeMargin;
        Constraints[Count] = new List<ConstraintHandle>();
        return Count++;
    }

    /// <summary>Moves the last body into <paramref name="index"/>; returns the moved body's handle.</summary>
    internal BodyHandle RemoveAt(int index)
    {
        var last = --Count;
        IndexToHandle[index] = IndexToHandle[last];
        MotionStates[index] = MotionStates[last];
        LocalInertias[index] = LocalInertias[last];
        Collidables[index] = Collidables[last];
        SpeculativeMargins[index] = SpeculativeMargins[last];
        Bounds[index] = Bounds[last];
        Constraints[index] = Constraints[last];
        Constraints[last] = null!;
        return IndexToHandle[index];
    }

    /// <summary>A body with no inverse mass and no inverse inertia is kinematic: nothing pushes it.</summary>
    internal bool IsKinematic(int index)
    {
        ref var inertia = ref LocalInertias[index];
        ref var tensor = ref inertia.InverseInertiaTensor;
        return inertia.InverseMass == 0 && tensor.XX == 0 && tensor.YX == 0 && tensor.YY == 0 && tensor.ZX == 0 && tensor.ZY == 0 && tensor.ZZ == 0;
    }
}

public sealed class Bodies
{
    public BodySet ActiveSet = new();
    public BodyMemoryLocation[] HandleToLocation = new BodyMemoryLocation[16];
    private readonly Stack<int> _freeHandles = new();
    private int _handleCount;
    private readonly Simulation _simulation;

    internal Bodies(Simulation simulation) => _simulation = simulation;

    public BodyReference this[BodyHandle handle] => new(handle, this);

    public BodyHandle Add(in BodyDescription description)
    {
        if (!_freeHandles.TryPop(out var value))
        {
            value = _handleCount++;
            if (value == HandleToLocation.Length)
            {
                Array.Resize(ref HandleToLocation, value * 2);
            }
        }

        var handle = new BodyHandle(value);
        var index = ActiveSet.Add(handle, description);
        HandleToLocation[value] = new BodyMemoryLocation { Index = index };
        _simulation.UpdateBodyBounds(index, 0);
        return handle;
    }

    /// <summary>Removes the body and every constraint attached to it.</summary>
    public void Remove(BodyHandle handle)
    {
        _simulation.Solver.RemoveConstraintsOf(handle);
        var index = HandleToLocation[handle.Value].Index;
        var moved = ActiveSet.RemoveAt(index);
        HandleToLocation[moved.Value].Index = index;
        HandleToLocation[handle.Value].Index = -1;
        _freeHandles.Push(handle.Value);
    }

    public bool BodyExists(BodyHandle handle) =>
        handle.Value >= 0 && handle.Value < _handleCount && HandleToLocation[handle.Value].Index >= 0;

    public void Clear()
    {
        ActiveSet = new BodySet();
        _freeHandles.Clear();
        _handleCount = 0;
    }
}

/// <summary>A handle-addressed view of one body's state.</summary>
public readonly struct BodyReference
{
    private readonly BodyHandle _handle;
    private readonly Bodies _bodies;

    internal BodyReference(BodyHandle handle, Bodies bodies)
    {
        _handle = handle;
        _bodies = bodies;
    }

    private int Index => _bodies.HandleToLocation[_handle.Value].Index;

    public ref MotionState MotionState => ref _bodies.ActiveSet.MotionStates[Index];
    public ref RigidPose Pose => ref _bodies.ActiveSet.MotionStates[Index].Pose;
    public ref BodyVelocity Velocity => ref _bodies.ActiveSet.MotionStates[Index].Velocity;
    public ref BodyInertia LocalInertia => ref _bodies.ActiveSet.LocalInertias[Index];
    public ref Collidable Collidable => ref _bodies.ActiveSet.Collidables[Index];
    public List<ConstraintHandle> Constraints => _bodies.ActiveSet.Constraints[Index];

    /// <summary>Nothing sleeps in this stand-in.</summary>
    public bool Awake => true;
}

/// <summary>Statics stored densely by index, like bodies.</summary>
public sealed class Statics
{
    internal StaticHandle[] IndexToHandle = new StaticHandle[16];
    internal RigidPose[] Poses = new RigidPose[16];
    internal TypedIndex[] Shapes = new TypedIndex[16];
    internal BoundingBox[] Bounds = new BoundingBox[16];
    internal int Count;
    private int[] _handleToIndex = new int[16];
    private readonly Stack<int> _freeHandles = new();
    private int _handleCount;
    private readonly Simulation _simulation;

    internal Statics(Simulation simulation) => _simulation = simulation;

    /// <summary>
    /// The index is read once, when the reference is made. A reference kept across a Remove that
    /// moves another static into its slot then points at the moved static. BepuPhysics'
    /// StaticReference keeps the handle and looks the index up on each access.
    /// </summary>
    public StaticReference this[StaticHandle handle] => new(this, _handleToIndex[handle.Value]);

    public StaticHandle Add(in StaticDescription description)
    {
        if (!_freeHandles.TryPop(out var value))
        {
            value = _handleCount++;
            if (value == _handleToIndex.Length)
            {
                Array.Resize(ref _handleToIndex, value * 2);
            }
        }

        if (Count == IndexToHandle.Length)
        {
            Array.Resize(ref IndexToHandle, Count * 2);
            Array.Resize(ref Poses, Count * 2);
            Array.Resize(ref Shapes, Count * 2);
            Array.Resize(ref Bounds, Count * 2);
        }

        IndexToHandle[Count] = new StaticHandle(value);
        _handleToIndex[value] = Count++;
        ApplyDescription(new StaticHandle(value), description);
        return new StaticHandle(value);
    }

    /// <summary>Nothing sleeps in this stand-in, so the awakening filter has nothing to decide.</summary>
    public StaticHandle Add<TFilter>(in StaticDescription description, ref TFilter filter) where TFilter : struct, IStaticChangeAwakeningFilter =>
        Add(description);

    public void ApplyDescription(StaticHandle handle, in StaticDescription description)
    {
        var index = _handleToIndex[handle.Value];
        Poses[index] = description.Pose;
        Shapes[index] = description.Shape;
        _simulation.Shapes.UpdateBounds(description.Pose, description.Shape, out Bounds[index]);
    }

    /// <summary>
    /// The filter is ignored here. In BepuPhysics it decides which sleeping bodies near the
    /// static's old or new bounds are woken.
    /// </summary>
    public void ApplyDescription<TFilter>(StaticHandle handle, in StaticDescription description, ref TFilter filter) where TFilter : struct, IStaticChangeAwakeningFilter =>
        ApplyDescription(handle, description);

    public void Remove(StaticHandle handle)
    {
        var index = _handleToIndex[handle.Value];
        var last = --Count;
        IndexToHandle[index] = IndexToHandle[last];
        Poses[index] = Poses[last];
        Shapes[index] = Shapes[last];
        Bounds[index] = Bounds[last];
        _handleToIndex[IndexToHandle[index].Value] = index;
        _freeHandles.Push(handle.Value);
    }

    public void Remove<TFilter>(StaticHandle handle, ref TFilter filter) where TFilter : struct, IStaticChangeAwakeningFilter => Remove(handle);

    public void Clear()
    {
        Count = 0;
        _freeHandles.Clear();
        _handleCount = 0;
    }
}

public readonly struct StaticReference
{
    private readonly Statics _statics;
    private readonly int _index;

    internal StaticReference(Statics statics, int index)
    {
        _statics = statics;
        _index = index;
    }

    public ref RigidPose Pose => ref _statics.Poses[_index];
}
