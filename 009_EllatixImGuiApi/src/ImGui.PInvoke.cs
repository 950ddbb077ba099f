/*
 * Declares the native Dear ImGui entry points as static partial methods whose bodies the
 * LibraryImport source generator writes, all bound to the library named by Interop.LibraryName.
 * Calls pass raw pointers and blittable structs (float2, float4, Bool8, flag enums) straight
 * through, so the wrapper methods and pointer structs must pin strings and convert results
 * themselves. Nearly every call acts on the context made current by SetCurrentContext, and
 * frame-scoped calls are only valid between NewFrame and Render. Many calls come in Begin/End or
 * Push/Pop pairs, and ImGui requires these to be balanced within each frame.
 */
using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi;

public abstract unsafe partial class ImGui
{
    /// <summary>
    /// The native entry points: ImGui functions under their name with the ig prefix (overloads
    /// told apart by a suffix), member functions of a struct as Struct_Function taking it first.
    /// Strings are zero-terminated UTF-8, bool results come back as one byte.
    /// </summary>
    public unsafe partial class PInvoke
    {
        /// <summary>
        /// A null shared_font_atlas makes the new context create and own its own atlas; a non-null
        /// atlas is shared and stays owned by the caller. The returned pointer is the handle that
        /// SetCurrentContext and DestroyContext take.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igCreateContext")]
        public static partial ImGuiContext* CreateContext(ImFontAtlas* shared_font_atlas);

        /// <summary>
        /// A null ctx destroys the current context. Pointers obtained from that context through
        /// GetIO, GetStyle or GetDrawData are dangling afterwards.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igDestroyContext")]
        public static partial void DestroyContext(ImGuiContext* ctx);

        /// <summary>
        /// Returns null when no context is current, which ImGuiContextPtr.IsNotNull detects.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetCurrentContext")]
        public static partial ImGuiContext* GetCurrentContext();

        /// <summary>
        /// ImGui holds one global current context, and every call below that takes no explicit self
        /// pointer acts on it, so switching contexts between frames redirects all of them.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetCurrentContext")]
        public static partial void SetCurrentContext(ImGuiContext* ctx);

        /// <summary>
        /// The IO struct belongs to the current context and stays valid until that context is
        /// destroyed; ImGuiIOPtr reads and writes its fields in place.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetIO")]
        public static partial ImGuiIO* GetIO();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetPlatformIO")]
        public static partial ImGuiPlatformIO* GetPlatformIO();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetStyle")]
        public static partial ImGuiStyle* GetStyle();

        /// <summary>
        /// A frame runs NewFrame, then the widget calls, then Render; Render ends the frame itself
        /// if EndFrame has not already been called.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igNewFrame")]
        public static partial void NewFrame();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igEndFrame")]
        public static partial void EndFrame();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igRender")]
        public static partial void Render();

        /// <summary>
        /// The draw data is filled in by Render and stays valid until the next NewFrame, so a
        /// renderer must consume it in between.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetDrawData")]
        public static partial ImDrawData* GetDrawData();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetFrameCount")]
        public static partial int GetFrameCount();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetMainViewport")]
        public static partial ImGuiViewport* GetMainViewport();

        /// <summary>
        /// Returns null when no viewport's PlatformHandle matches, so callers must check before
        /// using the result.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igFindViewportByPlatformHandle")]
        public static partial ImGuiViewport* FindViewportByPlatformHandle(nint platform_handle);

        /// <summary>
        /// In multi-viewport setups this runs after Render and before RenderPlatformWindowsDefault;
        /// both arguments of the latter go to the platform and renderer callbacks and may be zero.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igUpdatePlatformWindows")]
        public static partial void UpdatePlatformWindows();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igRenderPlatformWindowsDefault")]
        public static partial void RenderPlatformWindowsDefault(nint platform_render_arg, nint renderer_render_arg);

        /// <summary>
        /// A null p_open shows no close button; otherwise the byte is cleared when the user closes
        /// the window. End must be called whatever Begin returns.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igBegin")]
        public static partial Bool8 Begin(byte* name, Bool8* p_open, ImGuiWindowFlags flags);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igEnd")]
        public static partial void End();

        /// <summary>
        /// As with Begin, EndChild must follow even when BeginChild returns false.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igBeginChild")]
        public static partial Bool8 BeginChild(byte* str_id, float2 size, ImGuiChildFlags child_flags, ImGuiWindowFlags window_flags);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igEndChild")]
        public static partial void EndChild();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igIsWindowAppearing")]
        public static partial Bool8 IsWindowAppearing();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igIsWindowFocused")]
        public static partial Bool8 IsWindowFocused(ImGuiFocusedFlags flags);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igIsWindowHovered")]
        public static partial Bool8 IsWindowHovered(ImGuiHoveredFlags flags);

        /// <summary>
        /// The list belongs to the current window and the current frame; it is the pointer the
        /// ImDrawListExtensions methods draw into.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetWindowDrawList")]
        public static partial ImDrawList* GetWindowDrawList();

        /// <summary>
        /// The foreground list draws over every window and the background list behind them all; a
        /// null viewport, such as ImGuiViewportPtr.Null, leaves the choice of viewport to ImGui.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetForegroundDrawList")]
        public static partial ImDrawList* GetForegroundDrawList(ImGuiViewport* viewport);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetBackgroundDrawList")]
        public static partial ImDrawList* GetBackgroundDrawList(ImGuiViewport* viewport);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetWindowViewport")]
        public static partial ImGuiViewport* GetWindowViewport();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetWindowPos")]
        public static partial float2 GetWindowPos();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetWindowSize")]
        public static partial float2 GetWindowSize();

        /// <summary>
        /// This affects only the next Begin. pivot (0.5, 0.5) anchors the window's center at pos,
        /// so with pos from GetCenter at (500, 350), a 200 by 100 window gets its top-left corner
        /// at (400, 300).
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetNextWindowPos")]
        public static partial void SetNextWindowPos(float2 pos, ImGuiCond cond, float2 pivot);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetNextWindowSize")]
        public static partial void SetNextWindowSize(float2 size, ImGuiCond cond);

        /// <summary>
        /// custom_callback is a native function pointer, with 0 meaning no callback;
        /// custom_callback_data is handed back to it unchanged.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetNextWindowSizeConstraints")]
        public static partial void SetNextWindowSizeConstraints(float2 size_min, float2 size_max, nint custom_callback, void* custom_callback_data);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetNextWindowClass")]
        public static partial void SetNextWindowClass(ImGuiWindowClass* window_class);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetNextWindowViewport")]
        public static partial void SetNextWindowViewport(ImGuiID viewport_id);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetWindowPos")]
        public static partial void SetWindowPos(float2 pos, ImGuiCond cond);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetWindowSize")]
        public static partial void SetWindowSize(float2 size, ImGuiCond cond);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetScrollY")]
        public static partial float GetScrollY();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetScrollMaxY")]
        public static partial float GetScrollMaxY();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetScrollY")]
        public static partial void SetScrollY(float scroll_y);

        /// <summary>
        /// Overrides the io capture flag for the next frame only, so the host application knows
        /// whether to keep the input for itself.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetNextFrameWantCaptureMouse")]
        public static partial void SetNextFrameWantCaptureMouse(Bool8 want_capture_mouse);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetNextFrameWantCaptureKeyboard")]
        public static partial void SetNextFrameWantCaptureKeyboard(Bool8 want_capture_keyboard);

        /// <summary>
        /// Every PushFont needs a matching PopFont in the same frame.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igPushFont")]
        public static partial void PushFont(ImFont* font, float font_size_base);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igPopFont")]
        public static partial void PopFont();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetFont")]
        public static partial ImFont* GetFont();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetFontSize")]
        public static partial float GetFontSize();

        /// <summary>
        /// Both overloads push onto the same color stack, so PopStyleColor(3) undoes three pushes
        /// regardless of which overload made each one.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igPushStyleColor_U32")]
        public static partial void PushStyleColor_U32(ImGuiCol idx, uint col);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igPushStyleColor_Vec4")]
        public static partial void PushStyleColor_Vec4(ImGuiCol idx, float4 col);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igPopStyleColor")]
        public static partial void PopStyleColor(int count);

        /// <summary>
        /// Points at the color's entry in the current style table, the same memory
        /// ImGuiStylePtr.Colors exposes, so a write through it recolors the style.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetStyleColorVec4")]
        public static partial float4* GetStyleColorVec4(ImGuiCol idx);

        /// <summary>
        /// The overload must match the variable's type: single-float variables use _Float and
        /// two-component ones _Vec2, because ImGui rejects a mismatch.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igPushStyleVar_Float")]
        public static partial void PushStyleVar_Float(ImGuiStyleVar idx, float val);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igPushStyleVar_Vec2")]
        public static partial void PushStyleVar_Vec2(ImGuiStyleVar idx, float2 val);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igPopStyleVar")]
        public static partial void PopStyleVar(int count);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igPushItemFlag")]
        public static partial void PushItemFlag(ImGuiItemFlags option, Bool8 enabled);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igPopItemFlag")]
        public static partial void PopItemFlag();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igPushItemWidth")]
        public static partial void PushItemWidth(float item_width);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igPopItemWidth")]
        public static partial void PopItemWidth();

        /// <summary>
        /// Applies only to the next item, whereas PushItemWidth lasts until the matching
        /// PopItemWidth.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetNextItemWidth")]
        public static partial void SetNextItemWidth(float item_width);

        /// <summary>
        /// wrap_local_pos_x of 0 wraps at the right edge of the window, a negative value disables
        /// wrapping, and a positive value wraps at that local x.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igPushTextWrapPos")]
        public static partial void PushTextWrapPos(float wrap_local_pos_x);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igPopTextWrapPos")]
        public static partial void PopTextWrapPos();

        /// <summary>
        /// Multiplies the color's alpha by the style's Alpha before packing, which
        /// ColorConvertFloat4ToU32 below does not do. With alpha 1 and style Alpha 0.5, the packed
        /// alpha is 0.5 * 255 + 0.5 truncated, giving 128.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetColorU32_Vec4")]
        public static partial uint GetColorU32_Vec4(float4 col);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igColorConvertFloat4ToU32")]
        public static partial uint ColorConvertFloat4ToU32(float4 col);

        /// <summary>
        /// h, s and v run from 0 to 1 and the results are written through the three pointers; h 0,
        /// s 1, v 1 gives r 1, g 0, b 0.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igColorConvertHSVtoRGB")]
        public static partial void ColorConvertHSVtoRGB(float h, float s, float v, float* out_r, float* out_g, float* out_b);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSeparator")]
        public static partial void Separator();

        /// <summary>
        /// offset_from_start_x 0 places the next item right after the previous one, and spacing -1
        /// uses the style's horizontal ItemSpacing.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igSameLine")]
        public static partial void SameLine(float offset_from_start_x, float spacing);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igNewLine")]
        public static partial void NewLine();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSpacing")]
        public static partial void Spacing();

        /// <summary>
        /// Reserves layout space of the given size without drawing anything.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igDummy")]
        public static partial void Dummy(float2 size);

        /// <summary>
        /// An indent_w of 0 uses the style's IndentSpacing; Unindent should be given the same value
        /// to return to the earlier position.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igIndent")]
        public static partial void Indent(float indent_w);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igUnindent")]
        public static partial void Unindent(float indent_w);

        /// <summary>
        /// Everything laid out between BeginGroup and EndGroup counts as a single item, so
        /// IsItemHovered and GetItemRectMin after EndGroup refer to the whole group.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igBeginGroup")]
        public static partial void BeginGroup();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igEndGroup")]
        public static partial void EndGroup();

        /// <summary>
        /// Local cursor positions are relative to the window and include scrolling, while the
        /// screen variants are absolute. For a window at (100, 50) with no scroll, local (8, 30) is
        /// screen (108, 80).
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetCursorPos")]
        public static partial float2 GetCursorPos();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetCursorPos")]
        public static partial void SetCursorPos(float2 local_pos);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetCursorPosX")]
        public static partial void SetCursorPosX(float local_x);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetCursorPosY")]
        public static partial void SetCursorPosY(float local_y);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetCursorScreenPos")]
        public static partial float2 GetCursorScreenPos();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetCursorScreenPos")]
        public static partial void SetCursorScreenPos(float2 pos);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetContentRegionAvail")]
        public static partial float2 GetContentRegionAvail();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetTextLineHeight")]
        public static partial float GetTextLineHeight();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetTextLineHeightWithSpacing")]
        public static partial float GetTextLineHeightWithSpacing();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetFrameHeight")]
        public static partial float GetFrameHeight();

        /// <summary>
        /// A null text_end reads up to the terminator, a wrap_width below 0 disables wrapping, and
        /// with hide_text_after_double_hash set, anything from "##" onward is left out of the
        /// measurement.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igCalcTextSize")]
        public static partial float2 CalcTextSize(byte* text, byte* text_end, Bool8 hide_text_after_double_hash, float wrap_width);

        /// <summary>
        /// Pushed IDs are combined into the ID stack that every later label hashes against, so two
        /// widgets with the same label stay distinct in different scopes; each push needs a PopID.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igPushID_Str")]
        public static partial void PushID_Str(byte* str_id);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igPushID_Int")]
        public static partial void PushID_Int(int int_id);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igPopID")]
        public static partial void PopID();

        /// <summary>
        /// The result is the hash of str_id combined with the current ID stack, so the same string
        /// in the same scope always gives the same ID.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetID_Str")]
        public static partial ImGuiID GetID_Str(byte* str_id);

        /// <summary>
        /// Text is printed as is, without format parsing, from text to text_end, and a null end
        /// reads up to the terminator.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igTextUnformatted")]
        public static partial void TextUnformatted(byte* text, byte* text_end);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igLabelText")]
        public static partial void LabelText(byte* label, byte* text);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSeparatorText")]
        public static partial void SeparatorText(byte* label);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igBullet")]
        public static partial void Bullet();

        /// <summary>
        /// A size of (0, 0) fits the button to its label; the result is true only on the frame the
        /// click completes.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igButton")]
        public static partial Bool8 Button(byte* label, float2 size);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSmallButton")]
        public static partial Bool8 SmallButton(byte* label);

        /// <summary>
        /// Needs a non-zero size, since an invisible button has no label to size itself from; it
        /// still takes input and reports clicks like Button.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igInvisibleButton")]
        public static partial Bool8 InvisibleButton(byte* str_id, float2 size, ImGuiButtonFlags flags);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igArrowButton")]
        public static partial Bool8 ArrowButton(byte* str_id, ImGuiDir dir);

        /// <summary>
        /// v is read to draw the box and flipped in place when clicked, with the result true on
        /// that frame.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igCheckbox")]
        public static partial Bool8 Checkbox(byte* label, Bool8* v);

        /// <summary>
        /// The box shows checked when all bits of flags_value are set in flags. With flags 0b0101
        /// and flags_value 0b0100, it is checked, and clicking it clears that bit, leaving 0b0001.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igCheckboxFlags")]
        public static partial Bool8 CheckboxFlags(byte* label, int* flags, int flags_value);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igRadioButton")]
        public static partial Bool8 RadioButton(byte* label, Bool8 active);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igImage")]
        public static partial void Image(ImTextureRef tex_ref, float2 image_size, float2 uv0, float2 uv1);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igImageWithBg")]
        public static partial void ImageWithBg(ImTextureRef tex_ref, float2 image_size, float2 uv0, float2 uv1, float4 bg_col, float4 tint_col);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igImageButton")]
        public static partial Bool8 ImageButton(byte* str_id, ImTextureRef tex_ref, float2 image_size, float2 uv0, float2 uv1, float4 bg_col, float4 tint_col);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igBeginCombo")]
        public static partial Bool8 BeginCombo(byte* label, byte* preview_value, ImGuiComboFlags flags);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igEndCombo")]
        public static partial void EndCombo();

        /// <summary>
        /// items must hold items_count zero-terminated strings. current_item is read and written in
        /// place, and popup_max_height_in_items of -1 uses the default height.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igCombo_Str_arr")]
        public static partial Bool8 Combo_Str_arr(byte* label, int* current_item, byte** items, int items_count, int popup_max_height_in_items);

        /// <summary>
        /// Items are packed one after another, each ending with a zero, and the list ends with an
        /// extra zero, so "A\0B\0\0" gives two items.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igCombo_Str")]
        public static partial Bool8 Combo_Str(byte* label, int* current_item, byte* items_separated_by_zeros, int popup_max_height_in_items);

        /// <summary>
        /// getter is a native function pointer called with user_data and an item index to obtain
        /// each label, so only visible items are fetched.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igCombo_FnStrPtr")]
        public static partial Bool8 Combo_FnStrPtr(byte* label, int* current_item, nint getter, nint user_data, int items_count, int popup_max_height_in_items);

        /// <summary>
        /// data_type says how to read p_data, p_min and p_max; null bounds leave the value
        /// unbounded, and a null format uses the type's default.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igDragScalar")]
        public static partial Bool8 DragScalar(byte* label, ImGuiDataType data_type, void* p_data, float v_speed, void* p_min, void* p_max, byte* format, ImGuiSliderFlags flags);

        /// <summary>
        /// p_data points at components consecutive values of data_type, each getting its own field;
        /// components 3 with float edits three floats.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igDragScalarN")]
        public static partial Bool8 DragScalarN(byte* label, ImGuiDataType data_type, void* p_data, int components, float v_speed, void* p_min, void* p_max, byte* format, ImGuiSliderFlags flags);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSliderScalar")]
        public static partial Bool8 SliderScalar(byte* label, ImGuiDataType data_type, void* p_data, void* p_min, void* p_max, byte* format, ImGuiSliderFlags flags);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSliderScalarN")]
        public static partial Bool8 SliderScalarN(byte* label, ImGuiDataType data_type, void* p_data, int components, void* p_min, void* p_max, byte* format, ImGuiSliderFlags flags);

        /// <summary>
        /// A null p_step hides the step buttons; p_step_fast is the step used while Ctrl is held.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igInputScalar")]
        public static partial Bool8 InputScalar(byte* label, ImGuiDataType data_type, void* p_data, void* p_step, void* p_step_fast, byte* format, ImGuiInputTextFlags flags);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igInputScalarN")]
        public static partial Bool8 InputScalarN(byte* label, ImGuiDataType data_type, void* p_data, int components, void* p_step, void* p_step_fast, byte* format, ImGuiInputTextFlags flags);

        /// <summary>
        /// buf_size counts the terminator, so a 16-byte buffer holds at most 15 bytes of text;
        /// callback is a native function pointer, 0 for none, given user_data.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igInputText")]
        public static partial Bool8 InputText(byte* label, byte* buf, nuint buf_size, ImGuiInputTextFlags flags, nint callback, nint user_data);

        /// <summary>
        /// The color components are edited in place in the 0 to 1 range, and the result is true on
        /// frames where they changed.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igColorEdit3")]
        public static partial Bool8 ColorEdit3(byte* label, float3* col, ImGuiColorEditFlags flags);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igColorEdit4")]
        public static partial Bool8 ColorEdit4(byte* label, float4* col, ImGuiColorEditFlags flags);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igColorPicker3")]
        public static partial Bool8 ColorPicker3(byte* label, float3* col, ImGuiColorEditFlags flags);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igColorButton")]
        public static partial Bool8 ColorButton(byte* desc_id, float4 col, ImGuiColorEditFlags flags, float2 size);

        /// <summary>
        /// TreePop is only due when this returns true, unless the NoTreePushOnOpen flag is set, in
        /// which case nothing is pushed.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igTreeNodeEx")]
        public static partial Bool8 TreeNodeEx(byte* label, ImGuiTreeNodeFlags flags);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igTreePop")]
        public static partial void TreePop();

        /// <summary>
        /// Unlike TreeNodeEx, this never pushes onto the tree stack, so no TreePop follows. A
        /// non-null p_visible adds a close button that clears the byte.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igCollapsingHeader")]
        public static partial Bool8 CollapsingHeader(byte* label, Bool8* p_visible, ImGuiTreeNodeFlags flags);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSelectable")]
        public static partial Bool8 Selectable(byte* label, Bool8 selected, ImGuiSelectableFlags flags, float2 size);

        /// <summary>
        /// Returns false unless the window was begun with the MenuBar flag; EndMenuBar is only
        /// called after a true result.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igBeginMenuBar")]
        public static partial Bool8 BeginMenuBar();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igEndMenuBar")]
        public static partial void EndMenuBar();

        /// <summary>
        /// EndMenu is only called when BeginMenu returned true; enabled false greys the menu out.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igBeginMenu")]
        public static partial Bool8 BeginMenu(byte* label, Bool8 enabled);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igEndMenu")]
        public static partial void EndMenu();

        /// <summary>
        /// shortcut is only displayed and does not react to any key; a null pointer shows no
        /// shortcut.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igMenuItem")]
        public static partial Bool8 MenuItem(byte* label, byte* shortcut, Bool8 selected, Bool8 enabled);

        /// <summary>
        /// EndTooltip is only called when BeginTooltip returned true.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igBeginTooltip")]
        public static partial Bool8 BeginTooltip();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igEndTooltip")]
        public static partial void EndTooltip();

        /// <summary>
        /// str_id is hashed against the current ID stack, so OpenPopup and the matching BeginPopup
        /// must run under the same pushed IDs.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igOpenPopup")]
        public static partial void OpenPopup(byte* str_id, ImGuiPopupFlags popup_flags);

        /// <summary>
        /// EndPopup is only called after a true result from BeginPopup, BeginPopupContextItem or
        /// BeginPopupModal.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igBeginPopup")]
        public static partial Bool8 BeginPopup(byte* str_id, ImGuiWindowFlags flags);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igBeginPopupContextItem")]
        public static partial Bool8 BeginPopupContextItem(byte* str_id, ImGuiPopupFlags popup_flags);

        /// <summary>
        /// Blocks interaction with the windows behind it while open; a non-null p_open adds a close
        /// button that clears the byte.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igBeginPopupModal")]
        public static partial Bool8 BeginPopupModal(byte* name, Bool8* p_open, ImGuiWindowFlags flags);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igIsPopupOpen_Str")]
        public static partial Bool8 IsPopupOpen(byte* str_id, ImGuiPopupFlags flags);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igEndPopup")]
        public static partial void EndPopup();

        /// <summary>
        /// EndTabBar is only called when BeginTabBar returned true; likewise EndTabItem after a
        /// true BeginTabItem.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igBeginTabBar")]
        public static partial Bool8 BeginTabBar(byte* str_id, ImGuiTabBarFlags flags);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igEndTabBar")]
        public static partial void EndTabBar();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igBeginTabItem")]
        public static partial Bool8 BeginTabItem(byte* label, Bool8* p_open, ImGuiTabItemFlags flags);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igEndTabItem")]
        public static partial void EndTabItem();

        /// <summary>
        /// Calls nest, and EndDisabled must match every BeginDisabled even when disabled is false.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igBeginDisabled")]
        public static partial void BeginDisabled(Bool8 disabled);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igEndDisabled")]
        public static partial void EndDisabled();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetItemDefaultFocus")]
        public static partial void SetItemDefaultFocus();

        /// <summary>
        /// offset 0 focuses the next widget and -1 the previous one.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetKeyboardFocusHere")]
        public static partial void SetKeyboardFocusHere(int offset);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetNextItemAllowOverlap")]
        public static partial void SetNextItemAllowOverlap();

        /// <summary>
        /// EndTable is only called when BeginTable returned true. TableSetupColumn,
        /// TableSetupScrollFreeze and TableHeadersRow belong right after it, before the first row.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igBeginTable")]
        public static partial Bool8 BeginTable(byte* str_id, int columns, ImGuiTableFlags flags, float2 outer_size, float inner_width);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igEndTable")]
        public static partial void EndTable();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igTableNextRow")]
        public static partial void TableNextRow(ImGuiTableRowFlags row_flags, float min_row_height);

        /// <summary>
        /// Moves to the next column, wrapping to a new row after the last one; false means the cell
        /// is clipped and its contents can be skipped.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igTableNextColumn")]
        public static partial Bool8 TableNextColumn();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igTableSetColumnIndex")]
        public static partial Bool8 TableSetColumnIndex(int column_n);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igTableSetupColumn")]
        public static partial void TableSetupColumn(byte* label, ImGuiTableColumnFlags flags, float init_width_or_weight, ImGuiID user_id);

        /// <summary>
        /// cols and rows give how many leading columns and top rows stay in view while scrolling;
        /// 0, 1 keeps the header row fixed.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igTableSetupScrollFreeze")]
        public static partial void TableSetupScrollFreeze(int cols, int rows);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igTableHeadersRow")]
        public static partial void TableHeadersRow();

        /// <summary>
        /// Returns null when the table has no sorting; otherwise the specs stay valid until the
        /// next frame, and their Specs field points at the sorted columns.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igTableGetSortSpecs")]
        public static partial ImGuiTableSortSpecs* TableGetSortSpecs();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igColumns")]
        public static partial void Columns(int count, byte* id, Bool8 borders);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igNextColumn")]
        public static partial void NextColumn();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetColumnWidth")]
        public static partial float GetColumnWidth(int column_index);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetColumnWidth")]
        public static partial void SetColumnWidth(int column_index, float width);

        /// <summary>
        /// Like the other IsItem queries, this looks at the last item submitted, so it must come
        /// right after that item's call.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igIsItemHovered")]
        public static partial Bool8 IsItemHovered(ImGuiHoveredFlags flags);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igIsItemActive")]
        public static partial Bool8 IsItemActive();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igIsItemFocused")]
        public static partial Bool8 IsItemFocused();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igIsItemClicked")]
        public static partial Bool8 IsItemClicked(ImGuiMouseButton mouse_button);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igIsItemDeactivated")]
        public static partial Bool8 IsItemDeactivated();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igIsItemToggledOpen")]
        public static partial Bool8 IsItemToggledOpen();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igIsAnyItemHovered")]
        public static partial Bool8 IsAnyItemHovered();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igIsAnyItemActive")]
        public static partial Bool8 IsAnyItemActive();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igIsAnyItemFocused")]
        public static partial Bool8 IsAnyItemFocused();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetItemRectMin")]
        public static partial float2 GetItemRectMin();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetItemRectMax")]
        public static partial float2 GetItemRectMax();

        /// <summary>
        /// With repeat true, a held key also reports true at the key-repeat rate after the first
        /// press.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igIsKeyPressed")]
        public static partial Bool8 IsKeyPressed(ImGuiKey key, Bool8 repeat);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igIsMouseDown")]
        public static partial Bool8 IsMouseDown(ImGuiMouseButton button);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igIsMouseClicked")]
        public static partial Bool8 IsMouseClicked(ImGuiMouseButton button, Bool8 repeat);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igIsMouseDoubleClicked")]
        public static partial Bool8 IsMouseDoubleClicked(ImGuiMouseButton button);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igIsMouseHoveringRect")]
        public static partial Bool8 IsMouseHoveringRect(float2 r_min, float2 r_max, Bool8 clip);

        /// <summary>
        /// A lock_threshold below 0 uses the drag threshold from io; the same rule applies to
        /// GetMouseDragDelta.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igIsMouseDragging")]
        public static partial Bool8 IsMouseDragging(ImGuiMouseButton button, float lock_threshold);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetMousePos")]
        public static partial float2 GetMousePos();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetMouseDragDelta")]
        public static partial float2 GetMouseDragDelta(ImGuiMouseButton button, float lock_threshold);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igResetMouseDragDelta")]
        public static partial void ResetMouseDragDelta(ImGuiMouseButton button);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetMouseCursor")]
        public static partial void SetMouseCursor(ImGuiMouseCursor cursor_type);

        /// <summary>
        /// The returned text belongs to ImGui and may change on the next clipboard call, so it
        /// should be copied before then.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetClipboardText")]
        public static partial byte* GetClipboardText();

        [LibraryImport(Interop.LibraryName, EntryPoint = "igSetClipboardText")]
        public static partial void SetClipboardText(byte* text);

        /// <summary>
        /// Allocates w * h pixels in format; an RGBA32 texture of 64 by 64 takes 64 * 64 * 4 =
        /// 16384 bytes, with a pitch of 256.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "ImTextureData_Create")]
        public static partial void ImTextureData_Create(ImTextureData* self, ImTextureFormat format, int w, int h);

        [LibraryImport(Interop.LibraryName, EntryPoint = "ImTextureData_DestroyPixels")]
        public static partial void ImTextureData_DestroyPixels(ImTextureData* self);

        [LibraryImport(Interop.LibraryName, EntryPoint = "ImTextureData_GetPixels")]
        public static partial void* ImTextureData_GetPixels(ImTextureData* self);

        /// <summary>
        /// Returns the pixel base plus y * pitch + x * bytes per pixel; for (2, 1) in that 64-wide
        /// RGBA32 texture the offset is 256 + 8 = 264.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "ImTextureData_GetPixelsAt")]
        public static partial void* ImTextureData_GetPixelsAt(ImTextureData* self, int x, int y);

        [LibraryImport(Interop.LibraryName, EntryPoint = "ImTextureData_GetSizeInBytes")]
        public static partial int ImTextureData_GetSizeInBytes(ImTextureData* self);

        [LibraryImport(Interop.LibraryName, EntryPoint = "ImTextureData_GetPitch")]
        public static partial int ImTextureData_GetPitch(ImTextureData* self);

        [LibraryImport(Interop.LibraryName, EntryPoint = "ImTextureData_GetTexRef")]
        public static partial ImTextureRef ImTextureData_GetTexRef(ImTextureData* self);

        [LibraryImport(Interop.LibraryName, EntryPoint = "ImTextureData_GetTexID")]
        public static partial ImTextureID ImTextureData_GetTexID(ImTextureData* self);

        [LibraryImport(Interop.LibraryName, EntryPoint = "ImTextureData_SetTexID")]
        public static partial void ImTextureData_SetTexID(ImTextureData* self, ImTextureID tex_id);

        /// <summary>
        /// Renderers set this after acting on a texture request, so ImGui knows the upload or
        /// destruction is done.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "ImTextureData_SetStatus")]
        public static partial void ImTextureData_SetStatus(ImTextureData* self, ImTextureStatus status);

        /// <summary>
        /// Takes the ref by pointer rather than by value, so callers pass the address of an
        /// ImTextureRef.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "ImTextureRef_GetTexID")]
        public static partial ImTextureID ImTextureRef_GetTexID(ImTextureRef* self);

        [LibraryImport(Interop.LibraryName, EntryPoint = "ImGuiListClipper_End")]
        public static partial void ImGuiListClipper_End(ImGuiListClipper* self);

        [LibraryImport(Interop.LibraryName, EntryPoint = "ImGuiTextFilter_Build")]
        public static partial void ImGuiTextFilter_Build(ImGuiTextFilter* self);

        /// <summary>
        /// ImGui queues each event and applies the queue in arrival order during the next NewFrame,
        /// so all of a frame's input belongs before that call.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "ImGuiIO_AddMousePosEvent")]
        public static partial void ImGuiIO_AddMousePosEvent(ImGuiIO* self, float x, float y);

        [LibraryImport(Interop.LibraryName, EntryPoint = "ImGuiIO_AddMouseButtonEvent")]
        public static partial void ImGuiIO_AddMouseButtonEvent(ImGuiIO* self, int button, Bool8 down);

        [LibraryImport(Interop.LibraryName, EntryPoint = "ImGuiIO_AddKeyEvent")]
        public static partial void ImGuiIO_AddKeyEvent(ImGuiIO* self, ImGuiKey key, Bool8 down);

        [LibraryImport(Interop.LibraryName, EntryPoint = "ImGuiIO_AddKeyAnalogEvent")]
        public static partial void ImGuiIO_AddKeyAnalogEvent(ImGuiIO* self, ImGuiKey key, Bool8 down, float v);

        [LibraryImport(Interop.LibraryName, EntryPoint = "ImGuiIO_AddMouseWheelEvent")]
        public static partial void ImGuiIO_AddMouseWheelEvent(ImGuiIO* self, float wheel_x, float wheel_y);

        [LibraryImport(Interop.LibraryName, EntryPoint = "ImGuiIO_AddFocusEvent")]
        public static partial void ImGuiIO_AddFocusEvent(ImGuiIO* self, Bool8 focused);

        /// <summary>
        /// c is a UTF-32 code point and is queued like the other input events.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "ImGuiIO_AddInputCharacter")]
        public static partial void ImGuiIO_AddInputCharacter(ImGuiIO* self, uint c);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igGetFontBaked")]
        public static partial ImFontBaked* GetFontBaked();

        [LibraryImport(Interop.LibraryName, EntryPoint = "ImFont_GetFontBaked")]
        public static partial ImFontBaked* ImFont_GetFontBaked(ImFont* self, float font_size, float density);

        /// <summary>
        /// c is a single UTF-16 code unit, matching the ushort that ImFontBakedPtr.FindGlyph passes
        /// in.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "ImFontBaked_FindGlyph")]
        public static partial ImFontGlyph* ImFontBaked_FindGlyph(ImFontBaked* self, ushort c);

        /// <summary>
        /// A null font_cfg uses the default font configuration.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "ImFontAtlas_AddFontDefault")]
        public static partial ImFont* ImFontAtlas_AddFontDefault(ImFontAtlas* self, ImFontConfig* font_cfg);

        /// <summary>
        /// The only entry that takes a managed string: StringMarshalling.Utf8 has the generator
        /// convert filename into a temporary zero-terminated UTF-8 copy for the call. A null
        /// glyph_ranges uses the default ranges.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "ImFontAtlas_AddFontFromFileTTF", StringMarshalling = StringMarshalling.Utf8)]
        public static partial ImFont* ImFontAtlas_AddFontFromFileTTF(ImFontAtlas* self, string filename, float size_pixels, ImFontConfig* font_cfg, ushort* glyph_ranges);

        [LibraryImport(Interop.LibraryName, EntryPoint = "ImFontAtlas_Clear")]
        public static partial void ImFontAtlas_Clear(ImFontAtlas* self);

        /// <summary>
        /// Memory from MemAlloc comes from ImGui's allocator and must be released with MemFree, not
        /// with any other allocator.
        /// </summary>
        [LibraryImport(Interop.LibraryName, EntryPoint = "igMemAlloc")]
        public static partial void* MemAlloc(nuint size);

        [LibraryImport(Interop.LibraryName, EntryPoint = "igMemFree")]
        public static partial void MemFree(void* ptr);
    }
}
