/*
 * Wraps an ImGuiDockContext pointer as a value that can be null-checked and converted implicitly
 * to and from the raw pointer without casts.
 */
namespace Ellatix.ImGuiApi.Internal;

public unsafe struct ImGuiDockContextPtr : INullable
{
    private ImGuiDockContext* _ptr;

    public ImGuiDockContextPtr(ImGuiDockContext* ptr)
    {
        _ptr = ptr;
    }

    public ImGuiDockContext* Ptr => _ptr;

    public bool IsNull() => _ptr == null;

    public static implicit operator ImGuiDockContextPtr(ImGuiDockContext* ptr)
    {
        return new ImGuiDockContextPtr(ptr);
    }

    public static implicit operator ImGuiDockContext*(ImGuiDockContextPtr wrapper)
    {
        return wrapper.Ptr;
    }
}
