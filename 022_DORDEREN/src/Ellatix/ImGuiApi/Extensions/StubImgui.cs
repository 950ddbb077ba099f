/*
 * Provides compatibility shims for an ImGui binding. These are constants and wrapper methods that
 * keep older call forms compiling by forwarding to their current equivalents. Each one is marked
 * Obsolete with a message naming the replacement. MissingConstants maps old flag names.
 * ImGuiDorderenEx derives from ImGui and hides base members with new, so calls through its name
 * reach the forwarders. ImDrawListPtrExtensions converts separate x/y ellipse radii into the
 * float2 form.
 */
using System;
using System.Runtime.CompilerServices;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.ImGuiApi.Internal;
using Ellatix.Numerics;

namespace Ellatix.ImGuiApi.Extensions;

/// <summary>
/// The first member forwards the old selectable flag name to its current value. The two config
/// flags are marked error: true, so any use is a compile error, and their getters throw
/// NotImplementedException if they are ever reached.
/// </summary>
public static class MissingConstants
{
    [Obsolete("renamed to NoAutoClosePopups", UrlFormat = "https://github.com/ocornut/imgui/blob/v1.92.2-docking/imgui.h#L1381")]
    public const ImGuiSelectableFlags ImGuiSelectableFlags_DontClosePopups = ImGuiSelectableFlags.NoAutoClosePopups;

    [Obsolete("moved to io.ConfigDpiScaleFonts", error: true, UrlFormat = "https://github.com/ocornut/imgui/blob/v1.92.2-docking/imgui.h#L1759")]
    public static ImGuiConfigFlags ImGuiConfigFlags_DpiEnableScaleFonts => throw new NotImplementedException();
    [Obsolete("moved to io.ConfigDpiScaleViewports", error: true, UrlFormat = "https://github.com/ocornut/imgui/blob/v1.92.2-docking/imgui.h#L1760")]
    public static ImGuiConfigFlags ImGuiConfigFlags_DpiEnableScaleViewports => throw new NotImplementedException();
}

/// <summary>
/// The class is abstract and internal, so it is never instantiated; its static members are reached
/// through the class name and shadow same-named ImGui members.
/// </summary>
internal abstract class ImGuiDorderenEx : ImGui
{
    /// <inheritdoc cref="ImGui.InputDouble(ImString, ref double, double, double, ImString, ImGuiInputTextFlags)"/>
    [Obsolete("use the InputDouble(label, ref v, flags: flags) syntax instead.")]
    public static bool InputDouble(ImString label, ref double v, ImGuiInputTextFlags flags_obsolete) => InputDouble(label, ref v, flags: flags_obsolete);

    /// <inheritdoc cref="ImGui.InputDouble(ImString, ref double, double, double, ImString, ImGuiInputTextFlags)"/>
    [Obsolete("use the InputDouble(label, ref v, step, flags: flags) syntax instead.")]
    public static bool InputDouble(ImString label, ref double v, double step, ImGuiInputTextFlags flags_obsolete) => InputDouble(label, ref v, step, flags: flags_obsolete);

    /// <summary>
    /// The old positional bool is passed on as the named borders argument.
    /// </summary>
    [Obsolete("use the Columns(count, borders: borders) syntax instead.")]
    public static void Columns(int count, bool border) => Columns(count, borders: border);

    /// <see cref="ImGui.IsItemHovered(ImGuiHoveredFlags)"/>
    public static bool IsItemHovered() => IsItemHovered(ImGuiHoveredFlags.None);

    /// <summary>
    /// The string is copied into an ImInputString with capacity maxLength and edited through the
    /// current overload. It is written back to input only when ImGui returns true; on false the
    /// caller's string is left as it was.
    /// </summary>
    [Obsolete($"{nameof(InputText)}(ref string) is obsolete, use the ImInputString overload instead.")]
    public static bool InputText(ImString label, ref string input, uint maxLength, ImGuiInputTextFlags flags = ImGuiInputTextFlags.None, ImGuiInputTextCallback callback = null, nint userData = 0)
    {
        var stringWrapper = new ImInputString((int)maxLength, input);
        bool result = ImGui.InputText(label, stringWrapper, flags, callback, userData);
        if (result)
            input = stringWrapper.ToString();

        return result;
    }

    /// <summary>
    /// The font's LegacySize supplies the size argument that the current PushFont requires.
    /// </summary>
    [Obsolete("PushFont() API now has a REQUIRED size parameter", UrlFormat = "https://github.com/ocornut/imgui/releases/tag/v1.92.0#:~:text=PushFont()%20API%20now%20has%20a%20REQUIRED%20size%20parameter")]
    public new static void PushFont(ImFontPtr font) => ImGui.PushFont(font, font.LegacySize);

    [Obsolete("use ImGui.Internal.EndColumns()")]
    public new static void EndColumns() => ImGui.Internal.EndColumns();

    /// <summary>
    /// This forwards to IsLRModKey, which, as its message warns, may behave differently from what
    /// the old name suggests.
    /// </summary>
    [Obsolete("use ImGui.Internal.IsLRModKey() - also, it may not do what you think it does!")]
    public new static bool IsModKey(ImGuiKey key) => ImGui.Internal.IsLRModKey(key);

    /// <summary>
    /// The internal active id is cast to uint to keep the old return type.
    /// </summary>
    [Obsolete("use ImGui.Internal.GetActiveID()")]
    public new static uint GetActiveID() => (uint)ImGui.Internal.GetActiveID();

    [Obsolete("use ImGui.Internal.GetTopMostPopupModal()")]
    public new static ImGuiWindowPtr GetTopMostPopupModal() => ImGui.Internal.GetTopMostPopupModal();

    [Obsolete("use ImGui.Internal.FocusWindow()")]
    public new static void FocusWindow(ImGuiWindowPtr window) => ImGui.Internal.FocusWindow(window);

    [Obsolete("use ImGui.Internal.BeginTableEx()")]
    public new static bool BeginTableEx(string name, uint id, int columns_count, ImGuiTableFlags flags) => ImGui.Internal.BeginTableEx(name, id, columns_count, flags);

    [Obsolete("use ImGui.Internal.RenderCheckMark()")]
    public new static void RenderCheckMark(ImDrawListPtr draw_list, float2 pos, uint col, float sz) => ImGui.Internal.RenderCheckMark(draw_list, pos, col, sz);

    /// <summary>
    /// The cursor's screen position, shifted by the window origin.
    /// </summary>
    [Obsolete("Prefer using a combination of GetCursorScreenPos() and GetContentRegionAvail().", UrlFormat = "https://github.com/ocornut/imgui/issues/7838")]
    public new static float2 GetWindowContentRegionMin() => GetCursorScreenPos() - GetWindowPos();

    /// <summary>
    /// The result is available region plus cursor screen position minus window position, relative
    /// to the window origin. A window at (100,50) with the cursor at (110,80) and (300,200)
    /// available gives (310,230).
    /// </summary>
    [Obsolete("Prefer using a combination of GetCursorScreenPos() and GetContentRegionAvail().", UrlFormat = "https://github.com/ocornut/imgui/issues/7838")]
    public new static float2 GetWindowContentRegionMax() => GetContentRegionAvail() + GetCursorScreenPos() - GetWindowPos();
}

/// <summary>
/// Extension overloads that keep the old separate-radius ellipse signatures working on
/// ImDrawListPtr.
/// </summary>
public static class ImDrawListPtrExtensions
{
    /// <inheritdoc cref="ImDrawListExtensions.AddEllipse(ImDrawListPtr,in float2,float,float,float,int,ImColor8,float)"/>
    [Obsolete("use the AddEllipse() overload with float2 radius")]
    public static void AddEllipse(this ImDrawListPtr @this, float2 center, float radius_x, float radius_y, ImColor8 col, float rot, int num_segments)
    {
        var radius = new float2(radius_x, radius_y);
        // The outline overload is given a thickness of 1.
        @this.AddEllipse(center, radius, col, rot, num_segments, 1f);
    }

    /// <inheritdoc cref="ImDrawListExtensions.AddEllipseFilled(ImDrawListPtr,in float2,float,float,float,int,ImColor8)"/>
    [Obsolete("use the AddEllipseFilled() overload with float2 radius")]
    public static void AddEllipseFilled(this ImDrawListPtr @this, float2 center, float radius_x, float radius_y, ImColor8 col, float rot, int num_segments)
    {
        var radius = new float2(radius_x, radius_y);
        // The filled overload takes no thickness, so none is passed.
        @this.AddEllipseFilled(center, radius, col, rot, num_segments);
    }
}
