/*
 * Carries an ImFontAtlasPostProcessData pointer as a copyable value with a null test, converting
 * implicitly to and from the raw pointer.
 */
namespace Ellatix.ImGuiApi.Internal;

public unsafe struct ImFontAtlasPostProcessDataPtr : INullable
{
    /// <summary>
    /// Not owned: the wrapper never allocates or frees, and every copy refers to the same struct in
    /// memory.
    /// </summary>
    private ImFontAtlasPostProcessData* _ptr;

    public ImFontAtlasPostProcessDataPtr(ImFontAtlasPostProcessData* ptr)
    {
        _ptr = ptr;
    }

    public ImFontAtlasPostProcessData* Ptr => _ptr;

    public bool IsNull() => _ptr == null;

    public static implicit operator ImFontAtlasPostProcessDataPtr(ImFontAtlasPostProcessData* ptr)
    {
        return new ImFontAtlasPostProcessDataPtr(ptr);
    }

    public static implicit operator ImFontAtlasPostProcessData*(ImFontAtlasPostProcessDataPtr wrapper)
    {
        return wrapper.Ptr;
    }
}
