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

namespace Ellatix.ImGuiApi
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void ImDrawCallback(ImDrawList* parent_list, ImDrawCmd* cmd);

    /// <summary>
    /// Helper to build draw data from scratch
    /// </summary>
    [InlineArray(2)]
    public struct ImDrawDataBuilderLayers
    {
        public Ptr<ImVector<ImDrawListPtr>> Value;
    }

    /// <summary>
    /// Flags for ImDrawList functions
    /// </summary>
    [Flags]
    public enum ImDrawListFlags : int
    {
        // None
        None = 0,
        AntiAliasedLines = 1, // Enable anti-aliased lines/borders (*2 the number of triangles for 1.0f wide line or lines thin enough to be drawn using textures, otherwise *3 the number of triangles)
        AntiAliasedLinesUseTex = 2, // Enable anti-aliased lines/borders using textures when possible. Require backend to render with bilinear filtering (NOT point/nearest filtering).
        AntiAliasedFill = 4, // Enable anti-aliased edge around filled shapes (rounded rectangles, circles).
        AllowVtxOffset = 8, // Can emit 'VtxOffset > 0' to allow large meshes. Set when 'ImGuiBackendFlags_RendererHasVtxOffset' is enabled.
    }

    /// <summary>
    /// Flags for ImFontAtlas build
    /// </summary>
    [Flags]
    public enum ImFontAtlasFlags : int
    {
        None = 0,
        NoPowerOfTwoHeight = 1, // Don't round the height to next power of two
        NoMouseCursors = 2, // Don't build software mouse cursors into the atlas (save a little texture memory)
        NoBakedLines = 4, // Don't build thick line textures into the atlas (save a little texture memory, allow support for point/nearest filtering). The AntiAliasedLinesUseTex features uses them, otherwise they will be rendered using polygons (more expensive for CPU/GPU).
    }

    [Flags]
    public enum ImFontFlags : int
    {
        None = 0,
        NoLoadError = 2, // Disable throwing an exception when a font is failing to load.
        NoLoadGlyphs = 4, // [Internal]
        LockBakedSizes = 8, // [Internal]
    }

    /// <summary>
    /// Backend capabilities flags stored in io.BackendFlags. Set by imgui_impl_xxx or custom backend.
    /// </summary>
    [Flags]
    public enum ImGuiBackendFlags : int
    {
        None = 0,
        HasGamepad = 1, // Backend supports gamepad and currently has one connected.
        HasMouseCursors = 2, // Backend supports honoring GetMouseCursor() value to change the OS cursor shape.
        HasSetMousePos = 4, // Backend supports io.WantSetMousePos requests to reposition the OS mouse position (only used if io.ConfigNavMoveSetMousePos is set).
        RendererHasVtxOffset = 8, // Backend renderer supports ImDrawCmd::VtxOffset. This enables output of large meshes (64K+ vertices) while still using 16-bit indices.
        RendererHasTextures = 16, // Backend renderer supports ImTextureData requests to create/update/destroy textures. This enables incremental texture updates and texture reloads.
        PlatformHasViewports = 1024, // Backend Platform supports multiple viewports.
        HasMouseHoveredViewport = 2048, // Backend Platform supports calling io.AddMouseViewportEvent() with the viewport under the mouse. IF POSSIBLE, ignore viewports with the ImGuiViewportFlags_NoInputs flag (Win32 backend, GLFW 3.30+ backend can do this, SDL backend cannot). If this cannot be done, Dear ImGui needs to use a flawed heuristic to find the viewport under.
        RendererHasViewports = 4096, // Backend Renderer supports multiple viewports.
    }

    /// <summary>
    /// Flags for ImGui::Button()
    /// Extend with ImGuiItemFlags_ButtonXXX flags for greater control.
    /// </summary>
    [Flags]
    public enum ImGuiButtonFlags : int
    {
        None = 0,
        MouseButtonLeft = 1, // React on left mouse button (default)
        MouseButtonRight = 2, // React on right mouse button
        MouseButtonMiddle = 4, // React on center mouse button
        MouseButtonMask = 7, // [Internal]
        EnableNav = 8, // Enable navigation
    }

    /// <summary>
    /// Enumerations
    /// Enumerations are designed to be stable between versions.
    /// </summary>
    public enum ImGuiCond : int
    {
        // None
        None = 0,
        Always = 1, // Set the variable
        Once = 2, // Set the variable once per runtime session (only the first call will succeed)
        FirstUseEver = 4, // Set the variable if the object/window has no persistently saved data (no entry in .ini file)
        Appearing = 8, // Set the variable if the object/window is appearing after being hidden/inactive (or the first time)
    }

    /// <summary>
    /// [Internal] storage for a node in .ini file (we preserve those and rewrite them)
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 36)]
    public struct ImGuiDockNodeSettings
    {
        [FieldOffset(0)]
        public ImGuiID ID;
        [FieldOffset(4)]
        public ImGuiID ParentNodeId;
        [FieldOffset(8)]
        public ImGuiID ParentWindowId;
        [FieldOffset(12)]
        public ImGuiID SelectedTabId;
        [FieldOffset(16)]
        public sbyte SplitAxis;
        [FieldOffset(17)]
        public byte Depth;
        [FieldOffset(20)]
        public ImGuiDockNodeFlags Flags;
        [FieldOffset(24)]
        public short2 Pos;
        [FieldOffset(28)]
        public short2 Size;
        [FieldOffset(32)]
        public short2 SizeRef; // Last known node->SizeRef
    }

    /// <summary>
    /// Temporary storage to output dock preview
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 312)]
    public struct ImGuiDockPreviewData
    {
        [FieldOffset(0)]
        public ImGuiDockNode FutureNode; // Storage for hovered drag and drop node (we need a copy because Windows->DockNode tends to be scratch buffer)
        [FieldOffset(208)]
        public Bool8 IsDropAllowed;
        [FieldOffset(209)]
        public Bool8 IsCenterAvailable;
        [FieldOffset(210)]
        public Bool8 IsSidesAvailable; // Hold your breath, grammar freedom ahead!
        [FieldOffset(211)]
        public Bool8 IsSplitDirExplicit; // Set when hovered the drop rect (vs. being the default split rect in the center of the parent)
        [FieldOffset(216)]
        public Ptr<ImGuiDockNode> SplitNode;
        [FieldOffset(224)]
        public ImGuiDir SplitDir;
        [FieldOffset(228)]
        public float SplitRatio; // Split ratio of newly docked node.
        [FieldOffset(232)]
        public ImGuiDockPreviewData_DockRectsDraw DropRectsDraw; // Drop rectangles.
    }

    [InlineArray(5)]
    public struct ImGuiDockPreviewData_DockRectsDraw
    {
        public floatRect Value;
    }

    /// <summary>
    /// Processing request stored in ImGuiContext for a end of the frame.
    /// </summary>
    public enum ImGuiDockRequestType : int
    {
        None = 0,
        Dock = 1,
        Undock = 2,
        Split = 3, // Split is the same as Dock, but without a DockPayload
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int ImGuiInputTextCallback(ImGuiInputTextCallbackData* data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void* ImGuiMemAllocFunc(nuint sz, void* user_data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void ImGuiMemFreeFunc(void* ptr, void* user_data);

    /// <summary>
    /// Typically, you would use ImGuiMouseButton_Left/ImGuiMouseButton_Right/ImGuiMouseButton_Middle here. However, you can use any value from 0..4 included.
    /// </summary>
    public enum ImGuiMouseButton : int
    {
        Left = 0,
        Right = 1,
        Middle = 2,
        COUNT = 5,
    }

    /// <summary>
    /// - ImGuiMouseSource_Mouse                  : Input is coming from an actual mouse.
    /// - ImGuiMouseSource_TouchScreen            : Input is coming from a touch screen (no hovering prior to initial press, less precise initial press aiming, dual-axis wheeling possible).
    /// - ImGuiMouseSource_Pen                    : Input is coming from a pressure/magnetic pen (often used in conjunction with high-sampling rates).
    /// </summary>
    public enum ImGuiMouseSource : int
    {
        Mouse = 0,
        TouchScreen = 1,
        Pen = 2,
        COUNT = 3,
    }

    /// <summary>
    /// A selection request (generally emitted by Selectable(), Checkbox() calls)
    /// See BeginMultiSelect() for details.
    /// </summary>
    public enum ImGuiSelectionRequestType : int
    {
        None = 0,
        SetAll = 1,
        SetRange = 2,
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void ImGuiSizeCallback(ImGuiSizeCallbackData* data);

    public enum ImGuiSortDirection : int
    {
        None = 0,
        Ascending = 1, // Ascending = 0->9, A->Z etc.
        Descending = 2, // Descending = 9->0, Z->A etc.
    }

    public static class Constants
    {
        public const string IMGUI_VERSION = "1.92.2";
        public const int IMGUI_VERSION_NUM = 19220;
        public const string IMGUI_PAYLOAD_TYPE_COLOR_3F = "_COL3F";
        public const string IMGUI_PAYLOAD_TYPE_COLOR_4F = "_COL4F";
    }
}
