/*
 * Five float4 values stored inline, indexable like a fixed array.
 */
using Ellatix.Numerics;

namespace Ellatix.ImPlotApi.Internal.InlineArrays;

[System.Runtime.CompilerServices.InlineArray(5)]
public partial struct float4_5
{
    public float4 Items;
}
