/*
 * Wraps an ImGuiBoxSelectState pointer as a value with IsNull and two-way implicit conversion to
 * the raw pointer.
 */
namespace Ellatix.ImGuiApi.Internal;

public unsafe struct ImGuiBoxSelectStatePtr : INullable
{
    private ImGuiBoxSelectState* _ptr;

    public ImGuiBoxSelectStatePtr(ImGuiBoxSelectState* ptr)
    {
        _ptr = ptr;
    }

    /// <summary>
    /// Ptr returns the stored address unchanged; reading through it while IsNull is true
    /// dereferences null.
    /// </summary>
    public ImGuiBoxSelectState* Ptr => _ptr;

    public bool IsNull() => _ptr == null;

    public static implicit operator ImGuiBoxSelectStatePtr(ImGuiBoxSelectState* ptr)
    {
        return new ImGuiBoxSelectStatePtr(ptr);
    }

    public static implicit operator ImGuiBoxSelectState*(ImGuiBoxSelectStatePtr wrapper)
    {
        return wrapper.Ptr;
    }
}
