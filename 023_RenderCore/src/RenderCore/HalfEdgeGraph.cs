/*
 * Stores a half-edge mesh in three growable lists of nodes, half-edges and faces, addressed by
 * small id structs whose Empty index is -1. A half-edge holds its start Node, Next and Prev around
 * its loop, its Opposite twin, its Face, and NextInNode, which links the half-edges added to a
 * node into a ring headed by the node's FirstEdge and counted by its EdgeCount. Extension methods
 * build topology on top of the raw create and get calls. ConnectNodes makes a twin pair,
 * CreateLoopFromNodes chains pairs into a loop, CreateFaceForLoop tags a loop with a face, and
 * SplitEdge inserts a node, while two enumerators walk face loops and node rings.
 */
using System.Collections;
using Ellatix.Collections;

namespace RenderCore;

public struct EdgeId(int index)
{
    public static EdgeId Empty = new() { Index = -1};
    /// <summary>
    /// Ids compare and index through this conversion: id == EdgeId.Empty compares the two indices,
    /// and span lookups use the index directly.
    /// </summary>
    public static implicit operator int(EdgeId edgeId) => edgeId.Index;
    public int Index = index;
}

public struct NodeId(int index)
{
    public static NodeId Empty = new() { Index = -1};
    public static implicit operator int(NodeId id) => id.Index;
    public int Index = index;
}

public struct FaceId(int index)
{
    public static FaceId Empty = new() { Index = -1};
    public static implicit operator int(FaceId id) => id.Index;
    public int Index = index;
}

public static class HalfEdgeGraphExtensions
{
    /// <summary>
    /// Yields first, then follows Next until it comes back to first; an Empty first yields nothing.
    /// The 10000-step cap turns a Next chain that never returns to first into an exception.
    /// </summary>
    public struct HalfEdgeLoopEnumerator : IEnumerator<EdgeId>
    {
        public HalfEdgeLoopEnumerator(IHalfEdgeGraph graph, EdgeId first)
        {
            _iters = 0;
            _graph = graph;
            _first = first;
            _current = EdgeId.Empty;
        }

        public bool MoveNext()
        {
            _iters++;
            if (_iters > 10000)
            {
                throw new Exception("Infinite loop detected, problems with graph!");
            }

            if (_current == EdgeId.Empty)
            {
                _current = _first;
                return _current != EdgeId.Empty;
            }

            var edge = _graph.GetEdgeData(_current);
            _current = edge.Next;

            return _current != _first;
        }

        public void Reset()
        {
            _current = EdgeId.Empty;
            _iters = 0;
        }

        public EdgeId Current => _current;

        object IEnumerator.Current => Current;

        /// <summary>
        /// Start node of the current edge; valid only after MoveNext has returned true.
        /// </summary>
        public NodeId CurrentNode => _graph.GetEdgeData(_current).Node;


        public void Dispose()
        {
        }

        readonly IHalfEdgeGraph _graph;
        EdgeId _current;
        readonly EdgeId _first;
        int _iters;
    }
    
    /// <summary>
    /// Walks a node's NextInNode ring from FirstEdge, bounded by EdgeCount. With EdgeCount 3, the
    /// steps after the first leave 2, 1 and 0 remaining, and the third step returns to FirstEdge
    /// and ends. A ring longer than the count drives remaining below zero and throws.
    /// </summary>
    public struct NodeEdgeEnumerator : IEnumerator<EdgeId>
    {
        public NodeEdgeEnumerator(IHalfEdgeGraph graph, NodeId node)
        {
            _graph = graph;
            var n = graph.GetNodeData(node);
            _remaining = n.EdgeCount;
            _first = n.FirstEdge;
            _current = EdgeId.Empty;
        }

        public bool MoveNext()
        {
            if (_current == EdgeId.Empty)
            {
                _current = _first;
                return _current != EdgeId.Empty;
            }

            _remaining--;
            if (_remaining < 0) 
                throw new IndexOutOfRangeException();

            _current = _graph.GetEdgeData(_current).NextInNode;

            return _current != _first;
        }

        public void Reset()
        {
            _current = EdgeId.Empty;
        }

        public EdgeId Current => _current;

        object IEnumerator.Current => Current;

        /// <summary>
        /// Start node of the twin, which is the far end of the current edge from this node.
        /// </summary>
        public NodeId CurrentNode => _graph.GetEdgeData(_graph.GetOppositeEdge(_current)).Node;


        public void Dispose()
        {
        }

        readonly IHalfEdgeGraph _graph;
        EdgeId _current;
        readonly EdgeId _first;
        int _remaining;
    }

    /// <summary>
    /// Splits edge P→Q with twin Q→P at a new node S. edgeId becomes P→S followed by a new half
    /// S→Q, and the twin becomes Q→S followed by a new half S→P. Twins are re-paired as P→S with
    /// S→P and Q→S with S→Q, and each new half takes the face of the loop it joins.
    /// </summary>
    public static NodeId SplitEdge(this IHalfEdgeGraph graph, EdgeId edgeId)
    {
        NodeId splitNode = graph.CreateNode();
        EdgeId newEdgeA = graph.CreateHalfEdge();
        EdgeId newEdgeB = graph.CreateHalfEdge();

        // All new elements are created above before any ref into the lists is taken, so no Add
        // happens while these refs are held.
        ref var edgeA = ref graph.GetEdgeData(edgeId);
        var edgeOpposite = edgeA.Opposite;
        ref var edgeB = ref graph.GetEdgeData(edgeOpposite);

        ref var newA = ref graph.GetEdgeData(newEdgeA);
        ref var newB = ref graph.GetEdgeData(newEdgeB);
        ref var node = ref graph.GetNodeData(splitNode);
        
        // The Prev links of the old successors are fixed first, while edgeA.Next and edgeB.Next
        // still hold those successors; both fields are overwritten further down.
        graph.GetEdgeData(edgeA.Next).Prev = newEdgeB;
        graph.GetEdgeData(edgeB.Next).Prev = newEdgeA;
        
        AddEdgeToNode(graph, splitNode, newEdgeB);
        AddEdgeToNode(graph, splitNode, newEdgeA);
        
        newB.Node = splitNode;
        newB.Next = edgeA.Next;
        newB.Prev = edgeId;
        newB.Opposite = edgeOpposite;
        newB.Face = edgeA.Face;

        edgeA.Next = newEdgeB;
        edgeA.Opposite = newEdgeA; 
        
        newA.Node = splitNode;
        newA.Next = edgeB.Next;
        newA.Prev = edgeOpposite;
        newA.Opposite = edgeId;
        newA.Face = edgeB.Face;
        
        edgeB.Next = newEdgeA;
        edgeB.Opposite = newEdgeB;

        return splitNode;
    }

    public static ref HalfEdge CreateAndGetEdge(this IHalfEdgeGraph graph, out EdgeId edgeId)
    {
        edgeId = graph.CreateHalfEdge();
        return ref graph.GetEdgeData(edgeId);
    }
    
    /// <summary>
    /// The two halves are each other's Next and Prev, a closed two-edge loop with no face, until a
    /// caller links them into larger loops. Returns the nodeA → nodeB half.
    /// </summary>
    public static EdgeId ConnectNodes(this IHalfEdgeGraph graph, NodeId nodeA, NodeId nodeB)
    {
        if(nodeA == nodeB)
            throw new Exception("Both nodes are the same");
        
        EdgeId newEdgeA = graph.CreateHalfEdge();
        EdgeId newEdgeB = graph.CreateHalfEdge();

        ref var edgeA = ref graph.GetEdgeData(newEdgeA);
        ref var edgeB = ref graph.GetEdgeData(newEdgeB);

        edgeA.Node = nodeA;
        edgeA.Opposite = newEdgeB;
        edgeA.Next = edgeA.Prev = newEdgeB;
        
        edgeB.Node = nodeB;
        edgeB.Opposite = newEdgeA;
        edgeB.Prev = edgeB.Next = newEdgeA;
        
        AddEdgeToNode(graph, nodeA, newEdgeA);
        AddEdgeToNode(graph, nodeB, newEdgeB);

        return newEdgeA;
    }

    /// <summary>
    /// Appends edge at the end of the node's circular ring by walking from FirstEdge to the edge
    /// that points back to it, so the cost grows with the node's edge count. Example: ring F→X→F
    /// becomes F→X→E→F.
    /// </summary>
    public static void AddEdgeToNode(this IHalfEdgeGraph graph, NodeId node, EdgeId edge)
    {
        ref var nodeData = ref graph.GetNodeData(node);
        ref var edgeData = ref graph.GetEdgeData(edge);

        if (nodeData.EdgeCount == 0)
        {
            nodeData.FirstEdge = edge;
            edgeData.NextInNode = edge;
        }
        else
        {
            var current = nodeData.FirstEdge;
            while (graph.GetEdgeData(current).NextInNode != nodeData.FirstEdge)
            {
                current = graph.GetEdgeData(current).NextInNode;
            }
            
            ref var currentEdge = ref graph.GetEdgeData(current);
            currentEdge.NextInNode = edge;
            edgeData.NextInNode = nodeData.FirstEdge;
        }

        nodeData.EdgeCount += 1;
    }

    /// <summary>
    /// An edge from nodeA counts as reaching nodeB when the edge after it in its loop starts at
    /// nodeB, so the answer depends on Next links, not only on twins.
    /// </summary>
    public static bool IsConnected(this IHalfEdgeGraph graph, NodeId nodeA, NodeId nodeB)
    {
        var enumerator = graph.EnumerateNodeEdges(nodeA);
        while (enumerator.MoveNext())
        {
            var next = graph.GetEdgeData(enumerator.Current).Next;
            var nextData = graph.GetEdgeData(next);
            if (nextData.Node == nodeB)
                return true;
        }

        return false;
    }
    
    /// <summary>
    /// Same test as IsConnected, but returns the matching half-edge leaving nodeA, or null.
    /// </summary>
    public static EdgeId? GetConnection(this IHalfEdgeGraph graph, NodeId nodeA, NodeId nodeB)
    {
        var enumerator = graph.EnumerateNodeEdges(nodeA);
        while (enumerator.MoveNext())
        {
            var next = graph.GetEdgeData(enumerator.Current).Next;
            var nextData = graph.GetEdgeData(next);
            if (nextData.Node == nodeB)
                return enumerator.Current;
        }

        return null;
    }
    
    public static EdgeId EnsureConnected(this IHalfEdgeGraph graph, NodeId nodeA, NodeId nodeB)
    {
        return graph.GetConnection(nodeA, nodeB) ?? graph.ConnectNodes(nodeA, nodeB);
    }
    
    public static EdgeId GetNextEdge(this IHalfEdgeGraph graph, EdgeId edgeId)
    { 
        HalfEdge edge = graph.GetEdgeData(edgeId);
        return edge.Next;
    }
    
    public static EdgeId GetPrevEdge(this IHalfEdgeGraph graph, EdgeId edgeId)
    { 
        HalfEdge edge = graph.GetEdgeData(edgeId);
        return edge.Prev;
    }
    
    public static EdgeId GetOppositeEdge(this IHalfEdgeGraph graph, EdgeId edgeId)
    { 
        HalfEdge edge = graph.GetEdgeData(edgeId);
        return edge.Opposite;
    }

    /// <summary>
    /// Needs at least two nodes, else returns Empty. It reuses existing connections, then chains
    /// them with Next and Prev and closes the loop, so [a, b, c] gives a→b→c→a. With [a, b], the
    /// second lookup finds the b→a twin, and the loop is just the twin pair. Returns the edge
    /// leaving the first node.
    /// </summary>
    public static EdgeId CreateLoopFromNodes(this IHalfEdgeGraph graph, ReadOnlySpan<NodeId> nodes)
    {
        if(nodes.Length < 2)
            return EdgeId.Empty;
        
        Span<EdgeId> edges = stackalloc EdgeId[nodes.Length];

        for (int i = 1; i < nodes.Length; i++)
        {
            edges[i - 1] = graph.EnsureConnected(nodes[i - 1], nodes[i]);
        }
        
        edges[^1] = graph.EnsureConnected(nodes[^1], nodes[0]);

        for (int i = 1; i < edges.Length; i++)
        {
            graph.GetEdgeData(edges[i - 1]).Next = edges[i];
            graph.GetEdgeData(edges[i]).Prev = edges[i - 1];
        }

        graph.GetEdgeData(edges[^1]).Next = edges[0];
        graph.GetEdgeData(edges[0]).Prev = edges[^1];

        return edges[0];
    }

    /// <summary>
    /// Points the new face at edgeId and stamps it on every edge reached by following Next from
    /// there.
    /// </summary>
    public static FaceId CreateFaceForLoop(this IHalfEdgeGraph graph, EdgeId edgeId)
    {
        var faceId = graph.CreateFace();
        ref var face = ref graph.GetFaceData(faceId);
        face.FirstEdge = edgeId;
        
        var edges = graph.EnumerateEdgeLoops(edgeId);
        while (edges.MoveNext())
        {
            graph.GetEdgeData(edges.Current).Face = faceId;
        }

        return faceId;
    }

    public static NodeEdgeEnumerator EnumerateNodeEdges(this IHalfEdgeGraph graph, NodeId node)
    {
        return new NodeEdgeEnumerator(graph, node);
    }

    public static HalfEdgeLoopEnumerator EnumerateEdgeLoops(this IHalfEdgeGraph graph, EdgeId first)
    {
        return new HalfEdgeLoopEnumerator(graph, first);
    }
    
    public static HalfEdgeLoopEnumerator EnumerateEdgeLoops(this IHalfEdgeGraph graph, FaceId face)
    {
        var firstEdge = graph.GetFaceData(face).FirstEdge;
        return new HalfEdgeLoopEnumerator(graph, firstEdge);
    }
}

/// <summary>
/// Ids are list indices: each Create call appends one element with every link set to Empty and
/// returns the count from before the append. The Get methods return refs into the lists' storage.
/// </summary>
public class HalfEdgeGraph(int nodeCapacity, int edgeCapacity, int faceCapacity) : IHalfEdgeGraph
{
    public readonly NativeList<GraphNode> Nodes = new(nodeCapacity);
    public readonly NativeList<HalfEdge> Edges = new(edgeCapacity);
    public readonly NativeList<GraphFace> Faces = new(faceCapacity);

    public ref HalfEdge GetEdgeData(EdgeId idx)
    {
        return ref Edges.AsSpan()[idx];
    }
    
    public ref GraphNode GetNodeData(NodeId idx)
    {
        return ref Nodes.AsSpan()[idx];
    }
    
    public ref GraphFace GetFaceData(FaceId idx)
    {
        return ref Faces.AsSpan()[idx];
    }

    public EdgeId CreateHalfEdge()
    {
        EdgeId id = new EdgeId((int)Edges.Count);
        Edges.Add(new HalfEdge
        {
            Face = FaceId.Empty,
            Next = EdgeId.Empty,
            Prev = EdgeId.Empty,
            Opposite = EdgeId.Empty,
            Node = NodeId.Empty,
            NextInNode = EdgeId.Empty
        });
        return id;
    }

    public NodeId CreateNode()
    {
        NodeId id = new NodeId((int)Nodes.Count);
        Nodes.Add(new GraphNode{FirstEdge = EdgeId.Empty, EdgeCount = 0});
        return id;
    }

    public FaceId CreateFace()
    {
        FaceId id = new FaceId((int)Faces.Count);
        Faces.Add(new GraphFace{FirstEdge = EdgeId.Empty});
        return id;
    }
}
