using Ellatix.Localization;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.ImGuiApi.Internal;
using CommunityToolkit.HighPerformance.Enumerables;
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// This file is auto-generated, do not edit directly.

namespace Ellatix.ImGuiApi.Internal
{
    /// <summary>
    /// Temporary storing state of a window
    /// Updated every Begin()/BeginChild() calls by copying data from the current ImGuiWindow. It exists to allow 
    /// Begin() code (which needs to manipulate this data) to be mostly decoupled from ImGuiWindow access.
    /// This struct is private in imgui.cpp and we avoid using it in imgui.h.
    /// Members are sorted as: input (frontend at the time of Begin) -> output (stored in window) -> inherited parent settings.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 272)]
    public unsafe struct ImGuiWindowTempData
    {
        [FieldOffset(0)]
        public float2 CursorPos; // Current emitting position, in absolute coordinates.
        [FieldOffset(8)]
        public float2 CursorPosPrevLine;
        [FieldOffset(16)]
        public float2 CursorStartPos; // Initial position after Begin(), generally ~ window position + WindowPadding.
        [FieldOffset(24)]
        public float2 CursorMaxPos; // Used to implicitly calculate SizeContents, always growing during the frame. Turned into window->SizeContents at the beginning of next frame.
        [FieldOffset(32)]
        public float2 IdealMaxPos; // Used to implicitly calculate SizeIdeal when auto-resizing, this is a conceptual idea of how much the window would ideally need to fit all its contents. May be NaN if we do not have reference points yet.
        [FieldOffset(40)]
        public float2 CurrLineSize;
        [FieldOffset(48)]
        public float2 PrevLineSize;
        [FieldOffset(56)]
        public float CurrLineTextBaseOffset; // Baseline offset (0.0f by default on a new line, generally == style.FramePadding.y when a framed item has been added).
        [FieldOffset(60)]
        public float PrevLineTextBaseOffset;
        [FieldOffset(64)]
        public Bool8 IsSameLine;
        [FieldOffset(65)]
        public Bool8 IsSetPos;
        [FieldOffset(68)]
        public float Indent; // Indentation / start position from left of window (increased by Indent() and Unindent(), by Begin() using IndentX, etc.)
        [FieldOffset(72)]
        public float ColumnsOffset; // Offset to the current column (if ColumnsCurrent > 0).
        [FieldOffset(76)]
        public float GroupOffset;
        [FieldOffset(80)]
        public float2 CursorStartPosLossyness; // Record the loss of precision of CursorStartPos due to really large scrolling amount. This is used by clipper to compensate and fix the most common use case of large scroll area.
        [FieldOffset(88)]
        public ImGuiNavLayer NavLayerCurrent; // Current layer, 0..31 (we currently only use 0..1)
        [FieldOffset(92)]
        public short NavLayersActiveMask; // Which layers have been written to (result from previous frame)
        [FieldOffset(94)]
        public short NavLayersActiveMaskNext; // Which layers have been written to (accumulator for current frame)
        [FieldOffset(96)]
        public Bool8 NavIsScrollPushableX; // Set when current work location may be scrolled horizontally when moving left / right. This is generally always true UNLESS within a column.
        [FieldOffset(97)]
        public Bool8 NavHideHighlightOneFrame;
        [FieldOffset(98)]
        public Bool8 NavWindowHasScrollY; // Set per window when scrolling can be used (== ScrollMax.y > 0.0f)
        [FieldOffset(99)]
        public Bool8 MenuBarAppending;
        [FieldOffset(100)]
        public float2 MenuBarOffset; // MenuBarOffset.x is sort of equivalent of a per-layer CursorPos.x, saved/restored as we switch to the menu bar. MenuBarOffset.y is relative to WindowPadding.y, so a value of 0.0f may vary.
        [FieldOffset(108)]
        public ImGuiMenuColumns MenuColumns; // Simplified columns storage for menu items measurement
        [FieldOffset(136)]
        public int TreeDepth; // Current tree depth.
        [FieldOffset(140)]
        public uint TreeHasStackDataDepthMask; // Store whether given depth has ImGuiTreeNodeStackData data. Could be turned into a ImU64 if necessary.
        [FieldOffset(144)]
        public uint TreeRecordsClippedNodesY2Mask; // Store whether we should keep recording tables' ClippedItemsMax.y2 for a given tree-depth.
        [FieldOffset(152)]
        public ImVector<ImGuiWindowPtr> ChildWindows;
        [FieldOffset(168)]
        public ImGuiStoragePtr StateStorage; // Current persistent per-window storage (store e.g. tree node open/close state)
        [FieldOffset(176)]
        public ImGuiOldColumnsPtr CurrentColumns; // Current columns set
        [FieldOffset(184)]
        public int CurrentTableIdx; // Current table index (into g.Tables)
        [FieldOffset(188)]
        public ImGuiLayoutType LayoutType; // Current layout type
        [FieldOffset(192)]
        public ImGuiLayoutType ParentLayoutType; // Layout type of parent window at the time of Begin()
        [FieldOffset(196)]
        public uint ModalDimBgColor; // WindowDimBg override modal color.
        [FieldOffset(200)]
        public ImGuiItemStatusFlags WindowItemStatusFlags;
        [FieldOffset(204)]
        public ImGuiItemStatusFlags ChildItemStatusFlags;
        [FieldOffset(208)]
        public ImGuiItemStatusFlags DockTabItemStatusFlags;
        [FieldOffset(212)]
        public floatRect DockTabItemRect;
        [FieldOffset(228)]
        public float ItemWidth;
        [FieldOffset(232)]
        public float TextWrapPos; // Current text wrap pos.
        [FieldOffset(240)]
        public ImVector<float> ItemWidthStack; // Store item widths to restore (attention: .back() is not == ItemWidth)
        [FieldOffset(256)]
        public ImVector<float> TextWrapPosStack; // Store text wrap pos to restore (attention: .back() is not == TextWrapPos)

        public ImGuiWindowTempData()
        {
            this = default;
            NavLayerCurrent = ImGuiNavLayer.Main;
            LayoutType = ImGuiLayoutType.Horizontal;
            ParentLayoutType = ImGuiLayoutType.Horizontal;
            WindowItemStatusFlags = ImGuiItemStatusFlags.None;
            ChildItemStatusFlags = ImGuiItemStatusFlags.None;
            DockTabItemStatusFlags = ImGuiItemStatusFlags.None;
        }
    }

    /// <summary>
    /// Temporary storing state of a window
    /// Updated every Begin()/BeginChild() calls by copying data from the current ImGuiWindow. It exists to allow 
    /// Begin() code (which needs to manipulate this data) to be mostly decoupled from ImGuiWindow access.
    /// This struct is private in imgui.cpp and we avoid using it in imgui.h.
    /// Members are sorted as: input (frontend at the time of Begin) -> output (stored in window) -> inherited parent settings.
    /// </summary>
    public unsafe struct ImGuiWindowTempDataPtr : INullable
    {
        private ImGuiWindowTempData* _ptr;

        public ImGuiWindowTempDataPtr(ImGuiWindowTempData* ptr)
        {
            _ptr = ptr;
        }

        public ImGuiWindowTempData* Ptr
        {
            get
            {
                return _ptr;
            }
        }

        public bool IsNull()
        {
            return _ptr == null;
        }

        public static implicit operator ImGuiWindowTempDataPtr(ImGuiWindowTempData* ptr)
        {
            return new ImGuiWindowTempDataPtr(ptr);
        }

        public static implicit operator ImGuiWindowTempData*(ImGuiWindowTempDataPtr wrapper)
        {
            return wrapper.Ptr;
        }
    }

    [StructLayout(LayoutKind.Explicit, Size = 80)]
    public unsafe struct stbrp_context_opaque
    {
        [FieldOffset(0)]
        public fixed byte data[80];

        public stbrp_context_opaque()
        {
        }
    }

    public unsafe struct stbrp_context_opaquePtr : INullable
    {
        private stbrp_context_opaque* _ptr;

        public stbrp_context_opaquePtr(stbrp_context_opaque* ptr)
        {
            _ptr = ptr;
        }

        public stbrp_context_opaque* Ptr
        {
            get
            {
                return _ptr;
            }
        }

        public bool IsNull()
        {
            return _ptr == null;
        }

        public static implicit operator stbrp_context_opaquePtr(stbrp_context_opaque* ptr)
        {
            return new stbrp_context_opaquePtr(ptr);
        }

        public static implicit operator stbrp_context_opaque*(stbrp_context_opaquePtr wrapper)
        {
            return wrapper.Ptr;
        }

        public Span<byte> data
        {
            get
            {
                return MemoryMarshal.CreateSpan(ref _ptr->data[0], 80);
            }
        }
    }
}
