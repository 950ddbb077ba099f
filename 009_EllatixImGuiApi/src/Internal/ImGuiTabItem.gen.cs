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
/// WantClose ends at byte 49, and padding brings the struct to 56 so that Tabs elements stay 8-byte
/// aligned for Window.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 56), System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
public struct ImGuiTabItem
{
    [FieldOffset(0)] public ImGuiID ID;
    [FieldOffset(4)] public ImGuiTabItemFlags Flags;
    [FieldOffset(8)] public ImGuiWindowPtr Window;
    [FieldOffset(16)] public int LastFrameVisible;
    /// <summary>
    /// This allows us to infer an ordered list of the last activated tabs
    /// </summary>
    [FieldOffset(20)] public int LastFrameSelected;
    /// <summary>
    /// Tab offset, stored during the tab bar layout pass
    /// </summary>
    [FieldOffset(24)] public float Offset;
    /// <summary>
    /// == TabWidthTargetCur or passed user value
    /// </summary>
    [FieldOffset(28)] public float Width;
    /// <summary>
    /// Actual width minus tab padding
    /// </summary>
    [FieldOffset(32)] public float ContentWidth;
    /// <summary>
    /// Certainly == ContentWidth unless user submitted a specific width
    /// </summary>
    [FieldOffset(36)] public float RequestedWidth;
    /// <summary>
    /// NameOffset is an int offset, not a pointer, so it stays valid when the owning storage moves.
    /// </summary>
    [FieldOffset(40)] public int NameOffset;
    [FieldOffset(44)] public short BeginOrder;
    /// <summary>
    /// Index only used during TabBarLayout(). Tabs gets reordered so 'Tabs[n].IndexDuringLayout == n' but may mismatch during additions.
    /// </summary>
    [FieldOffset(46)] public short IndexDuringLayout;
    /// <summary>
    /// Marked as closed by SetTabItemClosed() (user has to take action to actually submit a close via additional tab item submit)
    /// </summary>
    [FieldOffset(48)] public Bool8 WantClose;

    /// <summary>
    /// Sets every field to zero, None or null, so Window starts as a null wrapper.
    /// </summary>
    public ImGuiTabItem()
    {
        ID = default;
        Flags = ImGuiTabItemFlags.None;
        Window = default;
        LastFrameVisible = 0;
        LastFrameSelected = 0;
        Offset = 0f;
        Width = 0f;
        ContentWidth = 0f;
        RequestedWidth = 0f;
        NameOffset = 0;
        BeginOrder = 0;
        IndexDuringLayout = 0;
        WantClose = default;
    }
}
