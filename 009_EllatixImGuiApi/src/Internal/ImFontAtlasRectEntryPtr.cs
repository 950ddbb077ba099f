/*
 * Holds an ImFontAtlasRectEntry pointer with a null test and implicit conversions both ways.
 */
namespace Ellatix.ImGuiApi.Internal;

public unsafe struct ImFontAtlasRectEntryPtr : INullable
{
    private ImFontAtlasRectEntry* _ptr;

    public ImFontAtlasRectEntryPtr(ImFontAtlasRectEntry* ptr)
    {
        _ptr = ptr;
    }

    public ImFontAtlasRectEntry* Ptr => _ptr;

    public bool IsNull() => _ptr == null;

    /// <summary>
    /// A null pointer converts without error; the wrapper then reports IsNull as true, as does
    /// default(ImFontAtlasRectEntryPtr).
    /// </summary>
    public static implicit operator ImFontAtlasRectEntryPtr(ImFontAtlasRectEntry* ptr)
    {
        return new ImFontAtlasRectEntryPtr(ptr);
    }

    public static implicit operator ImFontAtlasRectEntry*(ImFontAtlasRectEntryPtr wrapper)
    {
        return wrapper.Ptr;
    }
}
