/*
 * Defines the plain structs of a half-edge graph: nodes, half-edges and faces. They link to each
 * other through id fields, each commented as four bytes.
 */
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using Ellatix.Numerics;

namespace RenderCore;

public struct GraphNode
{
    public EdgeId FirstEdge; //4bytes         
    public int EdgeCount;    //4 bytes
}

public struct HalfEdge
{
    public FaceId Face;     //4
    public EdgeId Next;     //4
    public EdgeId Prev;     //4
    public EdgeId Opposite; //4
    public NodeId Node;     //4
    public EdgeId NextInNode;   //4
}

public struct GraphFace
{
    public EdgeId FirstEdge;   //4
}
