using System.Numerics;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;

namespace DORDEREN.Shapes;

/// <summary>
/// Represents a geometric shape that can be rendered.
/// </summary>
public abstract class Shape : IShape
{
    /// <inheritdoc />
    public abstract void GetShapeData(out RenderCore.ColorVertex[] vertices, out short[] indices);
}
