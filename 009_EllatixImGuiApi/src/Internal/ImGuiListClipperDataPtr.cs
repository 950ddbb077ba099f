/*
 * Treats a wrapped ImGuiListClipperData pointer as null when its address is zero.
 */
using System.Runtime.CompilerServices;

namespace Ellatix.ImGuiApi.Internal;

public partial struct ImGuiListClipperDataPtr : INullable
{
    public unsafe bool IsNull() => (nint)Ptr == 0;
}
