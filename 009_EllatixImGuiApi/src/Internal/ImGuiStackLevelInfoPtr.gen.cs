/*
 * Wraps an ImGuiStackLevelInfo pointer with the usual implicit casts and adds a span view of the
 * struct's inline description buffer.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.Strings;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Sequential), System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
public struct ImGuiStackLevelInfoPtr : INullable
{
    private unsafe ImGuiStackLevelInfo* _ptr;
    public unsafe ImGuiStackLevelInfoPtr(ImGuiStackLevelInfo* ptr) => _ptr = ptr; 
    public unsafe ImGuiStackLevelInfo* Ptr => _ptr; 
    public unsafe bool IsNull() => _ptr == null;
    public static unsafe implicit operator ImGuiStackLevelInfoPtr(ImGuiStackLevelInfo* ptr) => new ImGuiStackLevelInfoPtr(ptr);
    public static unsafe implicit operator ImGuiStackLevelInfo*(ImGuiStackLevelInfoPtr wrapper) => wrapper.Ptr;
    /// <summary>
    /// The span aliases the pointed-to bytes, so writes land in the record itself; its length of 57
    /// must equal the fixed buffer size, and _ptr must be non-null.
    /// </summary>
    public unsafe Span<byte> Desc => MemoryMarshal.CreateSpan(ref _ptr->Desc[0], 57);
}
