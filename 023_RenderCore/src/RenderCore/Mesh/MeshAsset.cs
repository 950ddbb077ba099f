using Ellatix.Numerics;
using Ellatix.Render.Mesh;

namespace RenderCore;

/// <summary>
/// A mesh in host memory, its vertex lists keyed by attribute, with the corners of its position
/// bounds as the source file states them.
/// </summary>
public class MeshAsset : Mesh<MeshAttribute>
{
    public double3 PositionMinimum;
    public double3 PositionMaximum;
}
