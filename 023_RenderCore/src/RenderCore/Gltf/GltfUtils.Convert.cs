using System.Numerics;
using System.Runtime.InteropServices;
using Ellatix.Collections;

namespace RenderCore.Gltf;

public static partial class GltfUtils
{
    /// <summary>
    /// Appends accessor values of one integer type as another, value by value; whole elements of
    /// the buffer's stride must come out (four joint indices fill one int4).
    /// </summary>
    private static void ConvertThenAdd<TFrom, TTo>(ReadOnlySpan<byte> source, NativeStrideList outBuffer)
        where TFrom : unmanaged, INumberBase<TFrom>
        where TTo : unmanaged, INumberBase<TTo>
    {
        var values = MemoryMarshal.Cast<byte, TFrom>(source);
        var converted = new TTo[values.Length];
        for (int i = 0; i < values.Length; i++)
        {
            converted[i] = TTo.CreateTruncating(values[i]);
        }

        outBuffer.AddRange<TTo>(converted);
    }
}
