/*
 * Wraps an ImGuiStyleMod pointer as a pointer-sized struct; the implicit operators copy the
 * address in and out, so a wrapper and its raw pointer always refer to the same record, and IsNull
 * is the only check offered.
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
public struct ImGuiStyleModPtr : INullable
{
    private unsafe ImGuiStyleMod* _ptr;
    public unsafe ImGuiStyleModPtr(ImGuiStyleMod* ptr) => _ptr = ptr; 
    public unsafe ImGuiStyleMod* Ptr => _ptr; 
    public unsafe bool IsNull() => _ptr == null;
    public static unsafe implicit operator ImGuiStyleModPtr(ImGuiStyleMod* ptr) => new ImGuiStyleModPtr(ptr);
    public static unsafe implicit operator ImGuiStyleMod*(ImGuiStyleModPtr wrapper) => wrapper.Ptr;
}
