/*
 * Six Bool8 values stored inline, indexable like a fixed-length array.
 */
using Ellatix.ImGuiApi;
using System.Runtime.CompilerServices;

namespace Ellatix.ImPlotApi.Internal.InlineArrays;

[InlineArray(6)]
public struct Bool8_6
{
    public Bool8 Items;
}
