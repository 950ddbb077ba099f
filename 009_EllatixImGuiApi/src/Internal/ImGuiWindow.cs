/*
 * Gives managed code a byte-exact view of a window record that is reached through raw pointers.
 * ImGuiWindow places every field at an explicit offset inside a 1224-byte block. ImGuiWindowPtr
 * wraps an ImGuiWindow* so the record can be passed by address and tested for null. Four condition
 * bytes and four one-bit dock flags are kept in private bytes and exposed through properties that
 * convert or mask on each access. Links to other windows, the context, draw list and dock nodes
 * are stored as pointer wrappers rather than inline copies, so following a link reads another
 * record in place.
 */
using System.Runtime.InteropServices;
using Ellatix.ImGuiApi.Internal.InlineArrays;
using Ellatix.Pointers;
using CommunityToolkit.HighPerformance;

namespace Ellatix.ImGuiApi.Internal;

/// <summary>
/// Offsets are absolute, so nothing stops two fields from overlapping. Growing a field's type
/// without moving every later offset silently aliases its neighbours. Size must stay at or past the
/// end of the last field: DockId ends at 1220, and bytes 1220 to 1223 belong to no field.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 1224)]
public unsafe struct ImGuiWindow
{
    [FieldOffset(0)] public ImGuiContextPtr Ctx;
    [FieldOffset(8)] public Ellatix.Pointers.Ptr<byte> Name;
    [FieldOffset(16)] public ImGuiID ID;
    [FieldOffset(20)] public ImGuiWindowFlags Flags;
    [FieldOffset(24)] public ImGuiWindowFlags FlagsPreviousFrame;
    [FieldOffset(28)] public ImGuiChildFlags ChildFlags;
    [FieldOffset(32)] public ImGuiWindowClass WindowClass;
    [FieldOffset(64)] public ImGuiViewportPPtr Viewport;
    [FieldOffset(72)] public ImGuiID ViewportId;
    [FieldOffset(76)] public Ellatix.Numerics.float2 ViewportPos;
    [FieldOffset(84)] public int ViewportAllowPlatformMonitorExtend;
    [FieldOffset(88)] public Ellatix.Numerics.float2 Pos;
    [FieldOffset(96)] public Ellatix.Numerics.float2 Size;
    [FieldOffset(104)] public Ellatix.Numerics.float2 SizeFull;
    [FieldOffset(112)] public Ellatix.Numerics.float2 ContentSize;
    [FieldOffset(120)] public Ellatix.Numerics.float2 ContentSizeIdeal;
    [FieldOffset(128)] public Ellatix.Numerics.float2 ContentSizeExplicit;
    [FieldOffset(136)] public Ellatix.Numerics.float2 WindowPadding;
    [FieldOffset(144)] public float WindowRounding;
    [FieldOffset(148)] public float WindowBorderSize;
    [FieldOffset(152)] public float TitleBarHeight;
    [FieldOffset(156)] public float MenuBarHeight;
    [FieldOffset(160)] public float DecoOuterSizeX1;
    [FieldOffset(164)] public float DecoOuterSizeY1;
    [FieldOffset(168)] public float DecoOuterSizeX2;
    [FieldOffset(172)] public float DecoOuterSizeY2;
    [FieldOffset(176)] public float DecoInnerSizeX1;
    [FieldOffset(180)] public float DecoInnerSizeY1;
    [FieldOffset(184)] public int NameBufLen;
    [FieldOffset(188)] public ImGuiID MoveId;
    [FieldOffset(192)] public ImGuiID TabId;
    [FieldOffset(196)] public ImGuiID ChildId;
    [FieldOffset(200)] public ImGuiID PopupId;
    [FieldOffset(204)] public Ellatix.Numerics.float2 Scroll;
    [FieldOffset(212)] public Ellatix.Numerics.float2 ScrollMax;
    [FieldOffset(220)] public Ellatix.Numerics.float2 ScrollTarget;
    [FieldOffset(228)] public Ellatix.Numerics.float2 ScrollTargetCenterRatio;
    [FieldOffset(236)] public Ellatix.Numerics.float2 ScrollTargetEdgeSnapDist;
    [FieldOffset(244)] public Ellatix.Numerics.float2 ScrollbarSizes;
    /// <summary>
    /// Each Bool8 here takes exactly one byte, so the flags run back to back from 252 to 268 with
    /// no gaps.
    /// </summary>
    [FieldOffset(252)] public Bool8 ScrollbarX;
    [FieldOffset(253)] public Bool8 ScrollbarY;
    [FieldOffset(254)] public Bool8 ScrollbarXStabilizeEnabled;
    [FieldOffset(255)] public byte ScrollbarXStabilizeToggledHistory;
    [FieldOffset(256)] public Bool8 ViewportOwned;
    [FieldOffset(257)] public Bool8 Active;
    [FieldOffset(258)] public Bool8 WasActive;
    [FieldOffset(259)] public Bool8 WriteAccessed;
    [FieldOffset(260)] public Bool8 Collapsed;
    [FieldOffset(261)] public Bool8 WantCollapseToggle;
    [FieldOffset(262)] public Bool8 SkipItems;
    [FieldOffset(263)] public Bool8 SkipRefresh;
    [FieldOffset(264)] public Bool8 Appearing;
    [FieldOffset(265)] public Bool8 Hidden;
    [FieldOffset(266)] public Bool8 IsFallbackWindow;
    [FieldOffset(267)] public Bool8 IsExplicitChild;
    [FieldOffset(268)] public Bool8 HasCloseButton;
    [FieldOffset(269)] public byte ResizeBorderHovered;
    [FieldOffset(270)] public byte ResizeBorderHeld;
    /// <summary>
    /// Byte 271 belongs to no field, so the shorts start at the even offset 272.
    /// </summary>
    [FieldOffset(272)] public short BeginCount;
    [FieldOffset(274)] public short BeginCountPreviousFrame;
    [FieldOffset(276)] public short BeginOrderWithinParent;
    [FieldOffset(278)] public short BeginOrderWithinContext;
    [FieldOffset(280)] public short FocusOrder;
    [FieldOffset(282)] public sbyte AutoFitFramesX;
    [FieldOffset(283)] public sbyte AutoFitFramesY;
    [FieldOffset(284)] public Bool8 AutoFitOnlyGrows;
    /// <summary>
    /// Bytes 285 to 287 belong to no field; ImGuiDir is 4 bytes, from 288 up to the sbyte at 292.
    /// </summary>
    [FieldOffset(288)] public ImGuiDir AutoPosLastDirection;
    [FieldOffset(292)] public sbyte HiddenFramesCanSkipItems;
    [FieldOffset(293)] public sbyte HiddenFramesCannotSkipItems;
    [FieldOffset(294)] public sbyte HiddenFramesForRenderOnly;
    [FieldOffset(295)] public sbyte DisableInputsFrames;
    /// <summary>
    /// These four condition fields are 8-bit bitfields, each a single byte at offsets 296 to 299.
    /// </summary>
    [FieldOffset(296)] private byte _setWindowPosAllowFlags;
    [FieldOffset(297)] private byte _setWindowSizeAllowFlags;
    [FieldOffset(298)] private byte _setWindowCollapsedAllowFlags;
    [FieldOffset(299)] private byte _setWindowDockAllowFlags;
    /// <summary>
    /// The getter widens the stored byte to ImGuiCond, and the setter casts back to byte, which in
    /// an unchecked context drops any bits above bit 7. The getter is readonly, so it can be called
    /// through a readonly reference without a defensive copy of this large struct.
    /// </summary>
    public ImGuiCond SetWindowPosAllowFlags { readonly get => (ImGuiCond)_setWindowPosAllowFlags; set => _setWindowPosAllowFlags = (byte)value; }
    public ImGuiCond SetWindowSizeAllowFlags { readonly get => (ImGuiCond)_setWindowSizeAllowFlags; set => _setWindowSizeAllowFlags = (byte)value; }
    public ImGuiCond SetWindowCollapsedAllowFlags { readonly get => (ImGuiCond)_setWindowCollapsedAllowFlags; set => _setWindowCollapsedAllowFlags = (byte)value; }
    public ImGuiCond SetWindowDockAllowFlags { readonly get => (ImGuiCond)_setWindowDockAllowFlags; set => _setWindowDockAllowFlags = (byte)value; }
    [FieldOffset(300)] public Ellatix.Numerics.float2 SetWindowPosVal;
    [FieldOffset(308)] public Ellatix.Numerics.float2 SetWindowPosPivot;
    /// <summary>
    /// Bytes 316 to 319 belong to no field. ImVector occupies 16 bytes here, since DC starts at
    /// 336.
    /// </summary>
    [FieldOffset(320)] public ImVector<uint> IDStack;
    /// <summary>
    /// DC is stored inline, not by pointer, and spans 272 bytes (336 up to 608).
    /// </summary>
    [FieldOffset(336)] public Ellatix.ImGuiApi.Internal.ImGuiWindowTempData DC;
    [FieldOffset(608)] public Ellatix.Numerics.floatRect OuterRectClipped;
    [FieldOffset(624)] public Ellatix.Numerics.floatRect InnerRect;
    [FieldOffset(640)] public Ellatix.Numerics.floatRect InnerClipRect;
    [FieldOffset(656)] public Ellatix.Numerics.floatRect WorkRect;
    [FieldOffset(672)] public Ellatix.Numerics.floatRect ParentWorkRect;
    [FieldOffset(688)] public Ellatix.Numerics.floatRect ClipRect;
    [FieldOffset(704)] public Ellatix.Numerics.floatRect ContentRegionRect;
    /// <summary>
    /// short2 packs two 16-bit values into 4 bytes, so each component is limited to -32768..32767.
    /// </summary>
    [FieldOffset(720)] public Ellatix.Numerics.short2 HitTestHoleSize;
    [FieldOffset(724)] public Ellatix.Numerics.short2 HitTestHoleOffset;
    [FieldOffset(728)] public int LastFrameActive;
    [FieldOffset(732)] public int LastFrameJustFocused;
    [FieldOffset(736)] public float LastTimeActive;
    [FieldOffset(740)] public float ItemWidthDefault;
    [FieldOffset(744)] public ImGuiStorage StateStorage;
    [FieldOffset(760)] public ImVector<ImGuiOldColumns> ColumnsStorage;
    [FieldOffset(776)] public float FontWindowScale;
    [FieldOffset(780)] public float FontWindowScaleParents;
    [FieldOffset(784)] public float FontRefSize;
    [FieldOffset(788)] public int SettingsOffset;
    [FieldOffset(792)] public ImDrawListPtr DrawList;
    /// <summary>
    /// The inline draw list occupies 224 bytes, from 800 up to ParentWindow at 1024. It sits next
    /// to the DrawList pointer field but is a separate value.
    /// </summary>
    [FieldOffset(800)] public ImDrawList DrawListInst;
    /// <summary>
    /// Window links must be pointer wrappers, 8 bytes each, because a struct cannot embed its own
    /// type inline. A null link must be checked with IsNull before it is read through.
    /// </summary>
    [FieldOffset(1024)] public ImGuiWindowPtr ParentWindow;
    [FieldOffset(1032)] public ImGuiWindowPtr ParentWindowInBeginStack;
    [FieldOffset(1040)] public ImGuiWindowPtr RootWindow;
    [FieldOffset(1048)] public ImGuiWindowPtr RootWindowPopupTree;
    [FieldOffset(1056)] public ImGuiWindowPtr RootWindowDockTree;
    [FieldOffset(1064)] public ImGuiWindowPtr RootWindowForTitleBarHighlight;
    [FieldOffset(1072)] public ImGuiWindowPtr RootWindowForNav;
    [FieldOffset(1080)] public ImGuiWindowPtr ParentWindowForFocusRoute;
    [FieldOffset(1088)] public ImGuiWindowPtr NavLastChildNavWindow;
    /// <summary>
    /// The offsets fix these as two-element arrays: 8 bytes is 2 × 4-byte ID, NavRectRel's 32 bytes
    /// is 2 × 16-byte floatRect, and NavPreferredScoringPosRel's 16 bytes is 2 × 8-byte float2.
    /// </summary>
    [FieldOffset(1096)] public ImGuiID_2 NavLastIds;
    [FieldOffset(1104)] public floatRect_2 NavRectRel;
    [FieldOffset(1136)] public float2_2 NavPreferredScoringPosRel;
    [FieldOffset(1152)] public ImGuiID NavRootFocusScopeId;
    [FieldOffset(1156)] public int MemoryDrawListIdxCapacity;
    [FieldOffset(1160)] public int MemoryDrawListVtxCapacity;
    [FieldOffset(1164)] public Bool8 MemoryCompacted;
    /// <summary>
    /// DockIsActive, DockNodeIsVisible, DockTabIsVisible and DockTabWantClose are one-bit
    /// bitfields (bits 0 to 3) of the byte at 1165.
    /// </summary>
    [FieldOffset(1165)] private byte _dockBits;
    /// <summary>
    /// Each getter tests one mask bit. Each setter clears that bit and then ORs it back only when
    /// value is true, leaving the other seven bits of _dockBits unchanged.
    /// </summary>
    public Bool8 DockIsActive
    {
        get => (_dockBits & 0x01) != 0;
        set => _dockBits = (byte)((_dockBits & ~0x01) | (value ? 0x01 : 0));
    }
    public Bool8 DockNodeIsVisible
    {
        get => (_dockBits & 0x02) != 0;
        set => _dockBits = (byte)((_dockBits & ~0x02) | (value ? 0x02 : 0));
    }
    /// <summary>
    /// Example: with _dockBits at 0b0101, setting this to false gives 0b0101 &amp; ~0b0100 =
    /// 0b0001, while DockIsActive still reads true.
    /// </summary>
    public Bool8 DockTabIsVisible
    {
        get => (_dockBits & 0x04) != 0;
        set => _dockBits = (byte)((_dockBits & ~0x04) | (value ? 0x04 : 0));
    }
    public Bool8 DockTabWantClose
    {
        get => (_dockBits & 0x08) != 0;
        set => _dockBits = (byte)((_dockBits & ~0x08) | (value ? 0x08 : 0));
    }
    /// <summary>
    /// This short follows the flag byte directly at 1166.
    /// </summary>
    [FieldOffset(1166)] public short DockOrder;
    /// <summary>
    /// The dock style is copied inline as 32 bytes, from 1168 up to DockNode at 1200.
    /// </summary>
    [FieldOffset(1168)] public ImGuiWindowDockStyle DockStyle;
    [FieldOffset(1200)] public ImGuiDockNodePtr DockNode;
    [FieldOffset(1208)] public ImGuiDockNodePtr DockNodeAsHost;
    [FieldOffset(1216)] public ImGuiID DockId;
}

public partial struct ImGuiWindowPtr : INullable
{
    /// <summary>
    /// The wrapper holds only an address, so copies of it all refer to the same window.
    /// </summary>
    private unsafe ImGuiWindow* _ptr;

    public unsafe ImGuiWindowPtr(ImGuiWindow* ptr)
    {
        _ptr = ptr;
    }

    public unsafe ImGuiWindow* Ptr => _ptr;

    /// <summary>
    /// Ctx performs no check of its own, so this must return false before Ctx is used.
    /// </summary>
    public unsafe bool IsNull() => _ptr == null;
    /// <summary>
    /// Returns a ref into the pointed-to window, so an assignment through it writes that window's
    /// Ctx field in place.
    /// </summary>
    public unsafe ref ImGuiContextPtr Ctx => ref _ptr->Ctx;
    /// <summary>
    /// Conversions run both ways implicitly, so raw pointers and wrappers can be used
    /// interchangeably at call sites, and only the address is copied.
    /// </summary>
    public static unsafe implicit operator ImGuiWindowPtr(ImGuiWindow* ptr) => new(ptr);
    public static unsafe implicit operator ImGuiWindow*(ImGuiWindowPtr wrapper) => wrapper.Ptr;
}
