/*
 * Turns the half-edge graph into a mesh of rectangular faces, each with an integer grid
 * resolution, and keeps per-edge vertex strips and per-face rectangle data alongside it. Like node
 * positions, these per-element lists grow on demand when read. A split along a grid line first
 * checks the offset and that the two cut sides are still single edges. SplitGridEdge then cuts
 * those sides and shares their resolution between the pieces and the neighbouring twins, and
 * SetupFaceSplit joins the new nodes, relinks the loops and creates the second face. VerifyGraph
 * checks that side resolutions still add up for each face.
 */
using System.Runtime.CompilerServices;
using Ellatix.Collections;
using Ellatix.Numerics;

namespace RenderCore;

public class GridMeshGraph(int nodeCapacity, int edgeCapacity, int faceCapacity) : Graph3D(nodeCapacity, edgeCapacity, faceCapacity)
{  
    public readonly NativeList<int> NodeIndices = new(nodeCapacity);
    
    //draw data
    public readonly NativeList<VertexStrip> EdgeVertexStrips = new(edgeCapacity);
    public readonly NativeList<RectangleFace> FaceRectData = new(faceCapacity);
    
    
    /// <summary>
    /// Unlike the node position lookup, an Empty id throws here instead of reaching the list; any
    /// other id first grows the list to index + 1.
    /// </summary>
    public ref int GetNodeVertex(NodeId id)
    {
        if (id == NodeId.Empty)
            throw new IndexOutOfRangeException();
        
        if (NodeIndices.Count <= id.Index)
            NodeIndices.Count = id.Index + 1;

        return ref NodeIndices.AsSpan()[id];
    }
    
    public ref VertexStrip GetEdgeVertexStrip(EdgeId id)
    {
        if (id == EdgeId.Empty)
            throw new IndexOutOfRangeException();
        
        if (EdgeVertexStrips.Count <= id.Index)
            EdgeVertexStrips.Count = id.Index + 1;

        return ref EdgeVertexStrips.AsSpan()[id];
    }
    
    public ref RectangleFace GetFaceRectData(FaceId id)
    {
        if (id == FaceId.Empty)
            throw new IndexOutOfRangeException();
        
        if (FaceRectData.Count <= id.Index)
            FaceRectData.Count = id.Index + 1;

        return ref FaceRectData.AsSpan()[id];
    }

    /// <summary>
    /// Describes a run of vertex indices as Offset, Stride and Count; GridResolution is used
    /// separately by the split code as the number of face grid units the half-edge spans along its
    /// side.
    /// </summary>
    public struct VertexStrip
    {
        /// <summary>
        /// Example: Offset 10 and Stride 3 give 16 for index 2.
        /// </summary>
        public int GetOffset(int index) => Offset + Stride * index;
        public int Offset, Stride, Count, GridResolution;

        /// <summary>
        /// Walks the same vertices backwards: Offset 10, Count 4, Stride 3 (10, 13, 16, 19) becomes
        /// Offset 19, Stride -3 (19, 16, 13, 10).
        /// </summary>
        public VertexStrip Reverse()
        {
            return new VertexStrip
            {
                Offset = Offset + (Count - 1) * Stride,
                Count = Count,
                Stride = -Stride,
            };
        }

        /// <summary>
        /// offset is counted in strip steps, not raw indices: Offset 10, Stride 3, Count 5 with
        /// SubStrip(1, 3) gives Offset 13, Count 3; a range reaching past Count throws.
        /// </summary>
        public VertexStrip SubStrip(int offset, int count)
        {
            if (offset < 0|| count < 0 || offset + count > Count)
                throw new IndexOutOfRangeException();
            
            return new VertexStrip
            {
                Offset = Offset + offset * Stride,
                Count = count,
                Stride = Stride,
            };
        }

        /// <summary>
        /// Takes everything from offset to the end; an offset above Count gives a negative count
        /// and throws.
        /// </summary>
        public VertexStrip SubStrip(int offset)
        {
            return SubStrip(offset, Count - offset);
        }
    }

    /// <summary>
    /// Rectangle bookkeeping for a face: its four side edges, grid size in cells, base vertex
    /// index, and the centre, side lengths and axes of the quad.
    /// </summary>
    public struct RectangleFace
    {
        public EdgeId EdgeTop, EdgeRight, EdgeBottom, EdgeLeft;
        public int2 GridResolution;
        public int GridOffset;
        public float2 RectScale;
        public float3 RectCenter, RightDir, UpDir;

        public int GetIndex(int2 position)
        {
            // X wraps modulo GridResolution.X while each row adds GridResolution.X - 1: with
            // GridOffset 100 and X resolution 4, position (5, 2) gives 100 + 1 + 6 = 107.
            return GridOffset + position.X % GridResolution.X + position.Y * (GridResolution.X - 1);
        }

        /// <summary>
        /// Only axis-aligned runs are accepted. The strip starts at start and has as many entries
        /// as the coordinate difference, so end itself is not included: (0,0) to (3,0) gives Stride
        /// 1, Count 3. Equal points take the first branch and give Count 0.
        /// </summary>
        public VertexStrip GetStrip(int2 start, int2 end)
        {
            if (start.X == end.X)
            {
                var diff = end.Y - start.Y;
                var dir = int.Sign(diff);
                
                return new VertexStrip
                {
                    Offset = GetIndex(start),
                    Stride = (GridResolution.X - 1) * dir,
                    Count = diff * dir,
                };
            }
            
            if (start.Y == end.Y)
            {
                var diff = end.X - start.X;
                var dir = int.Sign(diff);
                
                return new VertexStrip
                {
                    Offset = GetIndex(start),
                    Stride = dir,
                    Count = diff * dir,
                };
            }

            throw new Exception("Not a cardinal direction");
        }
    }
}

public static class GridMeshGraphUtils
{
    /// <summary>
    /// Cuts one side of a face at distance from the edge's start node and keeps grid resolution
    /// consistent on all four half-edges involved: edgeId keeps gridOffset units, the new following
    /// half-edge gets the rest, and the twin side is rescaled to its own resolution.
    /// </summary>
    private static NodeId SplitGridEdge(GridMeshGraph graph, EdgeId edgeId, float distance, int gridOffset)
    {
        float3 edgePos = graph.GetNodePosition(edgeId) + float3.Normalize(graph.GetEdgeDirection(edgeId)) * distance;
        var splitNode = graph.SplitEdgeAtPos(edgeId, edgePos);

        // After SplitEdge, edgeId runs from its old start to the new node, and its Next runs from
        // the new node to the old end.
        ref var topGrid = ref graph.GetEdgeVertexStrip(edgeId);
        var originalGrid = topGrid.GridResolution;

        topGrid.GridResolution = gridOffset;

        var topNextEdge = graph.GetNextEdge(edgeId);
        ref var nextGrid = ref graph.GetEdgeVertexStrip(topNextEdge);
        nextGrid.GridResolution = originalGrid - gridOffset;

        // SplitEdge made the original twin the opposite of the new second half, so this is the
        // twin, now running from the old end to the split node.
        ref var oppositeGrid = ref graph.GetEdgeVertexStrip(graph.GetOppositeEdge(topNextEdge));
        var originalOppositeGrid = oppositeGrid.GridResolution;

        // The twin may belong to a face with a different resolution, so the offset is scaled by
        // the whole-number ratio. Example: this side 4, twin 8, offset 1 gives twin offset 2, so
        // the twin keeps 6 and the new twin half gets 2. Integer division truncates when one
        // resolution is not a multiple of the other, and a zero resolution on either side throws
        // DivideByZeroException.
        int oppositeEdgeGridOffset = 0;
        if (originalOppositeGrid > originalGrid) {
            oppositeEdgeGridOffset = gridOffset * (originalOppositeGrid / originalGrid);

        }
        else {
            oppositeEdgeGridOffset = gridOffset / (originalGrid / originalOppositeGrid);

        }

        oppositeGrid.GridResolution = originalOppositeGrid - oppositeEdgeGridOffset;
        
        // The opposite of edgeId is the new half-edge from the split node back to the old start,
        // covering the twin's first oppositeEdgeGridOffset units.
        ref var bottomGrid = ref graph.GetEdgeVertexStrip(graph.GetOppositeEdge(edgeId));
        bottomGrid.GridResolution = oppositeEdgeGridOffset;
        
        return splitNode;
    }

    /// <summary>
    /// Inserts the twin pair made by ConnectNodes into an existing loop so that it becomes two
    /// loops: prevEdge → newEdge → nextEdge in one, and nextEdge's old predecessor → opposite →
    /// prevEdge's old successor in the other.
    /// </summary>
    public static void ReconnectEdgesFromFaceSplit(GridMeshGraph graph, EdgeId newEdge, EdgeId prevEdge, EdgeId nextEdge)
    {
        // The old neighbours are read before any link is rewritten, since prevEdge.Next and
        // nextEdge.Prev are overwritten below.
        var opposite = graph.GetOppositeEdge(newEdge);
        var oppositePrev = graph.GetNextEdge(prevEdge);
        var oppositeNext = graph.GetPrevEdge(nextEdge);
        
        //connnect new edges together
        graph.GetEdgeData(newEdge).Next = nextEdge;
        graph.GetEdgeData(newEdge).Prev = prevEdge;
        
        graph.GetEdgeData(prevEdge).Next = newEdge;
        graph.GetEdgeData(nextEdge).Prev = newEdge;
        
        graph.GetEdgeData(opposite).Next = oppositePrev;
        graph.GetEdgeData(opposite).Prev = oppositeNext;
        
        graph.GetEdgeData(oppositeNext).Next = opposite;
        graph.GetEdgeData(oppositePrev).Prev = opposite;
    }
    
    //goes down, and split from top to bottom
    public static FaceId SetupFaceSplit(GridMeshGraph graph, FaceId faceId, NodeId splitNodeA, NodeId splitNodeB, int splitOffset, bool isRightDir)
    {
        // Room for one more face is reserved before rect is taken by reference, because
        // CreateFaceForLoop and SetupFaceAsGrid below can each grow these lists while rect is
        // still in use.
        graph.Faces.EnsureCapacity(graph.Faces.Count + 1);
        graph.FaceRectData.EnsureCapacity(graph.FaceRectData.Count + 1);

        ref var rect = ref graph.GetFaceRectData(faceId);
        // An offset below 0, or not below the resolution on the split axis, leaves the face as it
        // is and returns its own id instead of a new one.
        if(splitOffset < 0 || (isRightDir && rect.GridResolution.X <= splitOffset) || (!isRightDir && rect.GridResolution.Y <= splitOffset))
        {
            return faceId;
        }

        // connect new nodes
        var newEdge = graph.ConnectNodes(splitNodeA, splitNodeB);
        // For a right split the original face keeps EdgeLeft, the first half of EdgeTop and the
        // second half of EdgeBottom, and the other loop holds EdgeRight. An up split works the
        // same way with EdgeLeft and EdgeRight, and EdgeTop goes to the new face.
        var prevEdge = isRightDir ? rect.EdgeTop : rect.EdgeLeft;
        var nextEdge = isRightDir ? rect.EdgeBottom : rect.EdgeRight;
        var rightEdge = isRightDir ? rect.EdgeRight : rect.EdgeTop;
        
        // Only newEdge is tagged here; its twin is tagged when the new face is created from the
        // other loop.
        graph.GetEdgeData(newEdge).Face = faceId;
        ReconnectEdgesFromFaceSplit(graph, newEdge, prevEdge, graph.GetNextEdge(nextEdge));

        //Create new face
        var newFace = graph.CreateFaceForLoop(rightEdge);
        // The new face gets what is left on the split axis and the original keeps splitOffset: X
        // resolution 6 split right at 2 gives 4 columns to the new face and 2 to the original.
        int2 res1 = new int2(rect.GridResolution.X - (isRightDir ? splitOffset : 0), rect.GridResolution.Y - (isRightDir ? 0 : splitOffset));
        SetupFaceAsGrid(graph, newFace, res1, rect.UpDir, rect.RightDir);
        
        int2 res2 = new int2(isRightDir ? splitOffset : rect.GridResolution.X, isRightDir ? rect.GridResolution.Y : splitOffset);
        rect.GridResolution = res2;

        if (isRightDir)
        {
            // The new edge spans the whole height, so its strip resolution is the unchanged Y
            // resolution. It becomes the original face's right side, and the half-edge after it
            // becomes the bottom side.
            graph.GetEdgeVertexStrip(newEdge).GridResolution = rect.GridResolution.Y;
            rect.EdgeRight = newEdge;
            rect.EdgeBottom = graph.GetNextEdge(newEdge);
        }
        else
        {
            graph.GetEdgeVertexStrip(newEdge).GridResolution = rect.GridResolution.X;
            rect.EdgeTop = newEdge;
            rect.EdgeRight = graph.GetNextEdge(newEdge);
        }
        
        //recalc data
        rect.RectCenter = (graph.GetNodePosition(rect.EdgeTop) + graph.GetNodePosition(rect.EdgeBottom)) * 0.5f;
        rect.RectScale = new float2((graph.GetNodePosition(rect.EdgeTop) - graph.GetNodePosition(rect.EdgeRight)).Length()
            , (graph.GetNodePosition(rect.EdgeTop) - graph.GetNodePosition(rect.EdgeLeft)).Length());
        // FirstEdge is reset to a side that stayed in this face's loop, since the old first edge
        // may now belong to the new face.
        graph.GetFaceData(faceId).FirstEdge = rect.EdgeTop;       
        
        return newFace;
    }
    
    public static FaceId SplitFaceUp(GridMeshGraph graph, FaceId faceId, int splitOffset)
    {
        ref var rect = ref graph.GetFaceRectData(faceId);

        if (splitOffset < 0 || splitOffset > rect.GridResolution.Y)
            throw new Exception("Bad split offset");

        // Both cut sides must still be single edges, each leading straight into the next side of
        // the rectangle.
        if (graph.GetNextEdge(rect.EdgeLeft) != rect.EdgeTop || graph.GetNextEdge(rect.EdgeRight) != rect.EdgeBottom)
            throw new Exception("Already edge splits on this axis");
        
        // Left and right sides run in opposite directions around the loop, so the right cut is
        // measured from the other end. Example: scale 10, resolution 5 and offset 2 give 4 along
        // the left side and 6 along the right, on the same grid line, with grid offsets 2 and 3.
        float blockSize = rect.RectScale.Y / rect.GridResolution.Y;
        float topEdgeDistance = splitOffset * blockSize;
        float bottomEdgeDistance = rect.RectScale.Y - topEdgeDistance;
        
        NodeId topSplitNode = SplitGridEdge(graph, rect.EdgeLeft, topEdgeDistance, splitOffset);
        NodeId bottomSplitNode = SplitGridEdge(graph, rect.EdgeRight, bottomEdgeDistance, rect.GridResolution.Y - splitOffset);
        return SetupFaceSplit(graph, faceId, topSplitNode, bottomSplitNode, splitOffset, false);
    }
    
    public static FaceId SplitFaceRight(GridMeshGraph graph, FaceId faceId, int splitOffset)
    {
        ref var rect = ref graph.GetFaceRectData(faceId);

        // Same steps as SplitFaceUp, applied to the top and bottom sides with X resolution and
        // scale, giving a cut from top to bottom.
        if (splitOffset < 0 || splitOffset > rect.GridResolution.X)
            throw new Exception("Bad split offset");

        if (graph.GetNextEdge(rect.EdgeTop) != rect.EdgeRight || graph.GetNextEdge(rect.EdgeBottom) != rect.EdgeLeft)
            throw new Exception("Already edge splits on this axis");
        
        float blockSize = rect.RectScale.X / rect.GridResolution.X;
        float leftEdgeDistance = splitOffset * blockSize;
        float rightEdgeDistance = rect.RectScale.X - leftEdgeDistance;
        
        NodeId leftSplitNode = SplitGridEdge(graph, rect.EdgeTop, leftEdgeDistance, splitOffset);
        NodeId rightSplitNode = SplitGridEdge(graph, rect.EdgeBottom, rightEdgeDistance, rect.GridResolution.X - splitOffset);
        return SetupFaceSplit(graph, faceId, leftSplitNode, rightSplitNode, splitOffset, true);
    }

    /// <summary>
    /// Multiplies the face resolution and the resolution of every half-edge in its loop by ratio,
    /// so ratio 2 turns (3, 4) into (6, 8). Twin half-edges on neighbouring faces keep their
    /// values.
    /// </summary>
    public static void SubdivideFaceGrid(GridMeshGraph graph, FaceId faceId, int ratio)
    {
        if (ratio == 1)
            return;
        
        ref var face = ref graph.GetFaceRectData(faceId);
        face.GridResolution *= ratio;

        var edges = graph.EnumerateEdgeLoops(faceId);
        while (edges.MoveNext())
        {
            ref var strip = ref graph.GetEdgeVertexStrip(edges.Current);
            strip.GridResolution *= ratio;
        }
    }
    
    /// <summary>
    /// Takes the four sides from GetFaceAsRect, given right, and treats them as top, right, bottom
    /// and left in that order. It then stores resolution, axes, centre and scale, and sets each
    /// side's strip resolution to the face resolution on that side's axis.
    /// </summary>
    public static void SetupFaceAsGrid(GridMeshGraph graph, FaceId faceId, int2 resolution, float3 up, float3 right)
    {
        ref var face = ref graph.GetFaceRectData(faceId);
        
        Span<EdgeId> edges = stackalloc EdgeId[4];
        graph.GetFaceAsRect(faceId, edges, right);

        face.EdgeTop = edges[0];
        face.EdgeRight = edges[1];
        face.EdgeBottom = edges[2];
        face.EdgeLeft = edges[3];

        face.GridResolution = resolution;
        
        face.RightDir = right;
        face.UpDir = up;

        face.RectCenter = (graph.GetNodePosition(face.EdgeTop) + graph.GetNodePosition(face.EdgeBottom)) * 0.5f;
        face.RectScale = new float2((graph.GetNodePosition(face.EdgeTop) - graph.GetNodePosition(face.EdgeRight))
            .Length(), (graph.GetNodePosition(face.EdgeTop) - graph.GetNodePosition(face.EdgeLeft)).Length());
        graph.GetEdgeVertexStrip(face.EdgeTop).GridResolution = resolution.X;
        graph.GetEdgeVertexStrip(face.EdgeBottom).GridResolution = resolution.X;
        graph.GetEdgeVertexStrip(face.EdgeLeft).GridResolution = resolution.Y;
        graph.GetEdgeVertexStrip(face.EdgeRight).GridResolution = resolution.Y;
    }

    /// <summary>
    /// Sums strip resolutions from edgeStart along the loop, up to but not including edgeEnd, so a
    /// top side split into pieces of 2 and 4 passes for X resolution 6. If edgeEnd is not in the
    /// loop, the whole loop is summed.
    /// </summary>
    private static void CheckResolutionForEdge(GridMeshGraph graph, EdgeId edgeStart, EdgeId edgeEnd, int expectedResolution)
    {
        int actualResolution = 0;
        var edges = graph.EnumerateEdgeLoops(edgeStart);
        while (edges.MoveNext())
        {
            if (edges.Current == edgeEnd)
                break;
            
            actualResolution += graph.GetEdgeVertexStrip(edges.Current).GridResolution;
        }
        
        if(actualResolution != expectedResolution)
            throw new Exception("Bad edge doesn't match grid resolution");
    }
    
    /// <summary>
    /// Face ids are taken as 0 to Faces.Count - 1. For each face, two sides per axis are checked
    /// against its resolution, and the first mismatch throws.
    /// </summary>
    public static void VerifyGraph(GridMeshGraph graph)
    {
        for (int i = 0; i < graph.Faces.Count; i++)
        {
            FaceId faceId = new FaceId(i);
            ref var face = ref graph.GetFaceRectData(faceId);
            
            CheckResolutionForEdge(graph, face.EdgeTop, face.EdgeRight, face.GridResolution.X);
            CheckResolutionForEdge(graph, face.EdgeBottom, face.EdgeLeft, face.GridResolution.X);
            
            CheckResolutionForEdge(graph, face.EdgeLeft, face.EdgeTop, face.GridResolution.Y);
            CheckResolutionForEdge(graph, face.EdgeRight, face.EdgeBottom, face.GridResolution.Y);
        }
    }
}
