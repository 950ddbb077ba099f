/*
 * Treats a wrapped ImGuiLocEntry pointer as null when its address is zero.
 */
using System.Runtime.CompilerServices;
using Ellatix.Pointers;

namespace Ellatix.ImGuiApi.Internal;

public partial struct ImGuiLocEntryPtr : INullable
{
    public unsafe bool IsNull() => (nint)Ptr == 0;
}
