/*
 * Locates one mesh inside shared buffers for indexed drawing; a zero or negative index count marks
 * it invalid.
 */
using System.Diagnostics.CodeAnalysis;
using Ellatix.Numerics;
using Ellatix.VulkanApi;

namespace DORDEREN.Rendering.Particles;

public readonly struct MeshDrawInfo(int firstIndex, int vertexOffset, int indexCount)
{
    public readonly int FirstIndex = firstIndex;
    public readonly int VertexOffset = vertexOffset;
    public readonly int IndexCount = indexCount;
    public bool IsValid => IndexCount > 0;
}
