using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Internal;
using Ellatix.Numerics;
using Ellatix.Pointers;
using static Ellatix.ImPlotApi.ImPlot;

namespace Ellatix.ImPlotApi;

public abstract partial class ImPlot
{
    public partial class PInvoke
    {
    }
}
