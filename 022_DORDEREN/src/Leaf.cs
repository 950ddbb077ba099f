/*
 * Two ILeafBoundsWriter implementations that write a leaf's min and max bounds into the child slot
 * of a BigCompound tree node that holds that leaf. Both methods are static, so generic code can
 * pick a writer by type alone, and each explicit interface member forwards to its public static
 * Set.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using BepuPhysics.Collidables;
using BepuPhysics.Trees;

namespace DORDEREN;

public readonly struct Node0LeafBoundsWriter : ILeafBoundsWriter
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Set(ref BigCompound compound, int leafIndex, in Vector3 min, in Vector3 max)
    {
        // Writes straight into the root node: leaf index 0 goes to child A and 1 to child B, and
        // any other index writes nothing.
        ref var node = ref compound.Tree.Nodes[0];
        switch (leafIndex)
        {
            case 0:
                node.A.Min = min;
                node.A.Max = max;
                break;
            case 1:
                node.B.Min = min;
                node.B.Max = max;
                break;
        }
    }

    static void ILeafBoundsWriter.Set(ref BigCompound compound, int leafIndex, in Vector3 min, in Vector3 max)
        => Set(ref compound, leafIndex, in min, in max);
}

public readonly struct TreeLeafBoundsWriter : ILeafBoundsWriter
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Set(ref BigCompound compound, int leafIndex, in Vector3 min, in Vector3 max)
    {
        // Looks up the leaf's owning node and child slot in Tree.Leaves, so this works at any
        // depth in the tree.
        ref var leaf = ref compound.Tree.Leaves[leafIndex];
        ref var node = ref compound.Tree.Nodes[leaf.NodeIndex];
        switch (leaf.ChildIndex)
        {
            case 0:
                node.A.Min = min;
                node.A.Max = max;
                break;
            case 1:
                node.B.Min = min;
                node.B.Max = max;
                break;
        }
    }

    static void ILeafBoundsWriter.Set(ref BigCompound compound, int leafIndex, in Vector3 min, in Vector3 max)
        => Set(ref compound, leafIndex, in min, in max);
}
