/*
 * Reports whether the wrapped ImGuiListClipperRange pointer is null by comparing its address with
 * zero.
 */
namespace Ellatix.ImGuiApi.Internal;

public partial struct ImGuiListClipperRangePtr : INullable
{
    public unsafe bool IsNull() => (nint)Ptr == 0;
}
