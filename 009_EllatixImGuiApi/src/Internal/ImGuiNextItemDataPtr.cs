/*
 * Treats a wrapped ImGuiNextItemData pointer as null when its address is zero.
 */
using System.Runtime.CompilerServices;

namespace Ellatix.ImGuiApi.Internal;

public partial struct ImGuiNextItemDataPtr : INullable
{
    public unsafe bool IsNull() => (nint)Ptr == 0;
}
