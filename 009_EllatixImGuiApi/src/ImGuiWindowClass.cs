using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi;

/// <summary>
/// Represents the <c>ImGuiWindowClass</c> struct.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 0x20)]
public unsafe struct ImGuiWindowClass
{
    /// <summary>
    /// The <c>ClassId</c> field.
    /// </summary>
    [FieldOffset(0x0000)]
    public ImGuiID ClassId;

    /// <summary>
    /// The <c>ParentViewportId</c> field.
    /// </summary>
    [FieldOffset(0x0004)]
    public ImGuiID ParentViewportId;

    /// <summary>
    /// ID of parent window for shortcut focus route evaluation e.g. Shortcut() call from Parent Window will succeed when this window is focused.
    /// </summary>
    [FieldOffset(0x0008)]
    public ImGuiID FocusRouteParentWindowId;

    /// <summary>
    /// Viewport flags to set when a window of this class owns a viewport. This allows you to enforce OS decoration or task bar icon, override the defaults on a per-window basis.
    /// </summary>
    [FieldOffset(0x000C)]
    public ImGuiViewportFlags ViewportFlagsOverrideSet;

    /// <summary>
    /// Viewport flags to clear when a window of this class owns a viewport. This allows you to enforce OS decoration or task bar icon, override the defaults on a per-window basis.
    /// </summary>
    [FieldOffset(0x0010)]
    public ImGuiViewportFlags ViewportFlagsOverrideClear;

    /// <summary>
    /// [Docking] Tab item flags to set when a window of this class gets submitted into a dock node tab bar. May use with ImGuiTabItemFlags_Leading or ImGuiTabItemFlags_Trailing.
    /// </summary>
    [FieldOffset(0x0014)]
    public ImGuiTabItemFlags TabItemFlagsOverrideSet;

    /// <summary>
    /// [Docking] Dock node flags to set when a window of this class is hosted by a dock node (it doesn't have to be selected!)
    /// </summary>
    [FieldOffset(0x0018)]
    public ImGuiDockNodeFlags DockNodeFlagsOverrideSet;

    /// <summary>
    /// Set to true to enforce single floating windows of this class always having their own docking node (equivalent of setting the global io.ConfigDockingAlwaysTabBar)
    /// </summary>
    [FieldOffset(0x001C)]
    public Bool8 DockingAlwaysTabBar;

    /// <summary>
    /// Set to true to allow windows of this class to be docked/merged with an unclassed window.
    /// </summary>
    [FieldOffset(0x001D)]
    public Bool8 DockingAllowUnclassed;

    /// <summary>
    /// Creates a new instance of <see cref="ImGuiWindowClass"/>.
    /// </summary>
    public ImGuiWindowClass()
    {
    }
}

/// <summary>
/// Represents a pointer to a <see cref="ImGuiWindowClass"/>.
/// </summary>
public unsafe struct ImGuiWindowClassPtr(ImGuiWindowClass* ptr) : INullable
{
    /// <summary>
    /// Points to the underlying data.
    /// </summary>
    public ImGuiWindowClass* Ptr { get; } = ptr;

    /// <summary>
    /// Checks if this pointer is null.
    /// </summary>
    public bool IsNull()
    {
        // Only the address is checked. The two Bool8 fields at 0x1C and 0x1D are followed by
        // padding up to the fixed 0x20 size, so adding a field there must stay within that size.
        // The Set and Clear viewport flags are separate fields, so one class can force some flags
        // on and others off.
        return (nint)Ptr == nint.Zero;
    }

    /// <summary>
    /// Converts a <see cref="ImGuiWindowClass"/> to a <see cref="ImGuiWindowClassPtr"/>.
    /// </summary>
    public static implicit operator ImGuiWindowClassPtr(ImGuiWindowClass* ptr) => new ImGuiWindowClassPtr(ptr);

    /// <summary>
    /// Converts a <see cref="ImGuiWindowClassPtr"/> to a <see cref="ImGuiWindowClass"/>.
    /// </summary>
    public static implicit operator ImGuiWindowClass*(ImGuiWindowClassPtr wrapper) => wrapper.Ptr;

}
