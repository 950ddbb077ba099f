/*
 * Reports whether the wrapped ImGuiMenuColumns pointer is null by comparing its address with zero.
 */
using System.Runtime.CompilerServices;
using Ellatix.ImGuiApi.Internal.InlineArrays;

namespace Ellatix.ImGuiApi.Internal;

public partial struct ImGuiMenuColumnsPtr : INullable
{
    public unsafe bool IsNull() => (nint)Ptr == 0;
}
