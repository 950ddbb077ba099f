/*
 * Holds a raw ImGuiOldColumns pointer as the only field of a struct, so the wrapper stays
 * pointer-sized, and converts implicitly to and from that pointer without checking it.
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
public struct ImGuiOldColumnsPtr : INullable
{
    private unsafe ImGuiOldColumns* _ptr;
    public unsafe ImGuiOldColumnsPtr(ImGuiOldColumns* ptr) => _ptr = ptr; 
    public unsafe ImGuiOldColumns* Ptr => _ptr; 
    /// <summary>
    /// Tests only the stored address; the pointed struct is never read.
    /// </summary>
    public unsafe bool IsNull() => _ptr == null;
    public static unsafe implicit operator ImGuiOldColumnsPtr(ImGuiOldColumns* ptr) => new ImGuiOldColumnsPtr(ptr);
    public static unsafe implicit operator ImGuiOldColumns*(ImGuiOldColumnsPtr wrapper) => wrapper.Ptr;
}
