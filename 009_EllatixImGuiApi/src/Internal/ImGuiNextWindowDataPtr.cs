/*
 * Reports whether the wrapped ImGuiNextWindowData pointer is null by comparing its address with
 * zero.
 */
using System.Runtime.CompilerServices;

namespace Ellatix.ImGuiApi.Internal;

public partial struct ImGuiNextWindowDataPtr : INullable
{
    public unsafe bool IsNull() => (nint)Ptr == 0;
}
