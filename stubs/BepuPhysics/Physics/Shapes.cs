// Stand-in for BepuPhysics.Collidables' shapes and shape registry (BepuPhysics is served by no
// package registry): only the members the game calls, plus each convex shape's support point,
// which bounds and contacts are computed from.
using System.Numerics;
using BepuUtilities;
using BepuUtilities.Memory;

namespace BepuPhysics.Collidables;

/// <summary>A shape's type id and its index in that type's slots, packed with an exists bit.</summary>
public struct TypedIndex
{
    public uint Packed;

    internal TypedIndex(int type, int index)
    {
        Packed = (1u << 31) | ((uint)type << 24) | (uint)index;
    }

    public readonly int Type => (int)(Packed >> 24) & 0x7F;
    public readonly int Index => (int)(Packed & 0xFFFFFF);
    public readonly bool Exists => (Packed & (1u << 31)) != 0;
}

public interface IShape
{
    static abstract int TypeId { get; }
}

/// <summary>A convex shape centred on its local origin.</summary>
internal interface IConvexShape
{
    /// <summary>The shape's farthest point along a local direction.</summary>
    Vector3 Support(Vector3 direction);
}

public struct Sphere : IShape, IConvexShape
{
    public float Radius;

    public Sphere(float radius) => Radius = radius;

    public static int TypeId => 0;

    readonly Vector3 IConvexShape.Support(Vector3 direction) => Radius * Shapes.Direction(direction);
}

/// <summary>A segment along local Y, swept by a sphere.</summary>
public struct Capsule : IShape, IConvexShape
{
    public float Radius;
    public float HalfLength;

    public Capsule(float radius, float length)
    {
        Radius = radius;
        HalfLength = length * 0.5f;
    }

    public static int TypeId => 1;

    readonly Vector3 IConvexShape.Support(Vector3 direction) =>
        new Vector3(0, direction.Y < 0 ? -HalfLength : HalfLength, 0) + Radius * Shapes.Direction(direction);
}

public struct Box : IShape, IConvexShape
{
    public float HalfWidth;
    public float HalfHeight;
    public float HalfLength;

    public Box(float width, float height, float length)
    {
        HalfWidth = width * 0.5f;
        HalfHeight = height * 0.5f;
        HalfLength = length * 0.5f;
    }

    public static int TypeId => 2;

    public readonly void ComputeBounds(in Quaternion orientation, out Vector3 min, out Vector3 max) =>
        Shapes.ConvexBounds(this, new RigidPose(Vector3.Zero, orientation), out min, out max);

    readonly Vector3 IConvexShape.Support(Vector3 direction) => new(
        direction.X < 0 ? -HalfWidth : HalfWidth,
        direction.Y < 0 ? -HalfHeight : HalfHeight,
        direction.Z < 0 ? -HalfLength : HalfLength);
}

/// <summary>A flat triangle; this stand-in collides with both of its faces.</summary>
public struct Triangle : IShape, IConvexShape
{
    public Vector3 A;
    public Vector3 B;
    public Vector3 C;

    public Triangle(Vector3 a, Vector3 b, Vector3 c)
    {
        A = a;
        B = b;
        C = c;
    }

    public static int TypeId => 3;

    readonly Vector3 IConvexShape.Support(Vector3 direction)
    {
        var a = Vector3.Dot(A, direction);
        var b = Vector3.Dot(B, direction);
        var c = Vector3.Dot(C, direction);
        return a >= b && a >= c ? A : b >= c ? B : C;
    }
}

/// <summary>A disc in the local XZ plane extruded along local Y.</summary>
public struct Cylinder : IShape, IConvexShape
{
    public float Radius;
    public float HalfLength;

    public Cylinder(float radius, float length)
    {
        Radius = radius;
        HalfLength = length * 0.5f;
    }

    public static int TypeId => 4;

    readonly Vector3 IConvexShape.Support(Vector3 direction) =>
        new Vector3(0, direction.Y < 0 ? -HalfLength : HalfLength, 0) + Radius * Shapes.Direction(new Vector3(direction.X, 0, direction.Z));
}

/// <summary>Every shape the game adds, in one slot array per shape type.</summary>
public sealed class Shapes
{
    private const int TYPE_COUNT = 9;
    private readonly object?[] _batches = new object?[TYPE_COUNT];
    private readonly int _initialCapacity;

    /// <summary>
    /// The pool is ignored, and each shape type's slots are a managed array that doubles when full.
    /// BepuPhysics takes its shape storage from the pool.
    /// </summary>
    public Shapes(BufferPool pool, int initialCapacityPerTypeBatch)
    {
        _initialCapacity = Math.Max(initialCapacityPerTypeBatch, 1);
    }

    public TypedIndex Add<TShape>(in TShape shape) where TShape : unmanaged, IShape
    {
        if (_batches[TShape.TypeId] is not ShapeBatch<TShape> batch)
        {
            _batches[TShape.TypeId] = batch = new ShapeBatch<TShape>(_initialCapacity);
        }

        return new TypedIndex(TShape.TypeId, batch.Add(shape));
    }

    public ref TShape GetShape<TShape>(int index) where TShape : unmanaged, IShape =>
        ref ((ShapeBatch<TShape>)_batches[TShape.TypeId]!).Items[index];

    /// <summary>Frees the shape and the buffers it owns, but not the shapes a compound refers to.</summary>
    public void RemoveAndDispose(TypedIndex shape, BufferPool pool)
    {
        switch (shape.Type)
        {
            case 5:
                ref var hull = ref GetShape<ConvexHull>(shape.Index);
                pool.Return(ref hull.Points);
                pool.Return(ref hull.FaceToVertexIndicesStart);
                pool.Return(ref hull.FaceVertexIndices);
                break;
            case 6:
                pool.Return(ref GetShape<Compound>(shape.Index).Children);
                break;
            case 7:
                ref var bigCompound = ref GetShape<BigCompound>(shape.Index);
                pool.Return(ref bigCompound.Children);
                bigCompound.Tree.Dispose(pool);
                break;
            case 8:
                pool.Return(ref GetShape<Mesh>(shape.Index).Triangles);
                break;
        }

        ((IShapeBatch)_batches[shape.Type]!).Remove(shape.Index);
    }

    /// <summary>Frees the shape, its buffers and, for a compound, every child shape.</summary>
    public void RecursivelyRemoveAndDispose(TypedIndex shape, BufferPool pool)
    {
        if (shape.Type is 6 or 7)
        {
            var children = shape.Type == 6 ? GetShape<Compound>(shape.Index).Children : GetShape<BigCompound>(shape.Index).Children;
            for (var i = 0; i < children.Length; i++)
            {
                RecursivelyRemoveAndDispose(children[i].ShapeIndex, pool);
            }
        }

        RemoveAndDispose(shape, pool);
    }

    /// <summary>The world bounds of a shape at a pose.</summary>
    public void UpdateBounds(in RigidPose pose, TypedIndex shape, out BoundingBox bounds)
    {
        bounds = new BoundingBox { Min = new Vector3(float.MaxValue), Max = new Vector3(float.MinValue) };
        switch (shape.Type)
        {
            case 6 or 7:
                var children = shape.Type == 6 ? GetShape<Compound>(shape.Index).Children : GetShape<BigCompound>(shape.Index).Children;
                for (var i = 0; i < children.Length; i++)
                {
                    UpdateBounds(pose.Compose(children[i].LocalPose), children[i].ShapeIndex, out var child);
                    Merge(ref bounds, child.Min, child.Max);
                }

                break;
            case 8:
                ref var mesh = ref GetShape<Mesh>(shape.Index);
                for (var i = 0; i < mesh.Triangles.Length; i++)
                {
                    ConvexBounds(mesh.GetTriangle(i), pose, out var min, out var max);
                    Merge(ref bounds, min, max);
                }

                break;
            default:
                ConvexBounds(shape, pose, out bounds.Min, out bounds.Max);
                break;
        }
    }

    internal void ConvexBounds(TypedIndex shape, in RigidPose pose, out Vector3 min, out Vector3 max)
    {
        switch (shape.Type)
        {
            case 0: ConvexBounds(GetShape<Sphere>(shape.Index), pose, out min, out max); break;
            case 1: ConvexBounds(GetShape<Capsule>(shape.Index), pose, out min, out max); break;
            case 2: ConvexBounds(GetShape<Box>(shape.Index), pose, out min, out max); break;
            case 3: ConvexBounds(GetShape<Triangle>(shape.Index), pose, out min, out max); break;
            case 4: ConvexBounds(GetShape<Cylinder>(shape.Index), pose, out min, out max); break;
            default: ConvexBounds(GetShape<ConvexHull>(shape.Index), pose, out min, out max); break;
        }
    }

    /// <summary>A convex shape's bounds are its support points along the six axis directions.</summary>
    internal static void ConvexBounds<TShape>(in TShape shape, in RigidPose pose, out Vector3 min, out Vector3 max) where TShape : IConvexShape
    {
        var inverse = Quaternion.Conjugate(pose.Orientation);
        max = new Vector3(
            pose.Transform(shape.Support(Vector3.Transform(Vector3.UnitX, inverse))).X,
            pose.Transform(shape.Support(Vector3.Transform(Vector3.UnitY, inverse))).Y,
            pose.Transform(shape.Support(Vector3.Transform(Vector3.UnitZ, inverse))).Z);
        min = new Vector3(
            pose.Transform(shape.Support(Vector3.Transform(-Vector3.UnitX, inverse))).X,
            pose.Transform(shape.Support(Vector3.Transform(-Vector3.UnitY, inverse))).Y,
            pose.Transform(shape.Support(Vector3.Transform(-Vector3.UnitZ, inverse))).Z);
    }

    internal static void Merge(ref BoundingBox bounds, Vector3 min, Vector3 max)
    {
        bounds.Min = Vector3.Min(bounds.Min, min);
        bounds.Max = Vector3.Max(bounds.Max, max);
    }

    internal static bool Overlaps(Vector3 minA, Vector3 maxA, Vector3 minB, Vector3 maxB) =>
        minA.X <= maxB.X && minB.X <= maxA.X && minA.Y <= maxB.Y && minB.Y <= maxA.Y && minA.Z <= maxB.Z && minB.Z <= maxA.Z;

    /// <summary>The unit vector along a direction, or zero for a zero direction.</summary>
    internal static Vector3 Direction(Vector3 direction)
    {
        var lengthSquared = direction.LengthSquared();
        return lengthSquared > 1e-20f ? direction / MathF.Sqrt(lengthSquared) : Vector3.Zero;
    }

    private interface IShapeBatch
    {
        void Remove(int index);
    }

    private sealed class ShapeBatch<TShape>(int capacity) : IShapeBatch where TShape : unmanaged
    {
        public TShape[] Items = new TShape[capacity];
        private readonly Stack<int> _free = new();
        private int _count;

        public int Add(in TShape shape)
        {
            if (!_free.TryPop(out var index))
            {
                index = _count++;
                if (index == Items.Length)
                {
                    Array.Resize(ref Items, Items.Length * 2);
                }
            }

            Items[index] = shape;
            return index;
        }

        public void Remove(int index)
        {
            Items[index] = default;
            _free.Push(index);
        }
    }
}
