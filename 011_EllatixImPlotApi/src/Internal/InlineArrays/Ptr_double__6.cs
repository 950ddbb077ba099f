/*
 * Six Ptr<double> values stored inline as one fixed-size buffer.
 */
using Ellatix.ImGuiApi;
using Ellatix.Pointers;
using System.Runtime.CompilerServices;

namespace Ellatix.ImPlotApi.Internal.InlineArrays;

[InlineArray(6)]
public struct Ptr_double__6
{
    public Ptr<double> Items;
}
