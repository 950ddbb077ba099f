/*
 * Six ImPlotAxis values stored inline; ImPlotPlot.Axes uses this type.
 */
using Ellatix.ImGuiApi;
using System.Runtime.CompilerServices;

namespace Ellatix.ImPlotApi.Internal.InlineArrays;

[InlineArray(6)]
public struct ImPlotAxis_6
{
    public ImPlotAxis Items;
}
