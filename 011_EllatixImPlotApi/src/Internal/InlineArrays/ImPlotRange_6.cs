/*
 * Six ImPlotRange values held inline, accessed by index 0 through 5.
 */
using Ellatix.ImGuiApi;
using System.Runtime.CompilerServices;

namespace Ellatix.ImPlotApi.Internal.InlineArrays;

[InlineArray(6)]
public struct ImPlotRange_6
{
    public ImPlotRange Items;
}
