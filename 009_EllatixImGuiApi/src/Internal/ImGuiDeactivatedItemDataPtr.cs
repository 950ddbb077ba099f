/*
 * Wraps an ImGuiDeactivatedItemData pointer as a copyable value with a null test and implicit
 * conversions to and from the raw pointer.
 */
namespace Ellatix.ImGuiApi.Internal;

public unsafe struct ImGuiDeactivatedItemDataPtr : INullable
{
    /// <summary>
    /// Not owned: nothing here allocates or frees the struct, and
    /// default(ImGuiDeactivatedItemDataPtr) holds null.
    /// </summary>
    private ImGuiDeactivatedItemData* _ptr;

    public ImGuiDeactivatedItemDataPtr(ImGuiDeactivatedItemData* ptr)
    {
        _ptr = ptr;
    }

    public ImGuiDeactivatedItemData* Ptr => _ptr;

    public bool IsNull() => _ptr == null;

    public static implicit operator ImGuiDeactivatedItemDataPtr(ImGuiDeactivatedItemData* ptr)
    {
        return new ImGuiDeactivatedItemDataPtr(ptr);
    }

    public static implicit operator ImGuiDeactivatedItemData*(ImGuiDeactivatedItemDataPtr wrapper)
    {
        return wrapper.Ptr;
    }
}
