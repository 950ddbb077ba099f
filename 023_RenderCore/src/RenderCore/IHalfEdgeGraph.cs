/*
 * Declares a half-edge graph addressed by typed ids, which returns edge, node and face data by
 * reference so callers edit it in place; IGraph3D adds a position per node.
 */
using Ellatix.Collections;
using Ellatix.Numerics;

namespace RenderCore;

public interface IHalfEdgeGraph
{
    ref HalfEdge GetEdgeData(EdgeId idx);
    ref GraphNode GetNodeData(NodeId idx);
    ref GraphFace GetFaceData(FaceId idx);

    public EdgeId CreateHalfEdge();
    public NodeId CreateNode();
    public FaceId CreateFace();
}

public interface IGraph3D : IHalfEdgeGraph
{
    public ref float3 GetNodePosition(NodeId nodeId);
}
