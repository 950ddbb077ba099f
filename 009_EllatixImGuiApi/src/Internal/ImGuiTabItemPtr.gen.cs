/*
 * Provides a pointer-sized handle for a 56-byte ImGuiTabItem record; construction and the two
 * implicit casts copy the address only, never reading the record, and IsNull reports when that
 * address is zero.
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
public struct ImGuiTabItemPtr : INullable
{
    private unsafe ImGuiTabItem* _ptr;
    public unsafe ImGuiTabItemPtr(ImGuiTabItem* ptr) => _ptr = ptr; 
    public unsafe ImGuiTabItem* Ptr => _ptr; 
    public unsafe bool IsNull() => _ptr == null;
    public static unsafe implicit operator ImGuiTabItemPtr(ImGuiTabItem* ptr) => new ImGuiTabItemPtr(ptr);
    public static unsafe implicit operator ImGuiTabItem*(ImGuiTabItemPtr wrapper) => wrapper.Ptr;
}
