/*
 * Wraps an ImGuiDataTypeInfo pointer as a value type with a null test; implicit conversions both
 * ways need no cast.
 */
namespace Ellatix.ImGuiApi.Internal;

public unsafe struct ImGuiDataTypeInfoPtr : INullable
{
    private ImGuiDataTypeInfo* _ptr;

    public ImGuiDataTypeInfoPtr(ImGuiDataTypeInfo* ptr)
    {
        _ptr = ptr;
    }

    public ImGuiDataTypeInfo* Ptr => _ptr;

    /// <summary>
    /// Checks only for a null address, not whether the struct behind it is still valid.
    /// </summary>
    public bool IsNull() => _ptr == null;

    public static implicit operator ImGuiDataTypeInfoPtr(ImGuiDataTypeInfo* ptr)
    {
        return new ImGuiDataTypeInfoPtr(ptr);
    }

    public static implicit operator ImGuiDataTypeInfo*(ImGuiDataTypeInfoPtr wrapper)
    {
        return wrapper.Ptr;
    }
}
