// Stand-in for BepuPhysics.Collidables' compounds and meshes (BepuPhysics is served by no package
// registry): only the members the game calls.
using System.Numerics;
using BepuPhysics.Trees;
using BepuUtilities;
using BepuUtilities.Memory;

namespace BepuPhysics.Collidables;

public struct CompoundChild
{
    public Quaternion LocalOrientation;
    public Vector3 LocalPosition;
    public TypedIndex ShapeIndex;

    internal readonly RigidPose LocalPose => new(LocalPosition, LocalOrientation);
}

/// <summary>A few children tested one by one.</summary>
public struct Compound : IShape
{
    public Buffer<CompoundChild> Children;

    public Compound(Buffer<CompoundChild> children) => Children = children;

    public static int TypeId => 6;

    public readonly ref CompoundChild GetChild(int compoundChildIndex) => ref Children[compoundChildIndex];
}

/// <summary>Many children found through a bounding-volume tree whose leaves are the children.</summary>
public struct BigCompound : IShape
{
    public Buffer<CompoundChild> Children;
    public Tree Tree;

    public BigCompound(Buffer<CompoundChild> children, Shapes shapes, BufferPool pool)
    {
        Children = children;
        Tree = new Tree(pool, children.Length);
        for (var i = 0; i < children.Length; i++)
        {
            shapes.UpdateBounds(children[i].LocalPose, children[i].ShapeIndex, out var bounds);
            Tree.SetLeafBounds(i, bounds.Min, bounds.Max);
        }

        Tree.Refit();
    }

    public static int TypeId => 7;

    public readonly int ChildCount => Children.Length;
}

/// <summary>Triangles scaled by <see cref="Scale"/>; this stand-in tests every triangle.</summary>
public struct Mesh : IShape
{
    internal Buffer<Triangle> Triangles;
    internal Vector3 Scale;

    public Mesh(Buffer<Triangle> triangles, Vector3 scale, BufferPool pool, IThreadDispatcher? dispatcher = null)
    {
        Triangles = triangles;
        Scale = scale;
    }

    public static int TypeId => 8;

    internal readonly Triangle GetTriangle(int index)
    {
        ref var triangle = ref Triangles[index];
        return new Triangle(triangle.A * Scale, triangle.B * Scale, triangle.C * Scale);
    }
}

/// <summary>Gathers children and their poses into a buffer for a compound.</summary>
public struct CompoundBuilder : IDisposable
{
    private readonly BufferPool _pool;
    private Buffer<CompoundChild> _children;
    private int _count;

    public CompoundBuilder(BufferPool pool, Shapes shapes, int initialCapacity)
    {
        _pool = pool;
        pool.Take(Math.Max(initialCapacity, 1), out _children);
    }

    public void AddForKinematic(TypedIndex shape, in RigidPose localPose, float weight = 1)
    {
        if (_count == _children.Length)
        {
            _pool.Resize(ref _children, _count * 2);
        }

        _children[_count++] = new CompoundChild { LocalPosition = localPose.Position, LocalOrientation = localPose.Orientation, ShapeIndex = shape };
    }

    /// <summary>Copies the children as added, with no recentring, into a buffer from the pool.</summary>
    public readonly void BuildKinematicCompound(out Buffer<CompoundChild> children)
    {
        _pool.Take(_count, out children);
        _children.AsSpan()[.._count].CopyTo(children.AsSpan());
    }

    public void Reset() => _count = 0;

    public void Dispose() => _pool.Return(ref _children);
}
