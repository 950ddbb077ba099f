/*
 * Vertex and index offsets and counts locating one mesh's range.
 */
using Ellatix;

namespace DORDEREN;

public struct MeshOffsetData
{
    public ElementCount VertexOffset;
    public ElementCount VertexCount;
    public ElementCount IndexOffset;
    public ElementCount IndexCount;
}
