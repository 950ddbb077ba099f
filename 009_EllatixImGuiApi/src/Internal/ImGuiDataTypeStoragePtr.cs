/*
 * Wraps an ImGuiDataTypeStorage pointer with IsNull and implicit conversions in both directions.
 */
namespace Ellatix.ImGuiApi.Internal;

public unsafe struct ImGuiDataTypeStoragePtr : INullable
{
    private ImGuiDataTypeStorage* _ptr;

    public ImGuiDataTypeStoragePtr(ImGuiDataTypeStorage* ptr)
    {
        _ptr = ptr;
    }

    public ImGuiDataTypeStorage* Ptr => _ptr;

    public bool IsNull() => _ptr == null;

    /// <summary>
    /// No null check on conversion: a null pointer yields a wrapper whose IsNull is true.
    /// </summary>
    public static implicit operator ImGuiDataTypeStoragePtr(ImGuiDataTypeStorage* ptr)
    {
        return new ImGuiDataTypeStoragePtr(ptr);
    }

    public static implicit operator ImGuiDataTypeStorage*(ImGuiDataTypeStoragePtr wrapper)
    {
        return wrapper.Ptr;
    }
}
