/*
 * Wraps an ImGuiDockNode pointer with a null test and implicit conversions both ways; dock nodes
 * hold it to link to one another without embedding.
 */
namespace Ellatix.ImGuiApi.Internal;

public unsafe struct ImGuiDockNodePtr : INullable
{
    private ImGuiDockNode* _ptr;

    public ImGuiDockNodePtr(ImGuiDockNode* ptr)
    {
        _ptr = ptr;
    }

    public ImGuiDockNode* Ptr => _ptr;

    public bool IsNull() => _ptr == null;

    public static implicit operator ImGuiDockNodePtr(ImGuiDockNode* ptr)
    {
        return new ImGuiDockNodePtr(ptr);
    }

    public static implicit operator ImGuiDockNode*(ImGuiDockNodePtr wrapper)
    {
        return wrapper.Ptr;
    }
}
