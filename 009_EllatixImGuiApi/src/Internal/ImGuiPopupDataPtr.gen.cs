/*
 * Gives an ImGuiPopupData pointer a struct wrapper whose sole field is that pointer, and the two
 * implicit operators let either form pass where the other is expected.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.Strings;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Sequential), System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
public struct ImGuiPopupDataPtr : INullable
{
    private unsafe ImGuiPopupData* _ptr;
    public unsafe ImGuiPopupDataPtr(ImGuiPopupData* ptr) => _ptr = ptr; 
    public unsafe ImGuiPopupData* Ptr => _ptr; 
    public unsafe bool IsNull() => _ptr == null;
    /// <summary>
    /// A null pointer converts without error; only IsNull reveals it.
    /// </summary>
    public static unsafe implicit operator ImGuiPopupDataPtr(ImGuiPopupData* ptr) => new ImGuiPopupDataPtr(ptr);
    public static unsafe implicit operator ImGuiPopupData*(ImGuiPopupDataPtr wrapper) => wrapper.Ptr;
}
