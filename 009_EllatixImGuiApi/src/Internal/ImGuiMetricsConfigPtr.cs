/*
 * Treats a wrapped ImGuiMetricsConfig pointer as null when its address is zero.
 */
using System.Runtime.CompilerServices;

namespace Ellatix.ImGuiApi.Internal;

public partial struct ImGuiMetricsConfigPtr : INullable
{
    public unsafe bool IsNull() => (nint)Ptr == 0;
}
