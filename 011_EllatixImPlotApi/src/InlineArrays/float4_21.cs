/*
 * Fixed buffer of 21 float4 values stored inline, indexable like an array.
 */
using Ellatix.Numerics;

namespace Ellatix.ImPlotApi.InlineArrays;

[System.Runtime.CompilerServices.InlineArray(21)]
public partial struct float4_21
{
    public float4 Items;
}
