/*
 * Wraps an ImGuiPtrOrIndex pointer so the address can travel as a named struct; construction and
 * both implicit casts only copy the address, leaving null values for callers to check with IsNull.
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
public struct ImGuiPtrOrIndexPtr : INullable
{
    private unsafe ImGuiPtrOrIndex* _ptr;
    public unsafe ImGuiPtrOrIndexPtr(ImGuiPtrOrIndex* ptr) => _ptr = ptr; 
    public unsafe ImGuiPtrOrIndex* Ptr => _ptr; 
    public unsafe bool IsNull() => _ptr == null;
    public static unsafe implicit operator ImGuiPtrOrIndexPtr(ImGuiPtrOrIndex* ptr) => new ImGuiPtrOrIndexPtr(ptr);
    public static unsafe implicit operator ImGuiPtrOrIndex*(ImGuiPtrOrIndexPtr wrapper) => wrapper.Ptr;
}
