/*
 * Pairs an ImGuiSettingsHandler pointer with its own struct type; conversions in either direction
 * copy the address unchanged, so no handler memory is read, touched or owned here.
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
public struct ImGuiSettingsHandlerPtr : INullable
{
    private unsafe ImGuiSettingsHandler* _ptr;
    public unsafe ImGuiSettingsHandlerPtr(ImGuiSettingsHandler* ptr) => _ptr = ptr; 
    public unsafe ImGuiSettingsHandler* Ptr => _ptr; 
    /// <summary>
    /// True only for the zero address; it says nothing about what a non-zero address points to.
    /// </summary>
    public unsafe bool IsNull() => _ptr == null;
    public static unsafe implicit operator ImGuiSettingsHandlerPtr(ImGuiSettingsHandler* ptr) => new ImGuiSettingsHandlerPtr(ptr);
    public static unsafe implicit operator ImGuiSettingsHandler*(ImGuiSettingsHandlerPtr wrapper) => wrapper.Ptr;
}
