/*
 * Reports whether the wrapped ImGuiMultiSelectTempData pointer is null by comparing its address
 * with zero.
 */
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace Ellatix.ImGuiApi.Internal;

public partial struct ImGuiMultiSelectTempDataPtr : INullable
{
    public unsafe bool IsNull() => (nint)Ptr == 0;
}
