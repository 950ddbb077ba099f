/*
 * Turns a graph of rectangular grid faces into an indexed triangle mesh written into a
 * ProcGenMesh. Vertices come first: the graph's node positions, then for every face its interior
 * grid points and the subdivision points along its boundary edges, with each pair of opposite
 * half-edges getting one shared run of points. Indices come in a second pass, because they read
 * the GridOffset and edge strip offsets that the first pass stored in the graph. Each face emits
 * two triangles per interior grid cell, then stitches the outer ring of its grid to the boundary
 * points on each of its four sides, or falls back to a triangle fan when the grid is too coarse.
 * Each index is written as ushort or int according to the mesh's Indices16Bit flag.
 */
using System.Runtime.CompilerServices;
using Ellatix.Collections;
using Ellatix.Numerics;
using Ellatix.Render.Mesh;

namespace RenderCore;

public static class HalfEdgeGridMeshUtils
{
    /// <summary>
    /// Throws if OutIndices is not set, before anything is appended. All faces get their vertices
    /// before any face gets indices, since stitching one face may read edge points created by a
    /// neighbouring face.
    /// </summary>
    public static void CreateMeshFromGridMeshGraph(in ProcGenMesh mesh, GridMeshGraph graph)
    {
        GridMeshGraphUtils.VerifyGraph(graph);
        var baseVertex = mesh.VertexCount; //REplace with a number to join it after others, or 0 to use it as the first mesh
        
        if (mesh.OutIndices is not {} indices)
            throw new Exception("Only indices supported right now");

        //Output corner vertices
        mesh.OutPositions.AddRange(graph.NodePositions.AsSpan());
        // Node i maps to vertex baseVertex + i, the position just appended for it; with 10
        // vertices already in the mesh, node 0 becomes vertex 10. Setting Count to the position
        // count keeps the two lists aligned.
        var nodeIndices = graph.NodeIndices;
        nodeIndices.Count = graph.NodePositions.Count;
        for (var nodeIt = 0; nodeIt < nodeIndices.Count; nodeIt++)
        {
            var vertexIndex = baseVertex + nodeIt;
            nodeIndices[nodeIt] = vertexIndex;
        }

        //Create grid vertices
        for (var faceIt = 0; faceIt < graph.Faces.Count; faceIt++)
        {
            var face = new FaceId(faceIt);
            CreateVerticesForGridFace(mesh, graph, face);
        }
        
        
        //Create grid indices
        using var tempBuffer = new NativeList<int>(256);
        // One buffer is shared by all faces; each stitching call clears it before filling it.
        for (var faceIt = 0; faceIt < graph.Faces.Count; faceIt++)
        {
            var face = new FaceId(faceIt);
            CreateIndicesForGridFace(mesh, graph, face, tempBuffer);
        }
    }



    /// <summary>
    /// Appends the interior points of the face's grid row by row, records where they start, then
    /// creates the boundary points of its four sides. For GridResolution (4,3) it adds 3 × 2 = 6
    /// interior points, leaving out the first and last row and column.
    /// </summary>
    private static void CreateVerticesForGridFace(in ProcGenMesh mesh, GridMeshGraph graph, FaceId faceId)
    {
        // Faces without an edge loop produce no vertices.
        if (graph.GetFaceData(faceId).FirstEdge == EdgeId.Empty)
            return;
        
        // Taken by ref so the GridOffset written below stays in the graph for the index pass.
        ref var face = ref graph.GetFaceRectData(faceId);

        // The local named right holds the face's UpDir and up holds RightDir; x steps move along
        // up by RectScale.X, y steps along right by RectScale.Y.
        var halfSize = face.RectCenter;
        var right = face.UpDir;
        var up = face.RightDir; 


        var resolution = face.GridResolution;
        var halfRect = face.RectScale * 0.5f;
        
        // Corner of the rectangle: the center minus half the scale along each axis. Grid point (x,
        // y) lies at this corner plus x and y steps.
        var ur = halfSize - up * halfRect.X - right * halfRect.Y;
        // Cell size per axis; RectScale.X of 2 at resolution 4 gives a step of 0.5.
        var step = new float2(face.RectScale.X / resolution.X, face.RectScale.Y / resolution.Y);

        var baseVertex = mesh.VertexCount;
        
        for (var y = 1; y < resolution.Y; y++)
        {
            var vRight = ur + right * y * step.Y;
            for (var x = 1; x < resolution.X; x++)
            {
                var vUp = vRight + up * x * step.X;
                
                mesh.OutPositions.Add(vUp);
            }
        }
        
        // Interior point (x, y), counted from 0, is vertex GridOffset + y * (GridResolution.X - 1)
        // + x.
        face.GridOffset = baseVertex;
        
        // Each call walks the loop from one side's first edge up to the next side's first edge, so
        // the four calls cover the whole loop once.
        CreateVerticesForGridEdges(mesh, graph, face.EdgeTop, face.EdgeRight);
        CreateVerticesForGridEdges(mesh, graph, face.EdgeRight, face.EdgeBottom);
        CreateVerticesForGridEdges(mesh, graph, face.EdgeBottom, face.EdgeLeft);
        CreateVerticesForGridEdges(mesh, graph, face.EdgeLeft, face.EdgeTop);

    }

    /// <summary>
    /// Gives each edge from edgeStart up to, but not including, edgeEnd a strip of points between
    /// its nodes, unless the opposite half-edge owns them.
    /// </summary>
    private static void CreateVerticesForGridEdges(in ProcGenMesh mesh, GridMeshGraph graph, EdgeId edgeStart, EdgeId edgeEnd)
    {
        //create edge vertices
        var enumerator = graph.EnumerateEdgeLoops(edgeStart);
        while (enumerator.MoveNext())
        {
            var edge = enumerator.Current;
            if (edge == edgeEnd)
                break;
            
            ref var stripData = ref graph.GetEdgeVertexStrip(edge);
            var opposite = graph.GetEdgeVertexStrip(graph.GetOppositeEdge(edge));
                
            // The shared points belong to the twin with the higher resolution. On a tie, the twin
            // visited first creates them, and the other then sees Count > 0 and skips.
            // GetCorrectVertexStrip applies the same test when reading.
            if(opposite.GridResolution > stripData.GridResolution || opposite.Count > 0)
                continue;
            
            var resolution = stripData.GridResolution;
            var baseVertex = mesh.VertexCount;
            var position = graph.GetNodePosition(edge);
            
            var dir = graph.GetEdgeDirection(edge);
            var d = dir.Length();
            var normalized = dir / d;
            
            // GridResolution - 1 points split the edge into equal parts; length 2 at resolution 4
            // gives points at 0.5, 1 and 1.5 from the edge's node.
            var step = d / resolution;
            for (var i = 1; i < resolution; i++)
                mesh.OutPositions.Add(position + normalized*(i*step));
            
            // Offset, Count and Stride record where the points sit in the vertex list, for the
            // index pass.
            stripData.Offset = baseVertex;
            stripData.Count = resolution - 1;
            stripData.Stride = 1;
        }
    }
    
    private static void CreateIndicesForGridFace(in ProcGenMesh mesh, GridMeshGraph graph, FaceId faceId, NativeList<int> tempBuffer)
    {
        var indices = mesh.OutIndices ?? throw new Exception("Need indices");
        var is16Bit = mesh.Indices16Bit;
        var face = graph.GetFaceRectData(faceId);
        
        //Edge case handling when there are not enough grid cells to create them interanlly, just create a triangle fan instead
        if (face.GridResolution.X <= 1 || face.GridResolution.Y <= 1)
        {
            // A resolution of 1 or less on either axis leaves no interior points, so the face is
            // filled from its boundary points alone.
            CreateTriangleFanForGridFace(indices, graph, is16Bit, faceId);
            return;
        }

        const bool cell0IsFlipped = true;

        // With cell0IsFlipped true, the offsets resolve to bottomLeft = cell0 + 1, topLeft =
        // cell0, topRight = cell0 + tileSizeX + 1 and bottomRight = cell0 + tileSizeX. tileSizeX
        // is the width of one row of interior points.
        var tileSizeX = face.GridResolution.X - 1;
        var rightBottomOffset = cell0IsFlipped ? 1 : 0;
        var rightTopOffset = 1 - rightBottomOffset;
        var topRightOffset = tileSizeX + rightBottomOffset;
        var bottomRightOffset = tileSizeX + 1 - rightBottomOffset;

        var baseVertex = face.GridOffset;
        if (is16Bit)
        {
            for (var y = 0; y < face.GridResolution.Y - 2; y++)
            {
                for (var x = 0; x < face.GridResolution.X - 2; x++)
                {
                    // The (X-1)×(Y-1) interior points form (X-2)×(Y-2) cells. For resolution (4,3)
                    // and GridOffset 20, tileSizeX is 3, and cell (0,0) gives triangles (21, 20,
                    // 23) and (21, 23, 24).
                    var cell0 = baseVertex + y * tileSizeX + x;

                    //Calculate the global 32/16 bit indices for the quad
                    var bottomLeft = (ushort)(cell0 + rightBottomOffset);
                    var topLeft = (ushort)(cell0 + rightTopOffset);
                    var topRight = (ushort)(cell0 + topRightOffset);
                    var bottomRight = (ushort)(cell0 + bottomRightOffset);

                    //Create 2 triangles for a quad
                    //Triangle 1
                    indices.Add(bottomLeft);
                    indices.Add(topLeft);
                    indices.Add(bottomRight);

                    //Triangle 2
                    indices.Add(bottomLeft);
                    indices.Add(bottomRight);
                    indices.Add(topRight);
                }
            }
        }
        else
        {
            // Same cell loop as above, writing int indices.
            for (var y = 0; y < face.GridResolution.Y - 2; y++)
            {
                for (var x = 0; x < face.GridResolution.X - 2; x++)
                {
                    var cell0 = baseVertex + y * tileSizeX + x;

                    //Calculate the global 32 bit indices for the quad

                    var bottomLeft = cell0 + rightBottomOffset;
                    var topLeft = cell0 + rightTopOffset;
                    var topRight = cell0 + topRightOffset;
                    var bottomRight = cell0 + bottomRightOffset;

                    //Create 2 triangles for a quad
                    //Triangle 1
                    indices.Add(bottomLeft);
                    indices.Add(topLeft);
                    indices.Add(bottomRight);

                    //Triangle 2
                    indices.Add(bottomLeft);
                    indices.Add(bottomRight);
                    indices.Add(topRight);
                }
            }
        }


        //Connect the grid to 4 edges
        var strip = face.GetStrip(new int2(face.GridResolution.X - 2, 0), new int2(-1,0)); 
        // The four strips go round the outer ring of interior points: bottom from the last column
        // back to column 0, left up column 0, top along the last row, and right down the last
        // column. Each end coordinate lies one step past the last interior index on that side.
        ConnectGridToEdge(indices, is16Bit, graph, face.EdgeBottom, face.EdgeLeft, strip, tempBuffer);
        
        strip = face.GetStrip(new int2(0, 0), new int2(0, face.GridResolution.Y - 1));
        ConnectGridToEdge(indices, is16Bit, graph, face.EdgeLeft, face.EdgeTop, strip, tempBuffer);
        
        strip = face.GetStrip(new int2(0, face.GridResolution.Y-2), new int2(face.GridResolution.X - 1, face.GridResolution.Y - 2));
        ConnectGridToEdge(indices, is16Bit, graph, face.EdgeTop, face.EdgeRight, strip, tempBuffer);
        
        strip = face.GetStrip(new int2(face.GridResolution.X - 2, face.GridResolution.Y - 2), new int2(face.GridResolution.X - 2, -1));
        ConnectGridToEdge(indices, is16Bit, graph, face.EdgeRight, face.EdgeBottom, strip, tempBuffer);
        
        
    }

    /// <summary>
    /// Returns the strip holding this edge's actual points, oriented along this edge. If this edge
    /// owns them, ratio is 1. Otherwise the opposite strip is reversed, because the twin runs the
    /// other way, and ratio is opposite cells per own cell: opposite 6 over own 2 gives 3.
    /// </summary>
    private static GridMeshGraph.VertexStrip GetCorrectVertexStrip(this GridMeshGraph graph, EdgeId edgeId, out int ratio)
    {
        var ownStrip = graph.GetEdgeVertexStrip(edgeId);
        var opposite = graph.GetEdgeVertexStrip(graph.GetOppositeEdge(edgeId));

        if (ownStrip.GridResolution >= opposite.GridResolution && opposite.Count == 0) //If own edge has at least as much resolution and opposite edge has no vertices
        {
            ratio = 1;
            return ownStrip;
        }
        
        ratio = opposite.GridResolution / int.Max(1, ownStrip.GridResolution);
        return opposite.Reverse();
    }
    
    /// <summary>
    /// Fans every triangle from the first node's vertex. For each later node it adds (first,
    /// previous, node), then one triangle per point on the strip of the edge leaving that node.
    /// </summary>
    private static void CreateTriangleFanForGridFace(NativeStrideList indices, GridMeshGraph graph, bool is16Bit, FaceId faceId)
    {
        var enumerator = graph.EnumerateEdgeLoops(faceId);
        enumerator.MoveNext();


        var first = graph.GetNodeVertex(enumerator.CurrentNode);
        var last = first;
        while (enumerator.MoveNext())
        {
            var next = graph.GetNodeVertex(enumerator.CurrentNode);
            if (is16Bit)
                indices.AddRange([(ushort)first, (ushort)last, (ushort)next]);
            else
                indices.AddRange([first, last, next]);
            last = next;

            var strip = GetCorrectVertexStrip(graph, enumerator.Current, out var ratio);

            if (is16Bit)
            {
                for (var i = 0; i < strip.Count; i++)
                {
                    next = strip.GetOffset(i);
                    indices.AddRange([(ushort)first, (ushort)last, (ushort)next]);
                    last = next;
                }
            }
            else
            {
                for (var i = 0; i < strip.Count; i++)
                {
                    next = strip.GetOffset(i);
                    indices.AddRange([first, last, next]);
                    last = next;
                }
            }
        }
    }

    /// <summary>
    /// Zips the boundary points in tempBuffer to the grid points in gridStrip. Boundary point i
    /// maps to grid index i / each, clamped to the last one. Each boundary step gives one triangle
    /// to a grid point, plus a second when the grid index advances. For 5 boundary points and 2
    /// grid points, each is 2, giving (b0,b1,g0), (b1,b2,g0), (g0,b2,g1), (b2,b3,g1), then the
    /// closing (g1,b3,b4).
    /// </summary>
    private static void ConnectStripWithBuffer(NativeStrideList indices, bool is16Bit, in GridMeshGraph.VertexStrip gridStrip, NativeList<int> tempBuffer)
    {
        var each = int.Max(1, (int)(tempBuffer.Count / gridStrip.Count));
        var maxEachIndex = gridStrip.Count - 1;

        var span = tempBuffer.AsSpan();

        if (is16Bit)
        {
            // The loop stops before the last boundary point; that final step is closed below with
            // the last grid point.
            for (var i = 1; i < span.Length - 1; i++)
            {
                var previous = span[i - 1]; //Vertex on graph boundary
                var current = span[i]; //Vertex on graph boundary

                var strip0 = gridStrip.GetOffset(int.Min((i-1) / each, maxEachIndex));
                var strip1 = gridStrip.GetOffset(int.Min(i / each, maxEachIndex));

                indices.Add((ushort)previous);
                indices.Add((ushort)current);
                indices.Add((ushort)strip0);

                if (strip0 != strip1)
                {
                    indices.Add((ushort)strip0);
                    indices.Add((ushort)current);
                    indices.Add((ushort)strip1);
                }
            }

            // Closing triangle from the last grid point to the last two boundary points.
            indices.Add((ushort)gridStrip.GetOffset(maxEachIndex));
            indices.Add((ushort)span[^2]);
            indices.Add((ushort)span[^1]);
        }
        else
        {
            // Same as above with int indices.
            for (var i = 1; i < span.Length - 1; i++)
            {
                var previous = span[i - 1]; //Vertex on graph boundary
                var current = span[i]; //Vertex on graph boundary

                var strip0 = gridStrip.GetOffset(int.Min((i - 1) / each, maxEachIndex));
                var strip1 = gridStrip.GetOffset(int.Min(i / each, maxEachIndex));

                indices.Add(previous);
                indices.Add(current);
                indices.Add(strip0);

                if (strip0 != strip1)
                {
                    indices.Add(strip0);
                    indices.Add(current);
                    indices.Add(strip1);
                }
            }

            indices.Add(gridStrip.GetOffset(maxEachIndex));
            indices.Add(span[^2]);
            indices.Add(span[^1]);
        }
        
        
    }
    
    /// <summary>
    /// Stitches a whole side in one run. It collects each edge's start vertex and strip points from
    /// edgeStart up to edgeEnd, adds the closing corner, and connects the result to gridStrip.
    /// </summary>
    private static void ConnectGridToEdgeWithTempBuffer(NativeStrideList indices, bool is16Bit, GridMeshGraph graph, EdgeId edgeStart, EdgeId edgeEnd, GridMeshGraph.VertexStrip gridStrip, NativeList<int> tempBuffer)
    {
        tempBuffer.Clear();
        
        var enumerator = graph.EnumerateEdgeLoops(edgeStart);
        while (enumerator.MoveNext())
        {
            var edge = enumerator.Current;
            if (edge == edgeEnd)
            {
                break;
            }
        
            var vertex = graph.GetNodeVertex(enumerator.CurrentNode);
            tempBuffer.Add(vertex);

            var strip = graph.GetCorrectVertexStrip(edge, out var ratio);
            for (var i = 0; i < strip.Count; i++)
            {
                vertex = strip.GetOffset(i);
                tempBuffer.Add(vertex);
            }
        }
        
        // The node of edgeEnd, the first edge of the next side, ends the run at the shared corner.
        var lastEdge = graph.GetEdgeData(edgeEnd);
        var last = graph.GetNodeVertex(lastEdge.Node);
        tempBuffer.Add(last);

        // The buffer always holds at least that corner; stitching needs two or more points.
        if ((uint)tempBuffer.Count > 1)
            ConnectStripWithBuffer(indices, is16Bit, gridStrip, tempBuffer);
        
    }
    
    /// <summary>
    /// Stitches a side edge by edge. Each edge's run (its start node, its points and the next
    /// edge's node) goes to its own piece of gridStrip, sized by the edge's GridResolution.
    /// </summary>
    private static void ConnectGridToEdgeComplex(NativeStrideList indices, bool is16Bit, GridMeshGraph graph, EdgeId edgeStart, EdgeId edgeEnd, GridMeshGraph.VertexStrip gridStrip, NativeList<int> tempBuffer)
    {
        var offsetOnGrid = 0;
        var enumerator = graph.EnumerateEdgeLoops(edgeStart);
        while (enumerator.MoveNext())
        {
            var edge = enumerator.Current;
            if (edge == edgeEnd)
                return;

            tempBuffer.Clear();
            var sizeOnGrid = graph.GetEdgeVertexStrip(edge).GridResolution;

            var vertex = graph.GetNodeVertex(enumerator.CurrentNode);
            tempBuffer.Add(vertex);
        
            var strip = graph.GetCorrectVertexStrip(edge, out var ratio);
            for (var i = 0; i < strip.Count; i++)
            {
                vertex = strip.GetOffset(i);
                tempBuffer.Add(vertex);
            }
        

            // The next edge's node closes this edge's run.
            var lastEdge = graph.GetEdgeData(graph.GetNextEdge(edge));
            var last = graph.GetNodeVertex(lastEdge.Node);
            tempBuffer.Add(last);
        
            
            if((uint)tempBuffer.Count > 1)
                ConnectStripWithBuffer(indices, is16Bit, gridStrip.SubStrip(offsetOnGrid, sizeOnGrid), tempBuffer);

            // After the first edge the offset is pulled back by one, so each later piece starts at
            // the last grid point of the piece before it. Resolutions 3, 2 and 3 give pieces
            // starting at 0, 2 and 4.
            if (edge == edgeStart)
            {
                offsetOnGrid-= 1;
            }
            else
            {
                // If we are at the edge end we don't want to put the last fragment down cuz we put them for both sides
                if (graph.GetNextEdge(edge) != edgeEnd)
                {
                    //Connect edge blocks
                    if (is16Bit)
                    {
                        // A triangle from this run's end corner to the next two grid points
                        // bridges to the next piece. It is not emitted for the first edge or for
                        // the edge just before edgeEnd.
                        indices.AddRange([(ushort)tempBuffer[^1], (ushort)gridStrip.GetOffset(offsetOnGrid + sizeOnGrid), (ushort)gridStrip.GetOffset(offsetOnGrid + sizeOnGrid - 1)]);
                    }
                    else
                    {
                        indices.AddRange([tempBuffer[^1], gridStrip.GetOffset(offsetOnGrid + sizeOnGrid), gridStrip.GetOffset(offsetOnGrid + sizeOnGrid - 1)]);
                    }
                }
            }

            offsetOnGrid += sizeOnGrid;
        }
    }

    /// <summary>
    /// Chooses how to stitch one side. Each edge's ratio is opposite resolution over own resolution
    /// when the opposite is finer, otherwise 1. If every edge on the side has the same ratio, the
    /// side is stitched as one run; otherwise it is stitched edge by edge.
    /// </summary>
    private static void ConnectGridToEdge(NativeStrideList indices, bool is16Bit, GridMeshGraph graph, EdgeId edgeStart, EdgeId edgeEnd, in GridMeshGraph.VertexStrip gridStrip, NativeList<int> tempBuffer)
    {
        var enumerator = graph.EnumerateEdgeLoops(edgeStart);

        int? commonRatio = null;

        var different = false;
        var count = 0;
        while (enumerator.MoveNext())
        {
            if(enumerator.Current == edgeEnd)
                break;
            
            //Check for the same strip sizes to optimize generated mesh indices
            var ratio = 1;
            var ownStrip = graph.GetEdgeVertexStrip(enumerator.Current);
            var opposite = graph.GetEdgeVertexStrip(graph.GetOppositeEdge(enumerator.Current));
            if (opposite.GridResolution > ownStrip.GridResolution)
                ratio = opposite.GridResolution / ownStrip.GridResolution;

            if (commonRatio is null)
            {
                commonRatio = ratio;
            }
            else if(commonRatio != ratio)
            {
                different = true;
            }
            
            count++;
        }

        if(!different)
            ConnectGridToEdgeWithTempBuffer(indices, is16Bit, graph, edgeStart, edgeEnd, gridStrip, tempBuffer);
        else
            ConnectGridToEdgeComplex(indices, is16Bit, graph, edgeStart, edgeEnd, gridStrip, tempBuffer);
    }
}
