/*
 * Wraps an ImGuiDebugAllocInfo pointer as a value type with IsNull and implicit conversions both
 * ways.
 */
namespace Ellatix.ImGuiApi.Internal;

public unsafe struct ImGuiDebugAllocInfoPtr : INullable
{
    private ImGuiDebugAllocInfo* _ptr;

    public ImGuiDebugAllocInfoPtr(ImGuiDebugAllocInfo* ptr)
    {
        _ptr = ptr;
    }

    /// <summary>
    /// Ptr gives back the exact address passed in; the wrapper adds no offset and makes no copy.
    /// </summary>
    public ImGuiDebugAllocInfo* Ptr => _ptr;

    public bool IsNull() => _ptr == null;

    public static implicit operator ImGuiDebugAllocInfoPtr(ImGuiDebugAllocInfo* ptr)
    {
        return new ImGuiDebugAllocInfoPtr(ptr);
    }

    public static implicit operator ImGuiDebugAllocInfo*(ImGuiDebugAllocInfoPtr wrapper)
    {
        return wrapper.Ptr;
    }
}
