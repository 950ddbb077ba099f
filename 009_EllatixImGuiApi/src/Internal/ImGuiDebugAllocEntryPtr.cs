/*
 * Holds an ImGuiDebugAllocEntry pointer with a null test and two-way implicit conversion to the
 * raw pointer.
 */
namespace Ellatix.ImGuiApi.Internal;

public unsafe struct ImGuiDebugAllocEntryPtr : INullable
{
    private ImGuiDebugAllocEntry* _ptr;

    public ImGuiDebugAllocEntryPtr(ImGuiDebugAllocEntry* ptr)
    {
        _ptr = ptr;
    }

    public ImGuiDebugAllocEntry* Ptr => _ptr;

    public bool IsNull() => _ptr == null;

    public static implicit operator ImGuiDebugAllocEntryPtr(ImGuiDebugAllocEntry* ptr)
    {
        return new ImGuiDebugAllocEntryPtr(ptr);
    }

    /// <summary>
    /// Returns the stored address as is, including null, so callers check IsNull before
    /// dereferencing.
    /// </summary>
    public static implicit operator ImGuiDebugAllocEntry*(ImGuiDebugAllocEntryPtr wrapper)
    {
        return wrapper.Ptr;
    }
}
