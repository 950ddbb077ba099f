using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.Strings;

namespace Ellatix.ImGuiApi.Internal;

/// <summary>
/// The total size of 176 must match the native tab bar layout. Tabs spans bytes 8 to 23, the Bool8
/// flags fill bytes 127 to 130, and TabsNames takes the last 16 bytes starting at byte 160.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 176), System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
public struct ImGuiTabBar
{
    [FieldOffset(0)] public ImGuiWindowPtr Window;
    /// <summary>
    /// This is a native vector header. Copying the struct copies the header only, so both copies
    /// then refer to the same tab storage.
    /// </summary>
    [FieldOffset(8)] public ImVector<ImGuiTabItem> Tabs;
    [FieldOffset(24)] public ImGuiTabBarFlags Flags;
    /// <summary>
    /// Zero for tab-bars used by docking
    /// </summary>
    [FieldOffset(28)] public ImGuiID ID;
    /// <summary>
    /// Selected tab/window
    /// </summary>
    [FieldOffset(32)] public ImGuiID SelectedTabId;
    /// <summary>
    /// Next selected tab/window. Will also trigger a scrolling animation
    /// </summary>
    [FieldOffset(36)] public ImGuiID NextSelectedTabId;
    /// <summary>
    /// Can occasionally be != SelectedTabId (e.g. when previewing contents for CTRL+TAB preview)
    /// </summary>
    [FieldOffset(40)] public ImGuiID VisibleTabId;
    [FieldOffset(44)] public int CurrFrameVisible;
    [FieldOffset(48)] public int PrevFrameVisible;
    [FieldOffset(52)] public floatRect BarRect;
    [FieldOffset(68)] public float BarRectPrevWidth;
    /// <summary>
    /// Record the height of contents submitted below the tab bar
    /// </summary>
    [FieldOffset(72)] public float CurrTabsContentsHeight;
    /// <summary>
    /// Height of contents submitted below the tab bar in the previous frame
    /// </summary>
    [FieldOffset(76)] public float PrevTabsContentsHeight;
    /// <summary>
    /// Actual width of all tabs (locked during layout)
    /// </summary>
    [FieldOffset(80)] public float WidthAllTabs;
    /// <summary>
    /// Ideal width if all tabs were visible and not clipped
    /// </summary>
    [FieldOffset(84)] public float WidthAllTabsIdeal;
    [FieldOffset(88)] public float ScrollingAnim;
    [FieldOffset(92)] public float ScrollingTarget;
    [FieldOffset(96)] public float ScrollingTargetDistToVisibility;
    [FieldOffset(100)] public float ScrollingSpeed;
    [FieldOffset(104)] public float ScrollingRectMinX;
    [FieldOffset(108)] public float ScrollingRectMaxX;
    /// <summary>
    /// Current/predicted tab separator position (used to compute ScrollingAnim)
    /// </summary>
    [FieldOffset(112)] public float SeparatorMinX;
    /// <summary>
    /// Current/predicted tab separator position (used to compute ScrollingAnim)
    /// </summary>
    [FieldOffset(116)] public float SeparatorMaxX;
    [FieldOffset(120)] public ImGuiID ReorderRequestTabId;
    [FieldOffset(124)] public short ReorderRequestOffset;
    /// <summary>
    /// BeginCount is a signed byte and cannot go above 127.
    /// </summary>
    [FieldOffset(126)] public sbyte BeginCount;
    [FieldOffset(127)] public Bool8 WantLayout;
    /// <summary>
    /// Set when VisibleTabId was submitted
    /// </summary>
    [FieldOffset(128)] public Bool8 VisibleTabWasSubmitted;
    /// <summary>
    /// Set when a new tab is being declared this frame
    /// </summary>
    [FieldOffset(129)] public Bool8 TabsAddedNew;
    /// <summary>
    /// Set when scroll arrows are displayed
    /// </summary>
    [FieldOffset(130)] public Bool8 ScrollButtonEnabled;
    [FieldOffset(132)] public short TabsActiveCount;
    [FieldOffset(134)] public short LastTabItemIdx;
    [FieldOffset(136)] public float ItemSpacingY;
    [FieldOffset(140)] public float2 FramePadding;
    /// <summary>
    /// Backup of CurrentWindow-&gt;DC.CursorPos after Begin(), passed to EndTabBar()
    /// </summary>
    [FieldOffset(148)] public float2 BackupCursorPos;
    [FieldOffset(160)] public ImGuiTextBuffer TabsNames;

    public ImGuiTabBar()
    {
        // Zeroes the whole struct, including the Tabs vector header and TabsNames, so a new value
        // owns no native buffers and its IDs start at 0.
        this = default;
    }
}
