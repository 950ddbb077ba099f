using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace Ellatix.GltfApi;

public static partial class GltfLoaderExtensions
{
    /// <summary> Swaps the floats at two byte offsets in every element of the buffer. </summary>
    static unsafe void SwapComponents(ReadOnlySpan<byte> buffer, int elementByteStride, int offA, int offB)
    {
        fixed (byte* pBase = &MemoryMarshal.GetReference(buffer))
        {
            var end = pBase + buffer.Length;
            for (var p = pBase; p < end; p += elementByteStride)
                (*(float*)(p + offA), *(float*)(p + offB)) = (*(float*)(p + offB), *(float*)(p + offA));
        }
    }

    /// <summary> Swaps matrix float component pairs (byte offsets, two by two) within a single float4x4. </summary>
    static unsafe float4x4 SwapMatrixElements(float4x4 m, ReadOnlySpan<int> swapPairs)
    {
        byte* raw = (byte*)&m;
        for (var i = 0; i < swapPairs.Length; i += 2)
            (*(float*)(raw + swapPairs[i]), *(float*)(raw + swapPairs[i + 1])) = (*(float*)(raw + swapPairs[i + 1]), *(float*)(raw + swapPairs[i]));
        return m;
    }
}
