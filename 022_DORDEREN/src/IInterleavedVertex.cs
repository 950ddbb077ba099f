/*
 * Vertex types list their mesh attributes through a static method, so the layout is known without
 * an instance.
 */
using RenderCore;
using Ellatix.Numerics;

namespace DORDEREN;

public interface IInterleavedVertex
{
    static abstract Span<MeshAttribute> GetAttributes();
}
