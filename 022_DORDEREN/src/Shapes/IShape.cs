/*
 * Shapes hand back vertex and 16-bit signed index arrays through out parameters.
 */
using RenderCore;

namespace DORDEREN.Shapes;

public interface IShape
{
    void GetShapeData(out ColorVertex[] vertices, out short[] indices);
}
