/*
 * Builds a unit sphere as rings of white vertices from the top pole (y = 1) down to the bottom
 * one, then splits each cell between neighbouring rings into two triangles.
 */
using System;
using System.Diagnostics;
using Ellatix.Numerics;

namespace DORDEREN.Shapes;

public class Sphere(int inSlices, int inStacks) : Shape
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int _slices = inSlices;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int _stacks = inStacks;

    public override void GetShapeData(out RenderCore.ColorVertex[] vertices, out short[] indices)
    {
        // Each ring repeats its first vertex at u = 2π, and the poles are full rings of coincident
        // points, so 4 slices and 2 stacks give 5 * 3 = 15 vertices.
        vertices = new RenderCore.ColorVertex[(_slices + 1) * (_stacks + 1)];

        var vStep = MathF.PI / _stacks;
        var uStep = MathF.PI * 2 / _slices;

        var index = 0;

        for (var i = 0; i <= _stacks; i++)
        {
            var v = i * vStep;

            for (var j = 0; j <= _slices; j++)
            {
                var u = j * uStep;

                var x = MathF.Sin(v) * MathF.Cos(u);
                var y = MathF.Cos(v);
                var z = MathF.Sin(v) * MathF.Sin(u);

                var position = new float3(x, y, z);
                vertices[index++] = new RenderCore.ColorVertex(position, Color.White);
            }
        }

        indices = new short[_slices * _stacks * 6];
        var indexOffset = 0;

        for (var i = 0; i < _stacks; i++)
        {
            for (var j = 0; j < _slices; j++)
            {
                // Ring i starts at i * (slices + 1): with 4 slices, cell i = 1, j = 2 joins 7 and
                // 8 with 12 and 13 on the next ring down.
                var index0 = (short)(i * (_slices + 1) + j);
                var index1 = (short)(index0 + _slices + 1);

                indices[indexOffset++] = index0;
                indices[indexOffset++] = (short)(index1 + 1);
                indices[indexOffset++] = index1;
                indices[indexOffset++] = index0;
                indices[indexOffset++] = (short)(index0 + 1);
                indices[indexOffset++] = (short)(index1 + 1);
            }
        }
    }
}
