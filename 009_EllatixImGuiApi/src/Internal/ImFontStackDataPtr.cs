/*
 * Wraps an ImFontStackData pointer so it can be null-checked and converted implicitly to and from
 * the raw pointer.
 */
namespace Ellatix.ImGuiApi.Internal;

public unsafe struct ImFontStackDataPtr : INullable
{
    private ImFontStackData* _ptr;

    public ImFontStackDataPtr(ImFontStackData* ptr)
    {
        _ptr = ptr;
    }

    public ImFontStackData* Ptr => _ptr;

    /// <summary>
    /// Tests only for null; a non-null pointer is not checked for pointing at a live struct.
    /// </summary>
    public bool IsNull() => _ptr == null;

    public static implicit operator ImFontStackDataPtr(ImFontStackData* ptr)
    {
        return new ImFontStackDataPtr(ptr);
    }

    public static implicit operator ImFontStackData*(ImFontStackDataPtr wrapper)
    {
        return wrapper.Ptr;
    }
}
