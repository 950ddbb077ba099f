/*
 * Keeps an ImGuiTabBar pointer as the single field of a sequential struct, giving the 176-byte tab
 * bar a pointer-sized handle that converts implicitly to and from the raw pointer and reports a
 * zero address through IsNull.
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
public struct ImGuiTabBarPtr : INullable
{
    private unsafe ImGuiTabBar* _ptr;
    public unsafe ImGuiTabBarPtr(ImGuiTabBar* ptr) => _ptr = ptr; 
    public unsafe ImGuiTabBar* Ptr => _ptr; 
    public unsafe bool IsNull() => _ptr == null;
    public static unsafe implicit operator ImGuiTabBarPtr(ImGuiTabBar* ptr) => new ImGuiTabBarPtr(ptr);
    public static unsafe implicit operator ImGuiTabBar*(ImGuiTabBarPtr wrapper) => wrapper.Ptr;
}
