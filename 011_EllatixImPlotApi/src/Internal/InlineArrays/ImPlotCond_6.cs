/*
 * Six ImPlotCond values held inline in one struct, indexable 0–5.
 */
using Ellatix.ImGuiApi;
using System.Runtime.CompilerServices;

namespace Ellatix.ImPlotApi.Internal.InlineArrays;

[InlineArray(6)]
public struct ImPlotCond_6
{
    public ImPlotCond Items;
}
