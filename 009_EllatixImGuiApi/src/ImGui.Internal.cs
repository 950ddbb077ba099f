/*
 * Exposes a few functions from ImGui's internal API as static methods of ImGui.Internal, which
 * derives from ImGui, so code using it sees the public API as well. Each public method forwards to
 * the nested PInvoke class. That class hides ImGui.PInvoke with new while also inheriting it, so
 * PInvoke.X inside Internal finds the internal entry points and still reaches the public ones.
 * ImGuiWindowPtr and ImDrawListPtr become raw pointers, and Bool8 results become bool, through
 * implicit conversions.
 */
using System.Runtime.InteropServices;
using Ellatix.ImGuiApi.Internal;

namespace Ellatix.ImGuiApi;

public abstract unsafe partial class ImGui
{
    /// <summary>
    /// Functions of ImGui's internal API (imgui_internal.h).
    /// </summary>
    public abstract partial class Internal : ImGui
    {
        /// <summary>
        /// Returns the window made current by the most recent Begin, wrapped in ImGuiWindowPtr;
        /// ImGui keeps ownership of it.
        /// </summary>
        public static ImGuiWindowPtr GetCurrentWindow() => PInvoke.GetCurrentWindow();

        /// <summary>
        /// The ID of the item currently held active, or 0 when none is; the resize IDs below can be
        /// compared against it.
        /// </summary>
        public static ImGuiID GetActiveID() => PInvoke.GetActiveID();

        public static bool TempInputIsActive(ImGuiID id) => PInvoke.TempInputIsActive(id);

        public static ImGuiWindowPtr GetTopMostPopupModal() => PInvoke.GetTopMostPopupModal();

        /// <summary>
        /// flags defaults to 0, meaning no extra focus-request options.
        /// </summary>
        public static void FocusWindow(ImGuiWindowPtr window, ImGuiFocusRequestFlags flags = 0) => PInvoke.FocusWindow(window, flags);

        /// <summary>
        /// n picks one of the window's resize corners, and the returned ID matches GetActiveID
        /// while that corner is being dragged.
        /// </summary>
        public static ImGuiID GetWindowResizeCornerID(ImGuiWindowPtr window, int n) => PInvoke.GetWindowResizeCornerID(window, n);

        public static ImGuiID GetWindowResizeBorderID(ImGuiWindowPtr window, ImGuiDir dir) => PInvoke.GetWindowResizeBorderID(window, dir);

        public static void SeparatorEx(ImGuiSeparatorFlags flags, float thickness = 1f) => PInvoke.SeparatorEx(flags, thickness);

        public static void EndColumns() => PInvoke.EndColumns();

        /// <summary>
        /// Whether the key is one of the left or right Ctrl, Shift, Alt and Super keys.
        /// </summary>
        public static bool IsLRModKey(ImGuiKey key) => key is >= ImGuiKey.LeftCtrl and <= ImGuiKey.RightSuper;

        /// <summary>
        /// name is pinned only for the call and read as a zero-terminated UTF-8 label. id is passed
        /// separately, so the table's identity need not come from hashing name; outer_size defaults
        /// to (0, 0).
        /// </summary>
        public static bool BeginTableEx(ImString name, ImGuiID id, int columns_count, ImGuiTableFlags flags = ImGuiTableFlags.None, in float2 outer_size = default, float inner_width = 0f)
        {
            fixed (byte* namePtr = &name.GetPinnableReference())
                return PInvoke.BeginTableEx(namePtr, id, columns_count, flags, outer_size, inner_width);
        }

        /// <summary>
        /// col is a raw packed uint rather than an ImColor8, and sz is the size of the mark in
        /// pixels, drawn on the given list.
        /// </summary>
        public static void RenderCheckMark(ImDrawListPtr draw_list, float2 pos, uint col, float sz) => PInvoke.RenderCheckMark(draw_list, pos, col, sz);

        public new unsafe partial class PInvoke : ImGui.PInvoke
        {
            [LibraryImport(Interop.LibraryName, EntryPoint = "igGetCurrentWindow")]
            public static partial ImGuiWindow* GetCurrentWindow();

            [LibraryImport(Interop.LibraryName, EntryPoint = "igGetActiveID")]
            public static partial ImGuiID GetActiveID();

            /// <summary>
            /// The byte-sized Bool8 result converts to bool implicitly in TempInputIsActive above.
            /// </summary>
            [LibraryImport(Interop.LibraryName, EntryPoint = "igTempInputIsActive")]
            public static partial Bool8 TempInputIsActive(ImGuiID id);

            [LibraryImport(Interop.LibraryName, EntryPoint = "igGetTopMostPopupModal")]
            public static partial ImGuiWindow* GetTopMostPopupModal();

            [LibraryImport(Interop.LibraryName, EntryPoint = "igFocusWindow")]
            public static partial void FocusWindow(ImGuiWindow* window, ImGuiFocusRequestFlags flags);

            [LibraryImport(Interop.LibraryName, EntryPoint = "igGetWindowResizeCornerID")]
            public static partial ImGuiID GetWindowResizeCornerID(ImGuiWindow* window, int n);

            [LibraryImport(Interop.LibraryName, EntryPoint = "igGetWindowResizeBorderID")]
            public static partial ImGuiID GetWindowResizeBorderID(ImGuiWindow* window, ImGuiDir dir);

            [LibraryImport(Interop.LibraryName, EntryPoint = "igSeparatorEx")]
            public static partial void SeparatorEx(ImGuiSeparatorFlags flags, float thickness);

            [LibraryImport(Interop.LibraryName, EntryPoint = "igEndColumns")]
            public static partial void EndColumns();

            /// <summary>
            /// Takes the same table arguments as igBeginTable, plus the explicit ID; a true result
            /// must be followed by EndTable.
            /// </summary>
            [LibraryImport(Interop.LibraryName, EntryPoint = "igBeginTableEx")]
            public static partial Bool8 BeginTableEx(byte* name, ImGuiID id, int columns_count, ImGuiTableFlags flags, float2 outer_size, float inner_width);

            [LibraryImport(Interop.LibraryName, EntryPoint = "igRenderCheckMark")]
            public static partial void RenderCheckMark(ImDrawList* draw_list, float2 pos, uint col, float sz);
        }
    }
}
