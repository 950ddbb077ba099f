/*
 * Exposes Dear ImGui to managed code as static methods that forward to PInvoke, turning managed
 * arguments into the raw pointers the native functions take. Strings, ref values and spans are
 * pinned with fixed only for the length of the native call, and ref bool flags travel through a
 * Bool8 local that is copied back once the call returns. Several helpers build on the others: the
 * Text variants push a colour or wrap position, draw through Text and pop again, and the ref
 * RadioButton and string-array Combo overloads reduce to simpler siblings. Delegates become
 * function pointers and are kept alive until the native call that may invoke them returns. Calls
 * follow ImGui's frame order: a current context, NewFrame, widgets between matching Begin and End
 * calls, then Render before the draw data is read.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Ellatix.ImGuiApi.Internal;
using Ellatix.Localization;

namespace Ellatix.ImGuiApi;

/// <summary>
/// The ImGui functions. Each one pins its strings and values and calls the native entry point of
/// the same name in <see cref="PInvoke"/>; strings go over as zero-terminated UTF-8, a default
/// <see cref="ImString"/> as NULL.
/// </summary>
public abstract unsafe partial class ImGui
{
    /// <summary>
    /// Callback shape for the getter overload of Combo: given the user data and an item index, it
    /// returns the address of that item's zero-terminated name; the native combo calls it once for
    /// each item it needs to show.
    /// </summary>
    public delegate Ptr<byte> ComboGetter(nint userData, int idx);

    /// <summary>
    /// Reports a broken ImGui rule; the native side would assert here.
    /// </summary>
    public static void Assert(bool condition, string message)
    {
        // A false condition throws InvalidOperationException with the given message; a true one
        // returns without any effect.
        if (!condition)
            throw new InvalidOperationException(message);
    }

    #region Context and frame

    public static ImGuiContextPtr CreateContext(ImFontAtlasPtr sharedFontAtlas = default) => PInvoke.CreateContext(sharedFontAtlas);

    public static void DestroyContext(ImGuiContextPtr ctx = default) => PInvoke.DestroyContext(ctx);

    public static ImGuiContextPtr GetCurrentContext() => PInvoke.GetCurrentContext();

    public static void SetCurrentContext(ImGuiContextPtr ctx) => PInvoke.SetCurrentContext(ctx);

    public static ImGuiIOPtr GetIO() => PInvoke.GetIO();

    public static ImGuiPlatformIOPtr GetPlatformIO() => PInvoke.GetPlatformIO();

    public static ImGuiStylePtr GetStyle() => PInvoke.GetStyle();

    /// <summary>
    /// Widget calls belong between NewFrame and Render; ImGui ends the frame inside Render itself,
    /// so EndFrame is only needed for a frame that is not rendered.
    /// </summary>
    public static void NewFrame() => PInvoke.NewFrame();

    public static void EndFrame() => PInvoke.EndFrame();

    public static void Render() => PInvoke.Render();

    /// <summary>
    /// The draw data the last Render made; only valid after a Render.
    /// </summary>
    public static ref ImDrawData GetDrawData() => ref *PInvoke.GetDrawData();

    /// <summary>
    /// The native frame counter goes up by one with each NewFrame.
    /// </summary>
    public static int GetFrameCount() => PInvoke.GetFrameCount();

    public static ImGuiViewportPtr GetMainViewport() => PInvoke.GetMainViewport();

    public static ImGuiViewportPtr FindViewportByPlatformHandle(nint platformHandle) => PInvoke.FindViewportByPlatformHandle(platformHandle);

    /// <summary>
    /// For multi-viewport use these two run after Render, first updating the platform windows and
    /// then drawing them; both native arguments pass through unchanged and default to 0.
    /// </summary>
    public static void UpdatePlatformWindows() => PInvoke.UpdatePlatformWindows();

    public static void RenderPlatformWindowsDefault(nint platformRenderArg = 0, nint rendererRenderArg = 0) => PInvoke.RenderPlatformWindowsDefault(platformRenderArg, rendererRenderArg);

    #endregion

    #region Windows

    /// <summary>
    /// Passes null for the open flag, which ImGui reads as a window without a close button; End
    /// must still follow whatever Begin returns.
    /// </summary>
    public static bool Begin(ImString name, ImGuiWindowFlags flags = ImGuiWindowFlags.None)
    {
        fixed (byte* namePtr = &name.GetPinnableReference())
            return PInvoke.Begin(namePtr, null, flags);
    }

    public static bool Begin(in ImString name, ref bool open, ImGuiWindowFlags flags = ImGuiWindowFlags.None)
    {
        // The flag is copied into a Bool8 local so the native call has a byte it can write
        // through; pressing the close button clears it, and the copy back below then sets open to
        // false.
        Bool8 isOpen = open;
        bool visible;
        fixed (byte* namePtr = &name.GetPinnableReference())
            visible = PInvoke.Begin(namePtr, &isOpen, flags);
        open = isOpen;
        return visible;
    }

    public static void End() => PInvoke.End();

    /// <summary>
    /// A null size turns into (0, 0), which ImGui takes as filling the available space; the call
    /// then lands on the non-nullable overload below. EndChild follows whatever BeginChild returns.
    /// </summary>
    public static bool BeginChild(ImString str_id, in float2? size = null, ImGuiChildFlags child_flags = ImGuiChildFlags.None, ImGuiWindowFlags window_flags = ImGuiWindowFlags.None)
        => BeginChild(str_id, size ?? default, child_flags, window_flags);

    public static bool BeginChild(ImString str_id, in float2 size, ImGuiChildFlags child_flags = ImGuiChildFlags.None, ImGuiWindowFlags window_flags = ImGuiWindowFlags.None)
    {
        fixed (byte* idPtr = &str_id.GetPinnableReference())
            return PInvoke.BeginChild(idPtr, size, child_flags, window_flags);
    }

    public static void EndChild() => PInvoke.EndChild();

    public static bool IsWindowAppearing() => PInvoke.IsWindowAppearing();

    public static bool IsWindowFocused(ImGuiFocusedFlags flags = ImGuiFocusedFlags.None) => PInvoke.IsWindowFocused(flags);

    public static bool IsWindowHovered(ImGuiHoveredFlags flags = ImGuiHoveredFlags.None) => PInvoke.IsWindowHovered(flags);

    public static ImDrawListPtr GetWindowDrawList() => PInvoke.GetWindowDrawList();

    public static ImDrawListPtr GetForegroundDrawList(ImGuiViewportPtr viewport = default) => PInvoke.GetForegroundDrawList(viewport);

    public static ImDrawListPtr GetBackgroundDrawList(ImGuiViewportPtr viewport = default) => PInvoke.GetBackgroundDrawList(viewport);

    public static ImGuiViewportPtr GetWindowViewport() => PInvoke.GetWindowViewport();

    public static float2 GetWindowPos() => PInvoke.GetWindowPos();

    public static float2 GetWindowSize() => PInvoke.GetWindowSize();

    /// <summary>
    /// Width and height both read the full window size and keep a single component, so each costs
    /// one native call.
    /// </summary>
    public static float GetWindowWidth() => PInvoke.GetWindowSize().X;

    public static float GetWindowHeight() => PInvoke.GetWindowSize().Y;

    /// <summary>
    /// A pivot of (0, 0) puts the window's top-left corner at pos, while (0.5, 0.5) centres it
    /// there; ImGuiCond.None applies the value on every frame.
    /// </summary>
    public static void SetNextWindowPos(in float2 pos, ImGuiCond cond = ImGuiCond.None, in float2 pivot = default) => PInvoke.SetNextWindowPos(pos, cond, pivot);

    public static void SetNextWindowSize(in float2 size, ImGuiCond cond = ImGuiCond.None) => PInvoke.SetNextWindowSize(size, cond);

    public static void SetNextWindowSizeConstraints(in float2 size_min, in float2 size_max, ImGuiSizeCallback? custom_callback = null, void* custom_callback_data = null)
    {
        // The delegate only has to live for this call: the native side calls it back within the
        // next Begin of the same frame at the latest, and the caller keeps its own reference.
        var callback = custom_callback is null ? 0 : Marshal.GetFunctionPointerForDelegate(custom_callback);
        PInvoke.SetNextWindowSizeConstraints(size_min, size_max, callback, custom_callback_data);
    }

    public static void SetNextWindowClass(ImGuiWindowClass* window_class) => PInvoke.SetNextWindowClass(window_class);

    public static void SetNextWindowViewport(ImGuiID viewport_id) => PInvoke.SetNextWindowViewport(viewport_id);

    /// <summary>
    /// These act on the current window, so they belong between Begin and End, unlike the
    /// SetNextWindow calls that come before Begin.
    /// </summary>
    public static void SetWindowPos(in float2 pos, ImGuiCond cond = ImGuiCond.None) => PInvoke.SetWindowPos(pos, cond);

    public static void SetWindowSize(in float2 size, ImGuiCond cond = ImGuiCond.None) => PInvoke.SetWindowSize(size, cond);

    public static float GetScrollY() => PInvoke.GetScrollY();

    public static float GetScrollMaxY() => PInvoke.GetScrollMaxY();

    public static void SetScrollY(float scroll_y) => PInvoke.SetScrollY(scroll_y);

    public static void SetNextFrameWantCaptureMouse(bool want_capture_mouse) => PInvoke.SetNextFrameWantCaptureMouse(want_capture_mouse);

    public static void SetNextFrameWantCaptureKeyboard(bool want_capture_keyboard) => PInvoke.SetNextFrameWantCaptureKeyboard(want_capture_keyboard);

    #endregion

    #region Parameter stacks

    /// <summary>
    /// Each PushFont needs a later PopFont; font_size_base sets the size the font is drawn at.
    /// </summary>
    public static void PushFont(ImFontPtr font, float font_size_base) => PInvoke.PushFont(font, font_size_base);

    public static void PopFont() => PInvoke.PopFont();

    public static ImFontPtr GetFont() => PInvoke.GetFont();

    public static ImFontBakedPtr GetFontBaked() => PInvoke.GetFontBaked();

    public static float GetFontSize() => PInvoke.GetFontSize();

    /// <summary>
    /// The colour's type picks the native entry: a packed ImColor8 goes to the U32 variant, a
    /// float4 to the Vec4 variant; both land on the same colour stack.
    /// </summary>
    public static void PushStyleColor(ImGuiCol idx, ImColor8 col) => PInvoke.PushStyleColor_U32(idx, col);

    public static void PushStyleColor(ImGuiCol idx, in float4 col) => PInvoke.PushStyleColor_Vec4(idx, col);

    /// <summary>
    /// Pops the last count pushes at once, so two PushStyleColor calls are undone by
    /// PopStyleColor(2).
    /// </summary>
    public static void PopStyleColor(int count = 1) => PInvoke.PopStyleColor(count);

    /// <summary>
    /// The value's type must match the style variable: a float for scalar variables, a float2 for
    /// vector ones; the overload decides which native entry is used.
    /// </summary>
    public static void PushStyleVar(ImGuiStyleVar idx, float val) => PInvoke.PushStyleVar_Float(idx, val);

    public static void PushStyleVar(ImGuiStyleVar idx, in float2 val) => PInvoke.PushStyleVar_Vec2(idx, val);

    public static void PopStyleVar(int count = 1) => PInvoke.PopStyleVar(count);

    /// <summary>
    /// Item flags, item widths and wrap positions each have their own stack, and each push needs a
    /// matching pop from the same stack.
    /// </summary>
    public static void PushItemFlag(ImGuiItemFlags option, bool enabled) => PInvoke.PushItemFlag(option, enabled);

    public static void PopItemFlag() => PInvoke.PopItemFlag();

    public static void PushItemWidth(float item_width) => PInvoke.PushItemWidth(item_width);

    public static void PopItemWidth() => PInvoke.PopItemWidth();

    public static void SetNextItemWidth(float item_width) => PInvoke.SetNextItemWidth(item_width);

    /// <summary>
    /// A wrap position of 0 wraps at the right edge of the window or column, a negative one turns
    /// wrapping off, and a positive one wraps at that local x.
    /// </summary>
    public static void PushTextWrapPos(float wrap_local_pos_x = 0f) => PInvoke.PushTextWrapPos(wrap_local_pos_x);

    public static void PopTextWrapPos() => PInvoke.PopTextWrapPos();

    /// <summary>
    /// GetColorU32 multiplies in the style's global alpha before packing, while
    /// ColorConvertFloat4ToU32 packs the colour exactly as given.
    /// </summary>
    public static uint GetColorU32(in float4 col) => PInvoke.GetColorU32_Vec4(col);

    public static uint ColorConvertFloat4ToU32(in float4 col) => PInvoke.ColorConvertFloat4ToU32(col);

    /// <summary>
    /// Hue, saturation and value are taken in the 0 to 1 range; the three results are written
    /// straight into the caller's variables.
    /// </summary>
    public static void ColorConvertHSVtoRGB(float h, float s, float v, out float out_r, out float out_g, out float out_b)
    {
        // Pinning the out parameters gives the native function addresses to write red, green and
        // blue through.
        fixed (float* r = &out_r, g = &out_g, b = &out_b)
            PInvoke.ColorConvertHSVtoRGB(h, s, v, r, g, b);
    }

    #endregion

    #region Layout and cursor

    public static void Separator() => PInvoke.Separator();

    /// <summary>
    /// An offset of 0 places the next item right after the previous one, and a spacing of -1 uses
    /// the style's item spacing.
    /// </summary>
    public static void SameLine(float offset_from_start_x = 0f, float spacing = -1f) => PInvoke.SameLine(offset_from_start_x, spacing);

    public static void NewLine() => PInvoke.NewLine();

    public static void Spacing() => PInvoke.Spacing();

    public static void Dummy(in float2 size) => PInvoke.Dummy(size);

    /// <summary>
    /// A width of 0 indents or unindents by the style's IndentSpacing; Indent and Unindent should
    /// use the same width so the cursor returns to where it was.
    /// </summary>
    public static void Indent(float indent_w = 0f) => PInvoke.Indent(indent_w);

    public static void Unindent(float indent_w = 0f) => PInvoke.Unindent(indent_w);

    /// <summary>
    /// BeginGroup and EndGroup must pair; the group then counts as one item for SameLine and the
    /// item queries.
    /// </summary>
    public static void BeginGroup() => PInvoke.BeginGroup();

    public static void EndGroup() => PInvoke.EndGroup();

    public static float2 GetCursorPos() => PInvoke.GetCursorPos();

    /// <summary>
    /// Like the window size helpers, each reads the whole cursor position and keeps a single axis.
    /// </summary>
    public static float GetCursorPosX() => PInvoke.GetCursorPos().X;

    public static float GetCursorPosY() => PInvoke.GetCursorPos().Y;

    /// <summary>
    /// These positions are local to the current window, while the screen variants below use
    /// absolute coordinates in the same space as the mouse.
    /// </summary>
    public static void SetCursorPos(in float2 local_pos) => PInvoke.SetCursorPos(local_pos);

    public static void SetCursorPosX(float local_x) => PInvoke.SetCursorPosX(local_x);

    public static void SetCursorPosY(float local_y) => PInvoke.SetCursorPosY(local_y);

    public static float2 GetCursorScreenPos() => PInvoke.GetCursorScreenPos();

    public static void SetCursorScreenPos(in float2 pos) => PInvoke.SetCursorScreenPos(pos);

    public static float2 GetContentRegionAvail() => PInvoke.GetContentRegionAvail();

    public static float GetTextLineHeight() => PInvoke.GetTextLineHeight();

    public static float GetTextLineHeightWithSpacing() => PInvoke.GetTextLineHeightWithSpacing();

    public static float GetFrameHeight() => PInvoke.GetFrameHeight();

    /// <summary>
    /// Measures without drawing; a wrap_width of -1 means no wrapping, and with
    /// hide_text_after_double_hash set, anything after "##" is left out of the size.
    /// </summary>
    public static float2 CalcTextSize(ImString text, bool hide_text_after_double_hash = false, float wrap_width = -1f)
    {
        // The end is passed as text.Length bytes past the start, so the native side measures
        // exactly that many bytes and does not search for a terminating zero.
        fixed (byte* textPtr = &text.GetPinnableReference())
            return PInvoke.CalcTextSize(textPtr, textPtr + text.Length, hide_text_after_double_hash, wrap_width);
    }

    #endregion

    #region ID stack

    /// <summary>
    /// Each PushID must be matched by a PopID; widgets created in between get IDs mixed with this
    /// one, so identical labels in different scopes stay distinct.
    /// </summary>
    public static void PushID(ImString str_id)
    {
        fixed (byte* idPtr = &str_id.GetPinnableReference())
            PInvoke.PushID_Str(idPtr);
    }

    public static void PushID(int int_id) => PInvoke.PushID_Int(int_id);

    public static void PopID() => PInvoke.PopID();

    /// <summary>
    /// Hashes the string with the current ID stack, giving the same ID a widget with this label
    /// would get at this point.
    /// </summary>
    public static ImGuiID GetID(ImString str_id)
    {
        fixed (byte* idPtr = &str_id.GetPinnableReference())
            return PInvoke.GetID_Str(idPtr);
    }

    #endregion

    #region Text

    /// <summary>
    /// Draws through TextUnformatted with an explicit end, so a '%' in the text is drawn as is
    /// rather than read as a format.
    /// </summary>
    public static void Text(in ImString text)
    {
        fixed (byte* textPtr = &text.GetPinnableReference())
            PInvoke.TextUnformatted(textPtr, textPtr + text.Length);
    }

    /// <summary>
    /// Calls Format on the localized text and draws the result through the ImString overload.
    /// </summary>
    public static void Text(LString text) => Text(text.Format());

    public static void TextColored(in float4 col, in ImString text)
    {
        // The colour goes on the Text slot for just this one call and is popped right after, so
        // later text keeps the previous colour.
        PInvoke.PushStyleColor_Vec4(ImGuiCol.Text, col);
        Text(text);
        PInvoke.PopStyleColor(1);
    }

    public static void TextDisabled(ImString text)
    {
        // Reads the style's TextDisabled colour through the first element of the returned pointer
        // and pushes it as the Text colour, so the text looks disabled without being a disabled
        // item.
        PInvoke.PushStyleColor_Vec4(ImGuiCol.Text, PInvoke.GetStyleColorVec4(ImGuiCol.TextDisabled)[0]);
        Text(text);
        PInvoke.PopStyleColor(1);
    }

    public static void TextWrapped(ImString text)
    {
        // A wrap position of 0 wraps at the window or column edge; popping afterwards leaves later
        // text unwrapped again.
        PInvoke.PushTextWrapPos(0f);
        Text(text);
        PInvoke.PopTextWrapPos();
    }

    /// <summary>
    /// Both strings are pinned together; the label is drawn on the right, the way ImGui lays out
    /// its other labelled widgets.
    /// </summary>
    public static void LabelText(ImString label, ImString text)
    {
        fixed (byte* labelPtr = &label.GetPinnableReference())
        fixed (byte* textPtr = &text.GetPinnableReference())
            PInvoke.LabelText(labelPtr, textPtr);
    }

    public static void SeparatorText(ImString label)
    {
        fixed (byte* labelPtr = &label.GetPinnableReference())
            PInvoke.SeparatorText(labelPtr);
    }

    public static void Bullet() => PInvoke.Bullet();

    /// <summary>
    /// Builds the text "prefix: value" with string interpolation in the current culture and draws
    /// it through Text.
    /// </summary>
    public static void Value(ImString prefix, int v) => Text($"{prefix}: {v}");

    /// <summary>
    /// Floats show three decimal places, so 1.23456 reads as "1.235"; the decimal separator follows
    /// the current culture.
    /// </summary>
    public static void Value(ImString prefix, float v) => Text($"{prefix}: {v:0.000}");

    public static void SetTooltip(ImString text)
    {
        // Only draws and closes the tooltip when BeginTooltip succeeds, so EndTooltip never runs
        // without its Begin.
        if (BeginTooltip())
        {
            Text(text);
            EndTooltip();
        }
    }

    #endregion

    #region Widgets

    /// <summary>
    /// A size of (0, 0) sizes the button to its label; the result is true only on the frame the
    /// button is clicked.
    /// </summary>
    public static bool Button(in ImString label, in float2 size = default)
    {
        fixed (byte* labelPtr = &label.GetPinnableReference())
            return PInvoke.Button(labelPtr, size);
    }

    public static bool SmallButton(ImString label)
    {
        fixed (byte* labelPtr = &label.GetPinnableReference())
            return PInvoke.SmallButton(labelPtr);
    }

    /// <summary>
    /// Takes space and reacts to the mouse without drawing anything; ImGui needs a size that is not
    /// zero on either axis.
    /// </summary>
    public static bool InvisibleButton(ImString str_id, in float2 size, ImGuiButtonFlags flags = ImGuiButtonFlags.None)
    {
        fixed (byte* idPtr = &str_id.GetPinnableReference())
            return PInvoke.InvisibleButton(idPtr, size, flags);
    }

    public static bool ArrowButton(ImString str_id, ImGuiDir dir)
    {
        fixed (byte* idPtr = &str_id.GetPinnableReference())
            return PInvoke.ArrowButton(idPtr, dir);
    }

    /// <summary>
    /// Same Bool8 round trip as Begin: the native side flips the byte on a click, and the new state
    /// is copied back into v after the call.
    /// </summary>
    public static bool Checkbox(in ImString label, ref bool v)
    {
        Bool8 value = v;
        bool pressed;
        fixed (byte* labelPtr = &label.GetPinnableReference())
            pressed = PInvoke.Checkbox(labelPtr, &value);
        v = value;
        return pressed;
    }

    /// <summary>
    /// The pinned flags word is changed in place: a click sets or clears all bits of flags_value
    /// together.
    /// </summary>
    public static bool CheckboxFlags(ImString label, ref int flags, int flags_value)
    {
        fixed (int* flagsPtr = &flags)
        fixed (byte* labelPtr = &label.GetPinnableReference())
            return PInvoke.CheckboxFlags(labelPtr, flagsPtr, flags_value);
    }

    public static bool RadioButton(ImString label, bool active)
    {
        fixed (byte* labelPtr = &label.GetPinnableReference())
            return PInvoke.RadioButton(labelPtr, active);
    }

    public static bool RadioButton(ImString label, ref int v, int v_button)
    {
        // The button shows as active when v already equals v_button; for example with v = 2 and
        // v_button = 3 it is drawn off, and a click sets v to 3.
        var pressed = RadioButton(label, v == v_button);
        if (pressed)
            v = v_button;
        return pressed;
    }

    /// <summary>
    /// A struct parameter can only default to all zeros, so a null uv1 stands for (1, 1); with uv0
    /// at (0, 0) the whole texture is shown.
    /// </summary>
    public static void Image(ImTextureRef tex_ref, in float2 image_size, in float2 uv0 = default, float2? uv1 = null)
        => PInvoke.Image(tex_ref, image_size, uv0, uv1 ?? new float2(1f, 1f));

    /// <summary>
    /// Missing values fall back to UVs (0, 0) to (1, 1), a transparent (all-zero) background and an
    /// opaque white tint, which draws the texture unchanged.
    /// </summary>
    public static void ImageWithBg(ImTextureRef tex_ref, in float2 image_size, float2? uv0 = null, float2? uv1 = null, float4? bg_col = null, float4? tint_col = null)
        => PInvoke.ImageWithBg(tex_ref, image_size, uv0 ?? default, uv1 ?? new float2(1f, 1f), bg_col ?? default, tint_col ?? new float4(1f, 1f, 1f, 1f));

    /// <summary>
    /// The same fallbacks as ImageWithBg; str_id gives the button its ID, and the result is true on
    /// the frame it is clicked.
    /// </summary>
    public static bool ImageButton(ImString str_id, ImTextureRef tex_ref, in float2 image_size, in float2? uv0 = null, in float2? uv1 = null, in float4? bg_col = null, in float4? tint_col = null)
    {
        fixed (byte* idPtr = &str_id.GetPinnableReference())
            return PInvoke.ImageButton(idPtr, tex_ref, image_size, uv0 ?? default, uv1 ?? new float2(1f, 1f), bg_col ?? default, tint_col ?? new float4(1f, 1f, 1f, 1f));
    }

    /// <summary>
    /// EndCombo is only called when BeginCombo returned true; the preview value is the text shown
    /// in the closed combo.
    /// </summary>
    public static bool BeginCombo(ImString label, ImString preview_value, ImGuiComboFlags flags = ImGuiComboFlags.None)
    {
        fixed (byte* labelPtr = &label.GetPinnableReference())
        fixed (byte* previewPtr = &preview_value.GetPinnableReference())
            return PInvoke.BeginCombo(labelPtr, previewPtr, flags);
    }

    public static void EndCombo() => PInvoke.EndCombo();

    /// <summary>
    /// The span of name pointers is pinned and its length becomes the item count, so every entry
    /// must point at a zero-terminated name; current_item holds the chosen index and is updated in
    /// place.
    /// </summary>
    public static bool Combo(ImString label, ref int current_item, ReadOnlySpan<Ptr<byte>> items, int popup_max_height_in_items = -1)
    {
        fixed (int* currentPtr = &current_item)
        fixed (Ptr<byte>* itemsPtr = items)
        fixed (byte* labelPtr = &label.GetPinnableReference())
            return PInvoke.Combo_Str_arr(labelPtr, currentPtr, (byte**)itemsPtr, items.Length, popup_max_height_in_items);
    }

    /// <summary>
    /// Builds the pointer list on the stack for up to 64 items and in a heap array beyond that;
    /// items_count is taken as given, so a count above items.Length makes items[i] throw
    /// IndexOutOfRangeException.
    /// </summary>
    public static bool Combo(ImString label, ref int current_item, string[] items, int items_count, int popup_max_height_in_items = -1)
    {
        // Each name becomes a zero-terminated string of this frame, and the list of their
        // addresses is handed over.
        Span<Ptr<byte>> pointers = items_count <= 64 ? stackalloc Ptr<byte>[items_count] : new Ptr<byte>[items_count];
        for (var i = 0; i < items_count; i++)
        {
            // Each managed name is converted to an ImString before its first byte's address is
            // stored in the list.
            ImString item = items[i];
            pointers[i] = (byte*)Unsafe.AsPointer(ref item.GetPinnableReference());
        }
        // The span overload then pins the list and passes its length, which equals items_count.
        return Combo(label, ref current_item, pointers, popup_max_height_in_items);
    }

    /// <summary>
    /// The names sit back to back in one string, each ending in a zero byte; the native side reads
    /// until it meets an empty name, so the list must end with an extra zero.
    /// </summary>
    public static bool Combo(ImString label, ref int current_item, ImString items_separated_by_zeros, int popup_max_height_in_items = -1)
    {
        fixed (int* currentPtr = &current_item)
        fixed (byte* itemsPtr = &items_separated_by_zeros.GetPinnableReference())
        fixed (byte* labelPtr = &label.GetPinnableReference())
            return PInvoke.Combo_Str(labelPtr, currentPtr, itemsPtr, popup_max_height_in_items);
    }

    /// <summary>
    /// The getter is turned into a native function pointer that the combo calls for each item it
    /// shows, passing user_data back unchanged.
    /// </summary>
    public static bool Combo(ImString label, ref int current_item, ComboGetter getter, nint user_data, int items_count, int popup_max_height_in_items = -1)
    {
        var callback = Marshal.GetFunctionPointerForDelegate(getter);
        bool changed;
        fixed (int* currentPtr = &current_item)
        fixed (byte* labelPtr = &label.GetPinnableReference())
            changed = PInvoke.Combo_FnStrPtr(labelPtr, currentPtr, callback, user_data, items_count, popup_max_height_in_items);
        // Keeps the delegate reachable until the native call has returned, since the function
        // pointer alone does not keep it from being collected.
        GC.KeepAlive(getter);
        return changed;
    }

    /// <summary>
    /// All Drag variants go through DragScalarN with a component count; v_min and v_max both 0
    /// means no bounds, and a default format lets ImGui use its default for the data type.
    /// </summary>
    public static bool DragFloat(ImString label, ref float v, float v_speed = 1f, float v_min = 0f, float v_max = 0f, ImString format = default, ImGuiSliderFlags flags = ImGuiSliderFlags.None)
    {
        fixed (float* vPtr = &v)
        fixed (byte* labelPtr = &label.GetPinnableReference())
        fixed (byte* formatPtr = &format.GetPinnableReference())
            return PInvoke.DragScalarN(labelPtr, ImGuiDataType.Float, vPtr, 1, v_speed, &v_min, &v_max, formatPtr, flags);
    }

    /// <summary>
    /// The float2 is handed over as two floats in a row, so its layout must be its components one
    /// after another; float3 and float4 below work the same way with 3 and 4.
    /// </summary>
    public static bool DragFloat2(ImString label, ref float2 v, float v_speed = 1f, float v_min = 0f, float v_max = 0f, ImString format = default, ImGuiSliderFlags flags = ImGuiSliderFlags.None)
    {
        fixed (float2* vPtr = &v)
        fixed (byte* labelPtr = &label.GetPinnableReference())
        fixed (byte* formatPtr = &format.GetPinnableReference())
            return PInvoke.DragScalarN(labelPtr, ImGuiDataType.Float, vPtr, 2, v_speed, &v_min, &v_max, formatPtr, flags);
    }

    public static bool DragFloat3(ImString label, ref float3 v, float v_speed = 1f, float v_min = 0f, float v_max = 0f, ImString format = default, ImGuiSliderFlags flags = ImGuiSliderFlags.None)
    {
        fixed (float3* vPtr = &v)
        fixed (byte* labelPtr = &label.GetPinnableReference())
        fixed (byte* formatPtr = &format.GetPinnableReference())
            return PInvoke.DragScalarN(labelPtr, ImGuiDataType.Float, vPtr, 3, v_speed, &v_min, &v_max, formatPtr, flags);
    }

    public static bool DragFloat4(ImString label, ref float4 v, float v_speed = 1f, float v_min = 0f, float v_max = 0f, ImString format = default, ImGuiSliderFlags flags = ImGuiSliderFlags.None)
    {
        fixed (float4* vPtr = &v)
        fixed (byte* labelPtr = &label.GetPinnableReference())
        fixed (byte* formatPtr = &format.GetPinnableReference())
            return PInvoke.DragScalarN(labelPtr, ImGuiDataType.Float, vPtr, 4, v_speed, &v_min, &v_max, formatPtr, flags);
    }

    /// <summary>
    /// Same path as DragFloat with the S32 data type, so the bounds are passed as ints.
    /// </summary>
    public static bool DragInt(ImString label, ref int v, float v_speed = 1f, int v_min = 0, int v_max = 0, ImString format = default, ImGuiSliderFlags flags = ImGuiSliderFlags.None)
    {
        fixed (int* vPtr = &v)
        fixed (byte* labelPtr = &label.GetPinnableReference())
        fixed (byte* formatPtr = &format.GetPinnableReference())
            return PInvoke.DragScalarN(labelPtr, ImGuiDataType.S32, vPtr, 1, v_speed, &v_min, &v_max, formatPtr, flags);
    }

    /// <summary>
    /// Unlike the Drag variants, v_min and v_max are required and always bound the value.
    /// </summary>
    public static bool SliderFloat(ImString label, ref float v, float v_min, float v_max, ImString format = default, ImGuiSliderFlags flags = ImGuiSliderFlags.None)
    {
        fixed (float* vPtr = &v)
        fixed (byte* labelPtr = &label.GetPinnableReference())
        fixed (byte* formatPtr = &format.GetPinnableReference())
            return PInvoke.SliderScalarN(labelPtr, ImGuiDataType.Float, vPtr, 1, &v_min, &v_max, formatPtr, flags);
    }

    public static bool SliderInt(ImString label, ref int v, int v_min, int v_max, ImString format = default, ImGuiSliderFlags flags = ImGuiSliderFlags.None)
    {
        fixed (int* vPtr = &v)
        fixed (byte* labelPtr = &label.GetPinnableReference())
        fixed (byte* formatPtr = &format.GetPinnableReference())
            return PInvoke.SliderScalarN(labelPtr, ImGuiDataType.S32, vPtr, 1, &v_min, &v_max, formatPtr, flags);
    }

    /// <summary>
    /// Step buttons are only shown when step is above 0; then both step pointers are passed, so
    /// with step 0 the value of step_fast is ignored. With step 0.1 and step_fast 1, both are
    /// handed over.
    /// </summary>
    public static bool InputFloat(ImString label, ref float v, float step = 0f, float step_fast = 0f, ImString format = default, ImGuiInputTextFlags flags = ImGuiInputTextFlags.None)
    {
        fixed (float* vPtr = &v)
        fixed (byte* labelPtr = &label.GetPinnableReference())
        fixed (byte* formatPtr = &format.GetPinnableReference())
            return PInvoke.InputScalarN(labelPtr, ImGuiDataType.Float, vPtr, 1, step > 0f ? &step : null, step > 0f ? &step_fast : null, formatPtr, flags);
    }

    /// <summary>
    /// The vector inputs pass null steps, so they never show step buttons.
    /// </summary>
    public static bool InputFloat2(ImString label, ref float2 v, ImString format = default, ImGuiInputTextFlags flags = ImGuiInputTextFlags.None)
    {
        fixed (float2* vPtr = &v)
        fixed (byte* labelPtr = &label.GetPinnableReference())
        fixed (byte* formatPtr = &format.GetPinnableReference())
            return PInvoke.InputScalarN(labelPtr, ImGuiDataType.Float, vPtr, 2, null, null, formatPtr, flags);
    }

    public static bool InputFloat3(ImString label, ref float3 v, ImString format = default, ImGuiInputTextFlags flags = ImGuiInputTextFlags.None)
    {
        fixed (float3* vPtr = &v)
        fixed (byte* labelPtr = &label.GetPinnableReference())
        fixed (byte* formatPtr = &format.GetPinnableReference())
            return PInvoke.InputScalarN(labelPtr, ImGuiDataType.Float, vPtr, 3, null, null, formatPtr, flags);
    }

    /// <summary>
    /// Defaults to steps of 1 and 100; the format is always null, so ImGui's default integer format
    /// is used.
    /// </summary>
    public static bool InputInt(ImString label, ref int v, int step = 1, int step_fast = 100, ImGuiInputTextFlags flags = ImGuiInputTextFlags.None)
    {
        fixed (int* vPtr = &v)
        fixed (byte* labelPtr = &label.GetPinnableReference())
            return PInvoke.InputScalarN(labelPtr, ImGuiDataType.S32, vPtr, 1, step > 0 ? &step : null, step > 0 ? &step_fast : null, null, flags);
    }

    /// <summary>
    /// Three ints edited in one row, with no step buttons and the default integer format.
    /// </summary>
    public static bool InputInt3(ImString label, ref int3 v, ImGuiInputTextFlags flags = ImGuiInputTextFlags.None)
    {
        fixed (int3* vPtr = &v)
        fixed (byte* labelPtr = &label.GetPinnableReference())
            return PInvoke.InputScalarN(labelPtr, ImGuiDataType.S32, vPtr, 3, null, null, null, flags);
    }

    /// <summary>
    /// Same step rule as InputFloat; display_formatter is passed as the native format string.
    /// </summary>
    public static bool InputDouble(ImString label, ref double v, double step = 0d, double step_fast = 0d, ImString display_formatter = default, ImGuiInputTextFlags flags = ImGuiInputTextFlags.None)
    {
        fixed (double* vPtr = &v)
        fixed (byte* labelPtr = &label.GetPinnableReference())
        fixed (byte* formatPtr = &display_formatter.GetPinnableReference())
            return PInvoke.InputScalarN(labelPtr, ImGuiDataType.Double, vPtr, 1, step > 0d ? &step : null, step > 0d ? &step_fast : null, formatPtr, flags);
    }

    /// <summary>
    /// The native side edits the buffer in place, limited to its full length, which includes the
    /// terminating zero; the result is true when the text changed.
    /// </summary>
    public static bool InputText(ImString label, ImInputString text, ImGuiInputTextFlags flags = ImGuiInputTextFlags.None, ImGuiInputTextCallback? callback = null, nint user_data = 0)
    {
        // A null callback becomes a zero pointer, which the native side takes as having no
        // callback.
        var callbackPtr = callback is null ? 0 : Marshal.GetFunctionPointerForDelegate(callback);
        bool changed;
        fixed (byte* bufferPtr = text.Buffer)
        fixed (byte* labelPtr = &label.GetPinnableReference())
            changed = PInvoke.InputText(labelPtr, bufferPtr, (nuint)text.Buffer.Length, flags, callbackPtr, user_data);
        // Keeps the callback delegate alive until the native call, which may invoke it, has
        // returned.
        GC.KeepAlive(callback);
        return changed;
    }

    /// <summary>
    /// Components are edited in place, normally in the 0 to 1 range; ColorEdit4 adds the alpha
    /// component.
    /// </summary>
    public static bool ColorEdit3(ImString label, ref float3 col, ImGuiColorEditFlags flags = ImGuiColorEditFlags.None)
    {
        fixed (float3* colPtr = &col)
        fixed (byte* labelPtr = &label.GetPinnableReference())
            return PInvoke.ColorEdit3(labelPtr, colPtr, flags);
    }

    public static bool ColorEdit4(ImString label, ref float4 col, ImGuiColorEditFlags flags = ImGuiColorEditFlags.None)
    {
        fixed (float4* colPtr = &col)
        fixed (byte* labelPtr = &label.GetPinnableReference())
            return PInvoke.ColorEdit4(labelPtr, colPtr, flags);
    }

    /// <summary>
    /// Draws a colour swatch that acts as a button; a size of (0, 0) uses the default swatch size.
    /// </summary>
    public static bool ColorButton(ImString desc_id, in float4 col, ImGuiColorEditFlags flags = ImGuiColorEditFlags.None, in float2 size = default)
    {
        fixed (byte* idPtr = &desc_id.GetPinnableReference())
            return PInvoke.ColorButton(idPtr, col, flags, size);
    }

    #endregion

    #region Trees, selectables, menus, popups, tabs

    /// <summary>
    /// TreePop must only follow a node that returned true, that is, one that is open.
    /// </summary>
    public static bool TreeNode(ImString label) => TreeNodeEx(label, ImGuiTreeNodeFlags.None);

    public static bool TreeNodeEx(ImString label, ImGuiTreeNodeFlags flags = ImGuiTreeNodeFlags.None)
    {
        fixed (byte* labelPtr = &label.GetPinnableReference())
            return PInvoke.TreeNodeEx(labelPtr, flags);
    }

    public static void TreePop() => PInvoke.TreePop();

    /// <summary>
    /// Passes null for the visibility flag, so the header has no close button; nothing has to be
    /// popped afterwards.
    /// </summary>
    public static bool CollapsingHeader(ImString label, ImGuiTreeNodeFlags flags = ImGuiTreeNodeFlags.None)
    {
        fixed (byte* labelPtr = &label.GetPinnableReference())
            return PInvoke.CollapsingHeader(labelPtr, null, flags);
    }

    public static bool CollapsingHeader(ImString label, ref bool visible, ImGuiTreeNodeFlags flags = ImGuiTreeNodeFlags.None)
    {
        // Same Bool8 round trip: the close button clears the byte, and visible is then set to
        // false.
        Bool8 isVisible = visible;
        bool open;
        fixed (byte* labelPtr = &label.GetPinnableReference())
            open = PInvoke.CollapsingHeader(labelPtr, &isVisible, flags);
        visible = isVisible;
        return open;
    }

    /// <summary>
    /// The selected state is only drawn, never stored; the caller keeps it and changes it when this
    /// returns true.
    /// </summary>
    public static bool Selectable(ImString label, bool selected = false, ImGuiSelectableFlags flags = ImGuiSelectableFlags.None, in float2 size = default)
    {
        fixed (byte* labelPtr = &label.GetPinnableReference())
            return PInvoke.Selectable(labelPtr, selected, flags, size);
    }

    /// <summary>
    /// Only succeeds in a window created with the MenuBar flag, and EndMenuBar is only called when
    /// it returned true.
    /// </summary>
    public static bool BeginMenuBar() => PInvoke.BeginMenuBar();

    public static void EndMenuBar() => PInvoke.EndMenuBar();

    /// <summary>
    /// EndMenu is only called when BeginMenu returned true; a disabled menu is shown greyed out and
    /// does not open.
    /// </summary>
    public static bool BeginMenu(ImString label, bool enabled = true)
    {
        fixed (byte* labelPtr = &label.GetPinnableReference())
            return PInvoke.BeginMenu(labelPtr, enabled);
    }

    public static void EndMenu() => PInvoke.EndMenu();

    /// <summary>
    /// A default shortcut goes over as NULL, so no shortcut text is shown; the result is true on
    /// the frame the item is chosen.
    /// </summary>
    public static bool MenuItem(ImString label, ImString shortcut = default, bool selected = false, bool enabled = true)
    {
        fixed (byte* labelPtr = &label.GetPinnableReference())
        fixed (byte* shortcutPtr = &shortcut.GetPinnableReference())
            return PInvoke.MenuItem(labelPtr, shortcutPtr, selected, enabled);
    }

    public static bool BeginTooltip() => PInvoke.BeginTooltip();

    public static void EndTooltip() => PInvoke.EndTooltip();

    /// <summary>
    /// Popups are found by this ID in the current ID stack, so OpenPopup and BeginPopup must be
    /// called under the same IDs.
    /// </summary>
    public static void OpenPopup(ImString str_id, ImGuiPopupFlags popup_flags = ImGuiPopupFlags.None)
    {
        fixed (byte* idPtr = &str_id.GetPinnableReference())
            PInvoke.OpenPopup(idPtr, popup_flags);
    }

    /// <summary>
    /// EndPopup is only called when BeginPopup returned true; the popup stays open until it is
    /// closed or the user clicks outside it.
    /// </summary>
    public static bool BeginPopup(ImString str_id, ImGuiWindowFlags flags = ImGuiWindowFlags.None)
    {
        fixed (byte* idPtr = &str_id.GetPinnableReference())
            return PInvoke.BeginPopup(idPtr, flags);
    }

    /// <summary>
    /// Passes null for the open flag, so the modal has no close button and is closed from inside
    /// it.
    /// </summary>
    public static bool BeginPopupModal(ImString name, ImGuiWindowFlags flags = ImGuiWindowFlags.None)
    {
        fixed (byte* namePtr = &name.GetPinnableReference())
            return PInvoke.BeginPopupModal(namePtr, null, flags);
    }

    public static bool IsPopupOpen(ImString str_id, ImGuiPopupFlags flags = ImGuiPopupFlags.None)
    {
        fixed (byte* idPtr = &str_id.GetPinnableReference())
            return PInvoke.IsPopupOpen(idPtr, flags);
    }

    /// <summary>
    /// A default ID goes over as NULL, which makes the popup use the last item's ID; by default a
    /// right click on that item opens it.
    /// </summary>
    public static bool BeginPopupContextItem(ImString str_id = default, ImGuiPopupFlags popup_flags = ImGuiPopupFlags.MouseButtonRight)
    {
        fixed (byte* idPtr = &str_id.GetPinnableReference())
            return PInvoke.BeginPopupContextItem(idPtr, popup_flags);
    }

    public static void EndPopup() => PInvoke.EndPopup();

    /// <summary>
    /// EndTabBar is only called when BeginTabBar returned true, and tab items go between the two.
    /// </summary>
    public static bool BeginTabBar(ImString str_id, ImGuiTabBarFlags flags = ImGuiTabBarFlags.None)
    {
        fixed (byte* idPtr = &str_id.GetPinnableReference())
            return PInvoke.BeginTabBar(idPtr, flags);
    }

    public static void EndTabBar() => PInvoke.EndTabBar();

    /// <summary>
    /// Passes null for the open flag, so the tab has no close button; EndTabItem only follows a
    /// true result.
    /// </summary>
    public static bool BeginTabItem(ImString label, ImGuiTabItemFlags flags = ImGuiTabItemFlags.None)
    {
        fixed (byte* labelPtr = &label.GetPinnableReference())
            return PInvoke.BeginTabItem(labelPtr, null, flags);
    }

    public static void EndTabItem() => PInvoke.EndTabItem();

    /// <summary>
    /// Each BeginDisabled needs an EndDisabled, even when disabled is false.
    /// </summary>
    public static void BeginDisabled(bool disabled = true) => PInvoke.BeginDisabled(disabled);

    public static void EndDisabled() => PInvoke.EndDisabled();

    public static void SetItemDefaultFocus() => PInvoke.SetItemDefaultFocus();

    public static void SetKeyboardFocusHere(int offset = 0) => PInvoke.SetKeyboardFocusHere(offset);

    public static void SetNextItemAllowOverlap() => PInvoke.SetNextItemAllowOverlap();

    #endregion

    #region Tables and columns

    /// <summary>
    /// A null outer size becomes (0, 0), which lets the table size itself; EndTable is only called
    /// when BeginTable returned true.
    /// </summary>
    public static bool BeginTable(in ImString str_id, int columns, ImGuiTableFlags flags = ImGuiTableFlags.None, in float2? outer_size = null, float inner_width = 0f)
    {
        fixed (byte* idPtr = &str_id.GetPinnableReference())
            return PInvoke.BeginTable(idPtr, columns, flags, outer_size ?? default, inner_width);
    }

    public static void EndTable() => PInvoke.EndTable();

    /// <summary>
    /// Rows are added one at a time; TableNextColumn or TableSetColumnIndex then picks the cell
    /// that the following widgets go into.
    /// </summary>
    public static void TableNextRow(ImGuiTableRowFlags row_flags = ImGuiTableRowFlags.None, float min_row_height = 0f) => PInvoke.TableNextRow(row_flags, min_row_height);

    public static bool TableNextColumn() => PInvoke.TableNextColumn();

    public static bool TableSetColumnIndex(int column_n) => PInvoke.TableSetColumnIndex(column_n);

    /// <summary>
    /// Column setup comes after BeginTable and before the first row; the label is also the header
    /// text TableHeadersRow shows.
    /// </summary>
    public static void TableSetupColumn(ImString label, ImGuiTableColumnFlags flags = ImGuiTableColumnFlags.None, float init_width_or_weight = 0f, ImGuiID user_id = default)
    {
        fixed (byte* labelPtr = &label.GetPinnableReference())
            PInvoke.TableSetupColumn(labelPtr, flags, init_width_or_weight, user_id);
    }

    public static void TableSetupScrollFreeze(int cols, int rows) => PInvoke.TableSetupScrollFreeze(cols, rows);

    public static void TableHeadersRow() => PInvoke.TableHeadersRow();

    /// <summary>
    /// The sort specs are read through the pointer returned here.
    /// </summary>
    public static ImGuiTableSortSpecsPtr TableGetSortSpecs() => PInvoke.TableGetSortSpecs();

    /// <summary>
    /// Columns belongs to the older column API and is separate from the table calls above; a
    /// default id goes over as NULL.
    /// </summary>
    public static void Columns(int count = 1, ImString id = default, bool borders = true)
    {
        fixed (byte* idPtr = &id.GetPinnableReference())
            PInvoke.Columns(count, idPtr, borders);
    }

    public static void NextColumn() => PInvoke.NextColumn();

    /// <summary>
    /// A column index of -1 stands for the current column.
    /// </summary>
    public static float GetColumnWidth(int column_index = -1) => PInvoke.GetColumnWidth(column_index);

    public static void SetColumnWidth(int column_index, float width) => PInvoke.SetColumnWidth(column_index, width);

    #endregion

    #region Item and input queries

    public static bool IsItemHovered(ImGuiHoveredFlags flags = ImGuiHoveredFlags.None) => PInvoke.IsItemHovered(flags);

    public static bool IsItemActive() => PInvoke.IsItemActive();

    public static bool IsItemFocused() => PInvoke.IsItemFocused();

    /// <summary>
    /// True on the frame the given button is clicked while the last item is hovered.
    /// </summary>
    public static bool IsItemClicked(ImGuiMouseButton mouse_button = ImGuiMouseButton.Left) => PInvoke.IsItemClicked(mouse_button);

    public static bool IsItemDeactivated() => PInvoke.IsItemDeactivated();

    public static bool IsItemToggledOpen() => PInvoke.IsItemToggledOpen();

    public static bool IsAnyItemHovered() => PInvoke.IsAnyItemHovered();

    public static bool IsAnyItemActive() => PInvoke.IsAnyItemActive();

    public static bool IsAnyItemFocused() => PInvoke.IsAnyItemFocused();

    public static float2 GetItemRectMin() => PInvoke.GetItemRectMin();

    public static float2 GetItemRectMax() => PInvoke.GetItemRectMax();

    /// <summary>
    /// With repeat set, holding the key reports it pressed again at the key repeat rate.
    /// </summary>
    public static bool IsKeyPressed(ImGuiKey key, bool repeat = true) => PInvoke.IsKeyPressed(key, repeat);

    public static bool IsMouseDown(ImGuiMouseButton button) => PInvoke.IsMouseDown(button);

    public static bool IsMouseClicked(ImGuiMouseButton button, bool repeat = false) => PInvoke.IsMouseClicked(button, repeat);

    public static bool IsMouseDoubleClicked(ImGuiMouseButton button) => PInvoke.IsMouseDoubleClicked(button);

    public static bool IsMouseHoveringRect(in float2 r_min, in float2 r_max, bool clip = true) => PInvoke.IsMouseHoveringRect(r_min, r_max, clip);

    /// <summary>
    /// A lock_threshold of -1 uses the drag threshold from the IO settings.
    /// </summary>
    public static bool IsMouseDragging(ImGuiMouseButton button, float lock_threshold = -1f) => PInvoke.IsMouseDragging(button, lock_threshold);

    public static float2 GetMousePos() => PInvoke.GetMousePos();

    /// <summary>
    /// The delta is measured from the point where the drag started; ResetMouseDragDelta makes the
    /// current position the new start.
    /// </summary>
    public static float2 GetMouseDragDelta(ImGuiMouseButton button = ImGuiMouseButton.Left, float lock_threshold = -1f) => PInvoke.GetMouseDragDelta(button, lock_threshold);

    public static void ResetMouseDragDelta(ImGuiMouseButton button = ImGuiMouseButton.Left) => PInvoke.ResetMouseDragDelta(button);

    public static void SetMouseCursor(ImGuiMouseCursor cursor_type) => PInvoke.SetMouseCursor(cursor_type);

    /// <summary>
    /// The native UTF-8 text is copied into a managed string; a null pointer from the native side
    /// yields an empty string.
    /// </summary>
    public static string GetClipboardText() => Marshal.PtrToStringUTF8((nint)PInvoke.GetClipboardText()) ?? string.Empty;

    /// <summary>
    /// The text is pinned only for this call, so ImGui takes its own copy if it keeps the text.
    /// </summary>
    public static void SetClipboardText(ImString text)
    {
        fixed (byte* textPtr = &text.GetPinnableReference())
            PInvoke.SetClipboardText(textPtr);
    }

    #endregion
}
