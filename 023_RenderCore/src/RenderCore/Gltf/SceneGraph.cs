/*
 * Holds a flattened scene as four parallel lists indexed by node: hierarchy info, local
 * transforms, world transforms and a primitive number, where -1 means the node has no primitive.
 * ExtractSceneGraph fills it, and the hierarchy interface exposes the lists as spans. The native
 * lists are released only by Dispose.
 */
using Ellatix.Collections;
using Ellatix.Numerics;
using RenderCore.Animation;
using RenderCore.Gltf;

namespace RenderCore.Gltf;

public class SceneGraph : IPackedTransformHierarchy, IDisposable
{
    public readonly NativeList<TransformNodeInfo> NodeInfoList;
    public readonly NativeList<float4x4> LocalTransformList;
    public readonly NativeList<float4x4> WorldTransformList;
    
    /// <summary>
    /// The primitive number for each node, in the order ExtractSceneGraph assigns, or -1.
    /// </summary>
    public readonly NativeList<int> Meshes;

    public Span<float4x4> LocalTransforms => LocalTransformList.AsSpan();
    public Span<float4x4> WorldTransforms => WorldTransformList.AsSpan();
    public Span<TransformNodeInfo> NodeInfo => NodeInfoList.AsSpan();

    public int NodeCount
    {
        get => (int)NodeInfoList.Count;
        // Resizing all four lists together keeps them the same length, so every node index is
        // valid in each.
        set
        {
            Meshes.Count = value;
            LocalTransformList.Count = value;
            WorldTransformList.Count = value;
            NodeInfoList.Count = value;
        }
    }
    
    public int GetMesh(int index) => Meshes[index];

    /// <summary>
    /// Every list starts with nodeCount entries; callers reset the counts to append.
    /// </summary>
    public SceneGraph(int nodeCount)
    {
        LocalTransformList = new NativeList<float4x4>(nodeCount);
        LocalTransformList.Count = nodeCount;
        WorldTransformList = new NativeList<float4x4>(nodeCount);
        WorldTransformList.Count = nodeCount;
        NodeInfoList = new NativeList<TransformNodeInfo>(nodeCount);
        NodeInfoList.Count = nodeCount;
        Meshes = new NativeList<int>(nodeCount);
        Meshes.Count = nodeCount;
    }

    public void Dispose()
    {
        LocalTransformList.Dispose();
        WorldTransformList.Dispose();
        NodeInfoList.Dispose();
        Meshes.Dispose();
    }
}
