/*
 * Carries an ImGuiContextHook pointer as a value, testable for null, that converts implicitly to
 * and from the raw pointer with no checks on either path.
 */
namespace Ellatix.ImGuiApi.Internal;

public unsafe struct ImGuiContextHookPtr : INullable
{
    private ImGuiContextHook* _ptr;

    public ImGuiContextHookPtr(ImGuiContextHook* ptr)
    {
        _ptr = ptr;
    }

    public ImGuiContextHook* Ptr => _ptr;

    public bool IsNull() => _ptr == null;

    public static implicit operator ImGuiContextHookPtr(ImGuiContextHook* ptr)
    {
        return new ImGuiContextHookPtr(ptr);
    }

    public static implicit operator ImGuiContextHook*(ImGuiContextHookPtr wrapper)
    {
        return wrapper.Ptr;
    }
}
