using System;
using System.Diagnostics;
using Ellatix.Numerics;

namespace DORDEREN.Shapes;

public class Cube : Shape
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float3 _extent;

    /// <summary>
    /// The extent is kept as given, with no checks on sign or size.
    /// </summary>
    public Cube(float3 extent)
    {
        _extent = extent;
    }

    /// <summary>
    /// The extent is the half size along each axis, as the unit sphere's radius is 1. Corner k
    /// takes +X for bit 0, +Y for bit 1 and +Z for bit 2; faces wind as the sphere's do, so that
    /// (b - a) x (c - a) points outward.
    /// </summary>
    public override void GetShapeData(out RenderCore.ColorVertex[] vertices, out short[] indices)
    {
        vertices = new RenderCore.ColorVertex[8];
        for (var k = 0; k < 8; k++)
        {
            var position = new float3(
                (k & 1) != 0 ? _extent.X : -_extent.X,
                (k & 2) != 0 ? _extent.Y : -_extent.Y,
                (k & 4) != 0 ? _extent.Z : -_extent.Z);
            vertices[k] = new RenderCore.ColorVertex(position, Color.White);
        }

        // Each face is a quad a, b, c, d split into the triangles a, b, c and a, c, d.
        ReadOnlySpan<short> quads =
        [
            1, 3, 7, 5, // +X
            0, 4, 6, 2, // -X
            2, 6, 7, 3, // +Y
            0, 1, 5, 4, // -Y
            4, 5, 7, 6, // +Z
            0, 2, 3, 1, // -Z
        ];

        indices = new short[36];
        var indexOffset = 0;
        for (var face = 0; face < 6; face++)
        {
            var q = quads.Slice(face * 4, 4);
            indices[indexOffset++] = q[0];
            indices[indexOffset++] = q[1];
            indices[indexOffset++] = q[2];
            indices[indexOffset++] = q[0];
            indices[indexOffset++] = q[2];
            indices[indexOffset++] = q[3];
        }
    }
}
