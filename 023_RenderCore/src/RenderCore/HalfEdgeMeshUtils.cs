using Ellatix.Numerics;
using Ellatix.Render.Mesh;
using System.Runtime.CompilerServices;
using static Ellatix.Numerics.float3;

namespace RenderCore;

public static class HalfEdgeMeshUtils
{
	public static void CreateMeshFromHalfEdgeMesh(in ProcGenMesh mesh, Graph3D graph)
	{
		int initCount = mesh.VertexCount;
		if( mesh.OutIndices == null )
			throw new Exception( "Only indices supported right now" );

		var indices = mesh.OutIndices;
		// All graph node positions are appended, so a NodeId maps to buffer index initCount + id;
		// this offset must be added to every emitted index.
		mesh.OutPositions.AddRange<float3>( graph.NodePositions.AsSpan() );

		for( int i = 0, iX = (int) (graph.Faces.Count); i < iX; i++ )
		{
			FaceId faceId = new FaceId( i );

			// Skip holes
			var face = graph.GetFaceData( faceId );
			if( face.FirstEdge == EdgeId.Empty )
				continue;

			var en = graph.EnumerateEdgeLoops( faceId );
			// Start the face off with an initial shared vert
			if( !en.MoveNext() )
				continue;

			// The first node of the loop is the fan apex shared by every triangle of this face.
			int initialIndex = initCount + (int) en.CurrentNode;

			if( !en.MoveNext() )
				continue;

			// A face needs a third node before any triangle is emitted, so loops with fewer than
			// three nodes add nothing.
			int prevIndex = initCount + (int) en.CurrentNode;

			// There is no magic polygon triangulation in here to worry about - we just assume 
			// all polygons are convex (as they generally are in mesh)
			if( mesh.Indices32Bit )
			{
				while( en.MoveNext() )
				{
					int nextIndex = initCount + (int) en.CurrentNode;

					// Fan triangulation: an n-node loop yields n-2 triangles, e.g. a quad 0,1,2,3
					// gives (0,1,2) and (0,2,3). This is only correct for convex faces.
					indices.AddRange<int>( [initialIndex, prevIndex, nextIndex] );
					prevIndex = nextIndex;
				}
			}
			else if( mesh.Indices16Bit )
			{
				while( en.MoveNext() )
				{
					int nextIndex = initCount + (int) en.CurrentNode;

					// Indices are cast without a range check, so a vertex index above 65535 wraps
					// silently.
					indices.AddRange<ushort>( [(ushort) initialIndex, (ushort) prevIndex, (ushort) nextIndex] );
					prevIndex = nextIndex;
				}
			}
		}
	}

	public static void CreateCube( Graph3D graph )
	{
		Span<NodeId> nodes =
		[
			// -ve Y
			graph.CreateNodeAtPos(new float3(-1,-1,-1)),
			graph.CreateNodeAtPos(new float3(1,-1,-1)),
			graph.CreateNodeAtPos(new float3(1,-1,1)),
			graph.CreateNodeAtPos(new float3(-1,-1,1)),

			// +ve Y
			graph.CreateNodeAtPos(new float3(-1,1,-1)),
			graph.CreateNodeAtPos(new float3(1,1,-1)),
			graph.CreateNodeAtPos(new float3(1,1,1)),
			graph.CreateNodeAtPos(new float3(-1,1,1)),
		];

		// Eight slots are reserved but only six faces are created; the FaceIds are kept only in
		// this local span and are never returned.
		Span<FaceId> faces = stackalloc FaceId[8];
		EdgeId loop;

		// Each loop lists its corners so the outward side of its face sees them in the same
		// rotational order, matching the other five faces.
		loop = graph.CreateLoopFromNodes( [nodes[0], nodes[3], nodes[2], nodes[1]] );
		faces[0] = graph.CreateFaceForLoop( loop );

		loop = graph.CreateLoopFromNodes( [nodes[4], nodes[5], nodes[6], nodes[7]] );
		faces[1] = graph.CreateFaceForLoop( loop );

		loop = graph.CreateLoopFromNodes( [nodes[0], nodes[4], nodes[7], nodes[3]] );
		faces[2] = graph.CreateFaceForLoop( loop );

		loop = graph.CreateLoopFromNodes( [nodes[1], nodes[2], nodes[6], nodes[5]] );
		faces[3] = graph.CreateFaceForLoop( loop );

		loop = graph.CreateLoopFromNodes( [nodes[2], nodes[3], nodes[7], nodes[6]] );
		faces[4] = graph.CreateFaceForLoop( loop );

		loop = graph.CreateLoopFromNodes( [nodes[0], nodes[1], nodes[5], nodes[4]] );
		faces[5] = graph.CreateFaceForLoop( loop );
	}

	// 0---1
	//	\ /|\
	//	 2-|-3
	public static void CreateTetrahedron( Graph3D graph, float3 origin )
	{
		Span<NodeId> nodes =
		[
			graph.CreateNodeAtPos(origin + new float3(-1,-1,-1)),
			graph.CreateNodeAtPos(origin + new float3(1,-1,-1)),
			graph.CreateNodeAtPos(origin + new float3(0,-1,1)),
			graph.CreateNodeAtPos(origin + new float3(0,1,0))
		];

		EdgeId loop;

		// Wind CCW
		loop = graph.CreateLoopFromNodes( [nodes[0], nodes[2], nodes[1]] );
		graph.CreateFaceForLoop( loop );

		// Wind CCW
		loop = graph.CreateLoopFromNodes( [nodes[0], nodes[1], nodes[3]] );
		graph.CreateFaceForLoop( loop );

		// Wind CCW
		loop = graph.CreateLoopFromNodes( [nodes[1], nodes[2], nodes[3]] );
		graph.CreateFaceForLoop( loop );

		 // Wind CCW
		loop = graph.CreateLoopFromNodes( [nodes[2], nodes[0], nodes[3]] );
		graph.CreateFaceForLoop( loop );
	}

	// Subdivides the given face into a fan of triangles around its centre, one for each edge in the input face
	public static void SubDivideFace( Graph3D graph, FaceId faceId )
	{
		// For a quad - we want to make an X pattern within it - subdividing it into 4 new triangles
		float3 centre = GetFaceCentre( graph, faceId );
		// The centre node is created before enumeration; the loop still walks the original face
		// because its edges are not yet detached.
		NodeId centreNode = graph.CreateNodeAtPos( centre );

		var en = graph.EnumerateEdgeLoops( faceId );
		if( !en.MoveNext() )
			return;

		NodeId initial = en.CurrentNode;

		graph.EnsureConnected( initial, centreNode );
		NodeId prev = initial;

		while( en.MoveNext() )
		{
			NodeId curr = en.CurrentNode;
			graph.EnsureConnected( curr, centreNode );
			var loop = graph.CreateLoopFromNodes( [prev, curr, centreNode] );
			graph.CreateFaceForLoop( loop );
			prev = curr;
		}

		// Closes the fan with the triangle from the last node back to the first, so an n-node face
		// becomes n triangles.
		EdgeId finalLoop = graph.CreateLoopFromNodes( [prev, initial, centreNode] );
		graph.CreateFaceForLoop( finalLoop );
		// Clearing FirstEdge marks the original face as a hole so CreateMeshFromHalfEdgeMesh skips
		// it instead of drawing it over the fan.
		graph.GetFaceData( faceId ).FirstEdge = EdgeId.Empty;
	}

	public static EdgeId GetNextEdgeWithDifferentDirection( this Graph3D graph, EdgeId startEdge )
	{
		float3 startEdgePosition = graph.GetNodePosition(startEdge);
		float3 startEdgeNextPosition = graph.GetNodePosition( graph.GetNextEdge( startEdge ) );
		float3 startDir = Normalize( startEdgeNextPosition - startEdgePosition );

		var edges = graph.EnumerateEdgeLoops( startEdge );
		edges.MoveNext();

		EdgeId lastEdge = edges.Current;

		while( edges.MoveNext() )
		{
			float3 nodePos = graph.GetNodePosition( edges.Current );
			float3 nextDir = Normalize( nodePos - startEdgePosition );

			// Directions are compared against the vector from the start node, so collinear split
			// points along one straight side are passed over; a dot within a small tolerance of 1
			// counts as the same direction.
			if( Dot( startDir, nextDir ) < 1.0f - 0.00001f )
			{
				return lastEdge;
			}

			lastEdge = edges.Current;
		}

		// Reached when every node of the loop lies along the starting direction, for example a
		// degenerate face.
		throw new Exception( "No edge found with different direction" );
	}

	/// <summary>
	/// Splits the strip of edges with new edges - returning the new nodes generated
	/// </summary>
	public static void SubDivideEdgeStrip( Graph3D graph, EdgeId edgeStart, EdgeId edgeEnd, int resolution, List<NodeId> outNodes )
	{
		// If there is no subdivision required just return
		if( resolution <= 1 )
			return;

		float length =  (graph.GetNodePosition(edgeStart) - graph.GetNodePosition(edgeEnd)).Length();
		// Example: ends 3 units apart at resolution 3 give a step of 1, placing new nodes every
		// unit along the strip.
		float stepLength = length / resolution;

		float accumulated = 0.0f;

		EdgeId next;
		for( EdgeId edge = edgeStart; edge != edgeEnd; edge = next )
		{
			var pos = graph.GetNodePosition( edge );
			var dir = graph.GetEdgeDirection( edge );
			float dirLength = dir.Length();
			var dirNorm = dir / dirLength;

			// Only a node that lands on a step boundary is recorded, so the start node is always
			// included and later original nodes only when they fall on the spacing.
			if( float.Abs(accumulated) < 0.00001f )
			{
				outNodes.Add( graph.GetEdgeData( edge ).Node );
				accumulated = 0.0f;
			}

			float step = accumulated > 0.0f ? accumulated : stepLength;

			while( step < dirLength - 0.00001f )
			{
				outNodes.Add( graph.SplitEdgeAtPos( edge, (pos + dirNorm * step) ) );
				// After a split the current edge ends at the new node, so advancing moves onto the
				// remaining piece of the same original edge.
				edge = graph.GetNextEdge( edge );
				step += stepLength;
			}

			// Carries the overshoot past this edge's end into the next edge, so spacing stays even
			// across edge boundaries.
			accumulated = step - dirLength;

			next = graph.GetNextEdge( edge );
		}
	}

	public static void GetFaceAsRect( this Graph3D graph, FaceId faceId, Span<EdgeId> outEdges, float3 right )
	{
		if( (int) faceId == (int) EdgeId.Empty || outEdges.Length < 4 )
			throw new IndexOutOfRangeException();

		// Find the first edge with a different direction
		EdgeId edge = graph.GetNextEdgeWithDifferentDirection( graph.GetFaceData( faceId ).FirstEdge );
		// The limit of 100 stops an endless walk when no side has a positive component along
		// right.
		for( int j = 0; j < 100; j++ )
		{
			var edgeDirection = graph.GetEdgeDirection( edge );
			edgeDirection = Normalize( edgeDirection );
			if( Dot( right, edgeDirection ) >= 0.0001f )
			{
				break;
			}
			edge = graph.GetNextEdgeWithDifferentDirection( edge );
		}

		// Starting from that edge - collect an ordered list of edges using next edge with different direction
		// This helps to deal with very weird topology produced by the marching cubes algorithm
		// making getting the transformation of the face straightforward for weird faces
		for( int i = 0; i < 4; i++ )
		{
			outEdges[i] = edge;
			edge = graph.GetNextEdgeWithDifferentDirection( edge );
		}
	}

	public static float3 GetFaceCentre( Graph3D graph, FaceId faceId )
	{
		float3 centre = float3.Zero;
		var en = graph.EnumerateEdgeLoops( faceId );
		int count = 0;
		while( en.MoveNext() )
		{
			++count;
			var pos = graph.NodePositions[(int) en.CurrentNode];
			centre += pos;
		}

		// An empty loop gives count 0 and the division yields non-finite components.
		return centre / count;
	}

	public static float3 GetFaceNormal( Graph3D graph, FaceId faceId )
	{
		float3 normal = float3.Zero;
		Span<float3> positions = stackalloc float3[3];
		var en = graph.EnumerateEdgeLoops( faceId );
		int count = 0;
		while( en.MoveNext() )
		{
			var pos = graph.NodePositions[(int) en.CurrentNode];
			positions[count++] = pos;
			if( count == positions.Length )
			{
				normal = float3.Cross( positions[0] - positions[1], positions[2] - positions[1] );
				if( normal.LengthSquared() > 0.0f )
				{
					break;
				}
				// A collinear triple gives a zero cross product; the slot for the third point is
				// dropped so the next node replaces it while the first two are kept.
				count--;
			}
		}

		return float3.NormalizeOrZero( normal );
	}

	public static void GetFaceTransform( Graph3D graph, FaceId faceId, out float3 normal, out float3 right, out float3 up )
	{
		normal = GetFaceNormal( graph, faceId );

		right = Cross( normal, float3.UnitY );

		// When the normal is nearly parallel to the Y axis the cross product with Y vanishes, so
		// the X axis is used instead.
		if( right.LengthSquared() < 0.0001f )
			right = Cross( normal, float3.UnitX );

		right = Normalize( right );

		up = Cross( normal, right );
		up = Normalize( up );
	}
}
