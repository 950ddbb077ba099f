/*
 * Works on a hierarchy stored as flat, parallel spans of local transforms, world transforms and
 * node records. Each node stores its parent index (-1 for a root) and its children as one
 * contiguous index range. UpdateChildInfo builds the child ranges from the parent indices, and
 * UpdateParentInfo does the reverse, so whichever side is already valid must be rebuilt from
 * first. World matrices are cached: after local changes, UpdateWorldTransforms must run before
 * GetWorldPos or GetParentTransform give current values. SetWorldTransform works in the other
 * direction.
 */
using Ellatix.Numerics;
using System;
using System.Runtime.CompilerServices;

namespace RenderCore;

public static class PackedTransformExtensions
{
    public static float4x4 GetLocalTransform(this IPackedTransformHierarchy transformHierarchy, int index)
    {
        return transformHierarchy.LocalTransforms[index];
    }

    public static float4x4 GetWorldTransform(this IPackedTransformHierarchy transformHierarchy, int index)
    {
        return transformHierarchy.WorldTransforms[index];
    }

    public static TransformNodeInfo GetNodeInfo(this IPackedTransformHierarchy transformHierarchy, int index)
    {
        return transformHierarchy.NodeInfo[index];
    }

    public static int GetParentIndex(this IPackedTransformHierarchy transformHierarchy, int index)
    {
        return transformHierarchy.NodeInfo[index].ParentIndex;
    }

    public static float4x4 GetParentTransform(this IPackedTransformHierarchy transformHierarchy, int index)
    {
        var parentIndex = transformHierarchy.GetParentIndex(index);
        // A parent index of -1 marks a root, which gets the identity matrix as its parent
        // transform. Any other node reads its parent's cached world matrix, which may be stale.
        return parentIndex == -1 ? float4x4.Identity : transformHierarchy.WorldTransforms[parentIndex];
    }

    public static void UpdateBoneCount(this IPackedTransformHierarchy transformHierarchy)
    {
        // Sets NodeCount to the number of node records.
        transformHierarchy.NodeCount = transformHierarchy.NodeInfo.Length;
    }   

    public static void UpdateWorldTransforms(this IPackedTransformHierarchy transformHierarchy, int rootIndex, float4x4 parentTransform)
    {
        var worldTransforms = transformHierarchy.WorldTransforms;
        var localTransforms = transformHierarchy.LocalTransforms;
        // The length check only compares the local and world spans. NodeInfo is indexed as given.
        if(worldTransforms.Length != localTransforms.Length) throw new InvalidOperationException("Local transform / world transform count mismatch");
        UpdateWorldTransforms(worldTransforms, localTransforms, transformHierarchy.NodeInfo, rootIndex, parentTransform);
    }

    private static void UpdateWorldTransforms(Span<float4x4> worldTransforms, Span<float4x4> localTransforms, Span<TransformNodeInfo> nodeInfo, int rootIndex, in float4x4 parentTransform)
    {
        // Multiplies the node's local matrix by the parent's matrix and stores the result. The
        // recursion then hands this result to each child in the node's contiguous range, so the
        // whole subtree is refreshed depth-first.
        var local = localTransforms[rootIndex] * parentTransform;
        worldTransforms[rootIndex] = local;

        var root = nodeInfo[rootIndex];
        for(int i = 0; i < root.ChildCount; i++)
        {
            var index = root.ChildStartIndex + i;
            UpdateWorldTransforms(worldTransforms, localTransforms, nodeInfo, index, local);
        }
    }

    public static void UpdateWorldTransforms(this IPackedTransformHierarchy transformHierarchy, int rootIndex)
    {
        // Uses the parent's current world matrix, so the parent must already be up to date for the
        // subtree to come out right.
        transformHierarchy.UpdateWorldTransforms(rootIndex, transformHierarchy.GetParentTransform(rootIndex));
    }

    public static void UpdateWorldTransforms(this IPackedTransformHierarchy transformHierarchy)
    {
        // Treats index 0 as the single root and uses the identity matrix as its parent.
        transformHierarchy.UpdateWorldTransforms(0, float4x4.Identity);
    }

    /// <summary>
    /// Walks down from rootIndex through the child ranges and sets each child's ParentIndex. The
    /// root's own ParentIndex is left untouched.
    /// </summary>
    public static void UpdateParentInfo(this IPackedTransformHierarchy transformHierarchy, int rootIndex = 0)
    {
        var nodeInfo = transformHierarchy.NodeInfo;

        var root = nodeInfo[rootIndex];
        for(int i = 0; i < root.ChildCount; i++)
        {
            var index = root.ChildStartIndex + i;
            var child = nodeInfo[index];
            child.ParentIndex = rootIndex;
            nodeInfo[index] = child;
            transformHierarchy.UpdateParentInfo(index);
        }
    }

    public static void UpdateChildInfo(this IPackedTransformHierarchy transformHierarchy)
    {
        var nodeInfo = transformHierarchy.NodeInfo;

        // Reset child info
        for(int i = 0; i != nodeInfo.Length; i++)
        {
            var child = nodeInfo[i];
            child.ChildStartIndex = -1;
            child.ChildCount = 0;
            nodeInfo[i] = child;
        }

        // Detect bind child info
        for(int i = 0; i != nodeInfo.Length; i++)
        {
            var child = nodeInfo[i];
            if(child.ParentIndex == -1) continue;
            var parent = nodeInfo[child.ParentIndex];

            // The first child found fixes the start of the range, and each later child must follow
            // directly. For example, children at 1 and 2 are accepted, but children at 1 and 3
            // throw when i is 3, because 2 was expected.
            if(parent.ChildStartIndex == -1)
            {
                parent.ChildStartIndex = i;
            }
            else
            {
                if(i != parent.ChildStartIndex + parent.ChildCount) throw new InvalidOperationException("Node or bone hierarchy is not contiguous");
            }

            parent.ChildCount++;
            nodeInfo[child.ParentIndex] = parent;
        }
    }

    public static void UpdateLocalTransforms(this IPackedTransformHierarchy transformHierarchy, Span<TransformTRS> trs)
    {
        var localTransforms = transformHierarchy.LocalTransforms;
        var boneCount = localTransforms.Length;
        // The input must have one TRS per local transform. Each entry is turned into a matrix at
        // the same index.
        if(trs.Length != boneCount) throw new Exception("Bone count mismatch");

        for(int i = 0; i != boneCount; i++)
        {
            localTransforms[i] = trs[i].CreateMatrix();
        }
    }

    // Get full world space position
    public static float3 GetWorldPos(this IPackedTransformHierarchy transformHierarchy, int index)
    {
        var worldTransform = transformHierarchy.WorldTransforms[index];
        return worldTransform.Translation;
    }

    public static void SetWorldTransform(this IPackedTransformHierarchy transformHierarchy, int index, float4x4 worldTransform)
    {
        var parentTransform = transformHierarchy.GetParentTransform(index);
        float4x4.Invert(parentTransform, out var invParentTransform);

        var localTransforms = transformHierarchy.LocalTransforms;
        var worldTransforms = transformHierarchy.WorldTransforms;
        var nodeInfo = transformHierarchy.NodeInfo;

        // The local matrix is the world matrix times the inverse of the parent's matrix, so local
        // times parent gives the world matrix back. For example, with the parent translated by
        // (5,0,0) and no rotation or scale, a world position of (7,0,0) gives a local translation
        // of (2,0,0).
        localTransforms[index] = worldTransform * invParentTransform;
        worldTransforms[index] = worldTransform;

        var node = nodeInfo[index];
        // Descendants are recomputed from the new world matrix. Their local transforms stay the
        // same, so they move along with this node.
        for(int i = 0; i < node.ChildCount; ++i)
        {
            var childIndex = node.ChildStartIndex + i;
            UpdateWorldTransforms(worldTransforms, localTransforms, nodeInfo, childIndex, worldTransform);
        }
    }
}
