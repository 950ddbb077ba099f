// Stand-in for BepuPhysics.Trees (BepuPhysics is served by no package registry): the node and leaf
// layout the game writes bounds into, Refit, and the overlap query the narrow phase uses.
using System.Numerics;
using BepuUtilities.Memory;

namespace BepuPhysics.Trees;

/// <summary>One side of a node: bounds, and a node index or, when negative, -1 - leaf index.</summary>
public struct NodeChild
{
    public Vector3 Min;
    internal int Index;
    public Vector3 Max;
}

public struct Node
{
    public NodeChild A;
    public NodeChild B;
}

/// <summary>Where a leaf sits: its node and which side of it (0 for A, 1 for B).</summary>
public struct Leaf
{
    public int NodeIndex;
    public int ChildIndex;
}

/// <summary>A binary tree over leaves split in index order; node 0 is the root.</summary>
public struct Tree
{
    public Buffer<Node> Nodes;
    public Buffer<Leaf> Leaves;
    public int NodeCount;
    internal int LeafCount;

    internal Tree(BufferPool pool, int leafCount)
    {
        pool.Take(Math.Max(leafCount - 1, 1), out Nodes);
        pool.Take(leafCount, out Leaves);
        LeafCount = leafCount;
        NodeCount = 1;
        if (leafCount == 1)
        {
            // A single leaf sits alone on the root's A side.
            Nodes[0].A = new NodeChild { Index = -1 };
            Leaves[0] = new Leaf { NodeIndex = 0, ChildIndex = 0 };
        }
        else if (leafCount > 1)
        {
            Build(0, 0, leafCount);
        }
    }

    private void Build(int nodeIndex, int start, int count)
    {
        var countA = count / 2;
        BuildChild(ref Nodes[nodeIndex].A, nodeIndex, 0, start, countA);
        BuildChild(ref Nodes[nodeIndex].B, nodeIndex, 1, start + countA, count - countA);
    }

    private void BuildChild(ref NodeChild child, int nodeIndex, int childIndex, int start, int count)
    {
        if (count == 1)
        {
            child.Index = -1 - start;
            Leaves[start] = new Leaf { NodeIndex = nodeIndex, ChildIndex = childIndex };
            return;
        }

        child.Index = NodeCount++;
        Build(child.Index, start, count);
    }

    internal void SetLeafBounds(int leafIndex, Vector3 min, Vector3 max)
    {
        ref var node = ref Nodes[Leaves[leafIndex].NodeIndex];
        ref var child = ref Leaves[leafIndex].ChildIndex == 0 ? ref node.A : ref node.B;
        child.Min = min;
        child.Max = max;
    }

    /// <summary>Recomputes every internal bound from the leaf bounds below it.</summary>
    public void Refit()
    {
        if (LeafCount > 1)
        {
            Refit(0, out _, out _);
        }
    }

    private void Refit(int nodeIndex, out Vector3 min, out Vector3 max)
    {
        ref var node = ref Nodes[nodeIndex];
        if (node.A.Index >= 0)
        {
            Refit(node.A.Index, out node.A.Min, out node.A.Max);
        }

        if (node.B.Index >= 0)
        {
            Refit(node.B.Index, out node.B.Min, out node.B.Max);
        }

        min = Vector3.Min(node.A.Min, node.B.Min);
        max = Vector3.Max(node.A.Max, node.B.Max);
    }

    /// <summary>Adds every leaf whose bounds overlap the given box.</summary>
    internal readonly void GetOverlaps(Vector3 min, Vector3 max, List<int> leafIndices)
    {
        if (LeafCount > 0)
        {
            GetOverlaps(0, min, max, leafIndices);
        }
    }

    private readonly void GetOverlaps(int nodeIndex, Vector3 min, Vector3 max, List<int> leafIndices)
    {
        ref var node = ref Nodes[nodeIndex];
        GetOverlaps(node.A, min, max, leafIndices);
        if (LeafCount > 1)
        {
            GetOverlaps(node.B, min, max, leafIndices);
        }
    }

    private readonly void GetOverlaps(in NodeChild child, Vector3 min, Vector3 max, List<int> leafIndices)
    {
        if (!Collidables.Shapes.Overlaps(child.Min, child.Max, min, max))
        {
            return;
        }

        if (child.Index < 0)
        {
            leafIndices.Add(-1 - child.Index);
        }
        else
        {
            GetOverlaps(child.Index, min, max, leafIndices);
        }
    }

    internal void Dispose(BufferPool pool)
    {
        pool.Return(ref Nodes);
        pool.Return(ref Leaves);
    }
}
