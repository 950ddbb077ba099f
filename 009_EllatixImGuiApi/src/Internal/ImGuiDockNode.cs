/*
 * Lays out one dock node in 208 bytes (0xD0), with offsets in hex: its ID and four flag sets, a
 * state, parent and child node pointers, its window list and tab bar, position and size vectors, a
 * split axis and window class, host and visible windows, frame counters, tab and viewport IDs,
 * then authorities and flags packed at the end. Nodes link to one another through ParentNode,
 * ChildNodes, CentralNode and OnlyNodeWithWindows, all pointer wrappers, so no node embeds another
 * and the size stays fixed.
 */
using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 208)]
public struct ImGuiDockNode
{
    [FieldOffset(0x00)]
    public ImGuiID ID;
    [FieldOffset(0x04)]
    public ImGuiDockNodeFlags SharedFlags;
    [FieldOffset(0x08)]
    public ImGuiDockNodeFlags LocalFlags;
    [FieldOffset(0x0C)]
    public ImGuiDockNodeFlags LocalFlagsInWindows;
    [FieldOffset(0x10)]
    public ImGuiDockNodeFlags MergedFlags;
    [FieldOffset(0x14)]
    public ImGuiDockNodeState State;
    [FieldOffset(0x18)]
    public ImGuiDockNodePtr ParentNode;
    /// <summary>
    /// ChildNodes spans 0x20 to 0x30: 16 bytes, room for two 8-byte node pointers.
    /// </summary>
    [FieldOffset(0x20)]
    public Ellatix.ImGuiApi.Internal.InlineArrays.ImGuiDockNodePtr_2 ChildNodes;
    [FieldOffset(0x30)]
    public ImVector<ImGuiWindowPtr> Windows;
    [FieldOffset(0x40)]
    public ImGuiTabBarPtr TabBar;
    [FieldOffset(0x48)]
    public Ellatix.Numerics.float2 Pos;
    [FieldOffset(0x50)]
    public Ellatix.Numerics.float2 Size;
    [FieldOffset(0x58)]
    public Ellatix.Numerics.float2 SizeRef;
    [FieldOffset(0x60)]
    public ImGuiAxis SplitAxis;
    /// <summary>
    /// WindowClass fills 0x64 to 0x84, which is 32 bytes, and LastBgColor follows as a 32-bit
    /// value.
    /// </summary>
    [FieldOffset(0x64)]
    public ImGuiWindowClass WindowClass;
    [FieldOffset(0x84)]
    public uint LastBgColor;
    /// <summary>
    /// From 0x88 the four pointer wrappers take 8 bytes each, up to 0xA8, where the counters begin.
    /// </summary>
    [FieldOffset(0x88)]
    public ImGuiWindowPtr HostWindow;
    [FieldOffset(0x90)]
    public ImGuiWindowPtr VisibleWindow;
    [FieldOffset(0x98)]
    public ImGuiDockNodePtr CentralNode;
    [FieldOffset(0xA0)]
    public ImGuiDockNodePtr OnlyNodeWithWindows;
    [FieldOffset(0xA8)]
    public int CountNodeWithWindows;
    [FieldOffset(0xAC)]
    public int LastFrameAlive;
    [FieldOffset(0xB0)]
    public int LastFrameActive;
    [FieldOffset(0xB4)]
    public int LastFrameFocused;
    [FieldOffset(0xB8)]
    public ImGuiID LastFocusedNodeId;
    [FieldOffset(0xBC)]
    public ImGuiID SelectedTabId;
    [FieldOffset(0xC0)]
    public ImGuiID WantCloseTabId;
    [FieldOffset(0xC4)]
    public ImGuiID RefViewportId;
    /// <summary>
    /// AuthorityForPos, AuthorityForSize and AuthorityForViewport all sit at 0xC8, so they share
    /// the same bytes: writing one changes what the other two read.
    /// </summary>
    [FieldOffset(0xC8)]
    public ImGuiDataAuthority AuthorityForPos;
    [FieldOffset(0xC8)]
    public ImGuiDataAuthority AuthorityForSize;
    [FieldOffset(0xC8)]
    public ImGuiDataAuthority AuthorityForViewport;
    /// <summary>
    /// The eight flags from IsVisible to WantLockSizeOnce share byte 0xCC and the next three share
    /// 0xCD, so setting any one in a group sets them all.
    /// </summary>
    [FieldOffset(0xCC)]
    public Bool8 IsVisible;
    [FieldOffset(0xCC)]
    public Bool8 IsFocused;
    [FieldOffset(0xCC)]
    public Bool8 IsBgDrawnThisFrame;
    [FieldOffset(0xCC)]
    public Bool8 HasCloseButton;
    [FieldOffset(0xCC)]
    public Bool8 HasWindowMenuButton;
    [FieldOffset(0xCC)]
    public Bool8 HasCentralNodeChild;
    [FieldOffset(0xCC)]
    public Bool8 WantCloseAll;
    [FieldOffset(0xCC)]
    public Bool8 WantLockSizeOnce;
    [FieldOffset(0xCD)]
    public Bool8 WantMouseMove;
    [FieldOffset(0xCD)]
    public Bool8 WantHiddenTabBarUpdate;
    [FieldOffset(0xCD)]
    public Bool8 WantHiddenTabBarToggle;

    /// <summary>
    /// Only this constructor sets State to Unknown, SplitAxis to X and the authorities to Auto;
    /// default(ImGuiDockNode) leaves every field as zero bits instead.
    /// </summary>
    public ImGuiDockNode()
    {
        ID = default;
        SharedFlags = ImGuiDockNodeFlags.None;
        LocalFlags = ImGuiDockNodeFlags.None;
        LocalFlagsInWindows = ImGuiDockNodeFlags.None;
        MergedFlags = ImGuiDockNodeFlags.None;
        State = ImGuiDockNodeState.Unknown;
        ParentNode = default;
        ChildNodes = default;
        Windows = default;
        TabBar = default;
        Pos = default;
        Size = default;
        SizeRef = default;
        SplitAxis = ImGuiAxis.X;
        WindowClass = default;
        LastBgColor = 0u;
        HostWindow = default;
        VisibleWindow = default;
        CentralNode = default;
        OnlyNodeWithWindows = default;
        CountNodeWithWindows = 0;
        LastFrameAlive = 0;
        LastFrameActive = 0;
        LastFrameFocused = 0;
        LastFocusedNodeId = default;
        SelectedTabId = default;
        WantCloseTabId = default;
        RefViewportId = default;
        // Because the three authority fields overlap, these three writes leave a single stored
        // value, Auto; likewise the Bool8 writes below all clear the same two bytes.
        AuthorityForPos = ImGuiDataAuthority.Auto;
        AuthorityForSize = ImGuiDataAuthority.Auto;
        AuthorityForViewport = ImGuiDataAuthority.Auto;
        IsVisible = default;
        IsFocused = default;
        IsBgDrawnThisFrame = default;
        HasCloseButton = default;
        HasWindowMenuButton = default;
        HasCentralNodeChild = default;
        WantCloseAll = default;
        WantLockSizeOnce = default;
        WantMouseMove = default;
        WantHiddenTabBarUpdate = default;
        WantHiddenTabBarToggle = default;
    }
}
