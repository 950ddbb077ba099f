/*
 * Wraps an ImGuiComboPreviewData pointer with a null check and implicit conversions to and from
 * the raw pointer.
 */
namespace Ellatix.ImGuiApi.Internal;

public unsafe struct ImGuiComboPreviewDataPtr : INullable
{
    /// <summary>
    /// Copying the wrapper copies only the address, so all copies read and write the same struct.
    /// </summary>
    private ImGuiComboPreviewData* _ptr;

    public ImGuiComboPreviewDataPtr(ImGuiComboPreviewData* ptr)
    {
        _ptr = ptr;
    }

    public ImGuiComboPreviewData* Ptr => _ptr;

    public bool IsNull() => _ptr == null;

    public static implicit operator ImGuiComboPreviewDataPtr(ImGuiComboPreviewData* ptr)
    {
        return new ImGuiComboPreviewDataPtr(ptr);
    }

    public static implicit operator ImGuiComboPreviewData*(ImGuiComboPreviewDataPtr wrapper)
    {
        return wrapper.Ptr;
    }
}
