/*
 * Gives each graph node a 3D position and adds helpers that reach it through half-edges. Positions
 * sit in a list indexed by node index that grows on first access, so the create and split helpers
 * can write straight into the returned reference.
 */
using Ellatix.Collections;
using Ellatix.Numerics;

namespace RenderCore;

public static class Graph3DExtensions
{

    public static ref float3 GetNodePosition(this IGraph3D graph, EdgeId edgeId)
    {
        var node = graph.GetEdgeData(edgeId).Node;
        if(node == NodeId.Empty)
            throw new IndexOutOfRangeException();

        return ref graph.GetNodePosition(node);
    }

    public static float3 GetEdgeDirection(this IGraph3D graph, EdgeId edgeId)
    {
        var edge = graph.GetEdgeData(edgeId);
        // Unnormalized vector from this edge's start node to the start node of the next edge in
        // its loop, which is this edge's end.
        return graph.GetNodePosition(edge.Next) - graph.GetNodePosition(edge.Node);
    }
    
    public static NodeId CreateNodeAtPos(this IGraph3D graph, float3 position)
    {
        var id = graph.CreateNode();
        graph.GetNodePosition(id) = position;
        return id;
    }
    
    public static NodeId SplitEdgeAtPos(this IGraph3D graph, EdgeId edge, float3 pos)
    {
        var id = graph.SplitEdge(edge);
        graph.GetNodePosition(id) = pos;
        return id;
    }
}

public class Graph3D(int nodeCapacity, int edgeCapacity, int faceCapacity)
    : HalfEdgeGraph(nodeCapacity, edgeCapacity, faceCapacity), IGraph3D
{
    public readonly NativeList<float3> NodePositions = new(nodeCapacity);

    public ref float3 GetNodePosition(NodeId nodeId)
    {
        if (NodePositions.Count <= nodeId.Index)
            NodePositions.Count = nodeId.Index + 1;

        return ref NodePositions.AsSpan()[nodeId];
    }
}
