using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Localization;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// The labelled setting rows of the debug and editor windows. Each row expects a two-column layout
/// (<see cref="BeginRegion(ImString, ImGuiTreeNodeFlags, float)"/> or <see cref="BeginColumns(int, bool)"/>):
/// the label goes in column 0, the widget fills column 1, and the cursor ends at the next row.
/// </summary>
public static partial class ImGuiHelper
{
    /// <summary>
    /// Drag speed of the float rows when the caller gives none: nothing sets one, so a hundredth
    /// per pixel of mouse movement.
    /// </summary>
    private const float DEFAULT_DRAG_SPEED = 0.01f;

    /// <summary>
    /// Room, in characters, of the text rows' edit buffer.
    /// </summary>
    private const uint INPUT_MAX_CHARS = 256;

    /// <summary>
    /// The label is also the ID scope of the row's widget, so rows stay apart by their labels.
    /// </summary>
    private static void BeginRow(ImString label, bool isChanged, out byte pushed)
    {
        ImGui.Text(label);
        ImGui.NextColumn();
        PushStyles(isChanged, out pushed);
        ImGui.PushItemWidth(-1);
        ImGui.PushID(label);
    }

    /// <summary>
    /// The tooltip belongs to the widget drawn last. The spacing goes in column 1, before the row
    /// ends, so both columns of the next row start at the same height.
    /// </summary>
    private static bool EndRow(bool changed, byte pushed, string toolTip = "", bool leaveSpace = false)
    {
        if (!string.IsNullOrEmpty(toolTip) && ImGuiDorderenEx.IsItemHovered())
            DrawTooltip(toolTip);
        if (leaveSpace)
            ImGui.Spacing();
        ImGui.PopID();
        ImGui.PopItemWidth();
        if (pushed > 0)
            ImGui.PopStyleColor(pushed);
        ImGui.NextColumn();
        return changed;
    }

    /// <summary>
    /// A drag field. Without bounds the value is free; a single bound leaves the other side open.
    /// </summary>
    public static bool DrawFloat(ImString label, ref float value, bool isChanged = false, float min = float.MinValue,
        float max = float.MaxValue, float vSpeed = DEFAULT_DRAG_SPEED)
    {
        BeginRow(label, isChanged, out var pushed);
        var changed = ImGui.DragFloat("##"u8, ref value, vSpeed, min, max);
        return EndRow(changed, pushed);
    }

    /// <summary>
    /// Right-clicking the field hands its value to <paramref name="onCopy"/>.
    /// </summary>
    public static bool DrawFloat(ImString label, ref float2 value, bool isChanged = false, Action<float2>? onCopy = null)
    {
        BeginRow(label, isChanged, out var pushed);
        var changed = ImGui.DragFloat2("##"u8, ref value, DEFAULT_DRAG_SPEED);
        if (onCopy != null && ImGui.IsItemClicked(ImGuiMouseButton.Right))
            onCopy(value);
        return EndRow(changed, pushed);
    }

    public static bool DrawFloat(ImString label, ref float3 value, bool isChanged = false)
    {
        BeginRow(label, isChanged, out var pushed);
        var changed = ImGui.DragFloat3("##"u8, ref value, DEFAULT_DRAG_SPEED);
        return EndRow(changed, pushed);
    }

    /// <summary>
    /// Right-clicking the field hands its value to <paramref name="onCopy"/>.
    /// </summary>
    public static bool DrawFloat(ImString label, ref float4 value, bool isChanged = false, Action<float4>? onCopy = null)
    {
        BeginRow(label, isChanged, out var pushed);
        var changed = ImGui.DragFloat4("##"u8, ref value, DEFAULT_DRAG_SPEED);
        if (onCopy != null && ImGui.IsItemClicked(ImGuiMouseButton.Right))
            onCopy(value);
        return EndRow(changed, pushed);
    }

    public static bool DrawInt(ImString label, ref int value, bool isChanged = false, int min = int.MinValue,
        int max = int.MaxValue)
    {
        BeginRow(label, isChanged, out var pushed);
        var changed = ImGui.DragInt("##"u8, ref value, 1f, min, max);
        return EndRow(changed, pushed);
    }

    /// <summary>
    /// Typed or stepped with the +/- buttons (<paramref name="step"/>, or <paramref name="stepFast"/>
    /// with Ctrl), then kept within min and max; a max below min gives min.
    /// </summary>
    public static bool DrawStepInt(ImString label, ref int value, bool isChanged, int step, int stepFast, int min, int max)
    {
        BeginRow(label, isChanged, out var pushed);
        var changed = ImGui.InputInt("##"u8, ref value, step, stepFast);
        value = Math.Max(min, Math.Min(value, max));
        return EndRow(changed, pushed);
    }

    public static bool DrawSliderFloat(ImString label, ref float value, bool isChanged, float min, float max,
        ImString format = default, string toolTip = "", ImGuiSliderFlags flags = ImGuiSliderFlags.None)
    {
        BeginRow(label, isChanged, out var pushed);
        var changed = ImGui.SliderFloat("##"u8, ref value, min, max, format, flags);
        return EndRow(changed, pushed, toolTip);
    }

    public static bool DrawSliderInt(ImString label, ref int value, bool isChanged, int min, int max,
        ImString format = default, string toolTip = "")
    {
        BeginRow(label, isChanged, out var pushed);
        var changed = ImGui.SliderInt("##"u8, ref value, min, max, format);
        return EndRow(changed, pushed, toolTip);
    }

    public static bool DrawCheckbox(ImString label, ref bool value, bool isChanged = false, bool leaveSpace = true)
    {
        BeginRow(label, isChanged, out var pushed);
        var changed = ImGui.Checkbox("##"u8, ref value);
        return EndRow(changed, pushed, leaveSpace: leaveSpace);
    }

    public static bool DrawColor3(ImString label, ref float3 color, bool isChanged = false, string toolTip = "")
    {
        BeginRow(label, isChanged, out var pushed);
        var changed = ImGui.ColorEdit3("##"u8, ref color);
        return EndRow(changed, pushed, toolTip);
    }

    /// <summary>
    /// Edits the referenced colour in place, palette name included.
    /// </summary>
    public static bool DrawColorRef(ImString label, ColorRgbReference color) => GaugeInspector.DrawColorRef(label, color);

    public static bool DrawInput(ImString label, ref string value, bool isChanged = false) =>
        DrawInput(label, ref value, isChanged, out _);

    /// <summary>
    /// <paramref name="isUserTyping"/> tells whether the field holds the keyboard this frame.
    /// </summary>
    public static bool DrawInput(ImString label, ref string value, bool isChanged, out bool isUserTyping)
    {
        BeginRow(label, isChanged, out var pushed);
        var changed = ImGuiCompatibilityEx.InputText("##"u8, ref value, INPUT_MAX_CHARS);
        isUserTyping = ImGui.IsItemActive();
        return EndRow(changed, pushed);
    }

    /// <summary>
    /// Offers the given subset of the collection's values.
    /// </summary>
    public static bool DrawCombo<T>(ImString variable, ref T currentMode, StringEnumCollection<T> collection,
        ReadOnlySpan<T> values, bool isChanged, bool leaveSpace = true) where T : struct, Enum
    {
        BeginRow(variable, isChanged, out var pushed);
        var changed = false;
        if (ImGui.BeginCombo("##"u8, collection.GetName(currentMode)))
        {
            foreach (var value in values)
            {
                var isSelected = collection.GetValue(value) == collection.GetValue(currentMode);
                if (ImGui.Selectable(collection.GetName(value), isSelected))
                {
                    currentMode = value;
                    changed = true;
                }

                if (isSelected)
                    ImGui.SetItemDefaultFocus();
            }

            ImGui.EndCombo();
        }

        return EndRow(changed, pushed, leaveSpace: leaveSpace);
    }

    /// <summary>
    /// Options match the current one by key. Disabled options are listed but cannot be picked.
    /// </summary>
    public static bool DrawCombo<T>(ImString variable, ref T current, IReadOnlyList<T> options, bool isChanged = false,
        bool leaveSpace = true) where T : IComboable
    {
        BeginRow(variable, isChanged, out var pushed);
        var changed = false;
        var currentKey = current is null ? null : current.GetKey();
        if (ImGui.BeginCombo("##"u8, current is null ? string.Empty : current.GetName()))
        {
            for (var i = 0; i < options.Count; i++)
            {
                var option = options[i];
                var isSelected = option.GetKey() == currentKey;
                using (new ImGuiDisabledScope(!option.IsEnabled))
                {
                    ImGui.PushID(i);
                    if (ImGui.Selectable(option.GetName(), isSelected))
                    {
                        current = option;
                        changed = true;
                    }

                    ImGui.PopID();
                }

                if (isSelected)
                    ImGui.SetItemDefaultFocus();
            }

            ImGui.EndCombo();
        }

        return EndRow(changed, pushed, leaveSpace: leaveSpace);
    }

    /// <summary>
    /// Picks a ushort among the options' values. A value that matches no option shows as the bare
    /// number.
    /// </summary>
    public static bool DrawCombo<T>(ImString variable, ref ushort value, IReadOnlyList<T> options, bool isChanged = false)
        where T : IUShort
    {
        BeginRow(variable, isChanged, out var pushed);
        ImString preview = default;
        foreach (var option in options)
        {
            if (option.GetValue() == value)
            {
                preview = option.GetName();
                break;
            }
        }

        if (preview.IsNull())
            preview = $"{value}";

        var changed = false;
        if (ImGui.BeginCombo("##"u8, preview))
        {
            foreach (var option in options)
            {
                var isSelected = option.GetValue() == value;
                if (ImGui.Selectable(option.GetName(), isSelected))
                {
                    value = option.GetValue();
                    changed = true;
                }

                if (isSelected)
                    ImGui.SetItemDefaultFocus();
            }

            ImGui.EndCombo();
        }

        return EndRow(changed, pushed);
    }

    /// <summary>
    /// Lists every collection value; hovering one shows the tooltip of the same index, and values
    /// beyond the tooltips get none.
    /// </summary>
    public static bool DrawComboWithTooltips<T>(ImString label, ref T value, StringEnumCollection<T> collection,
        ReadOnlySpan<LString> tooltips, bool isChanged = false) where T : struct, Enum
    {
        BeginRow(label, isChanged, out var pushed);
        var changed = false;
        if (ImGui.BeginCombo("##"u8, collection.GetName(value)))
        {
            for (var i = 0; i < collection.Length; i++)
            {
                var candidate = collection.Values[i];
                var isSelected = collection.GetValue(candidate) == collection.GetValue(value);
                if (ImGui.Selectable(collection.GetNameFromIndex(i), isSelected))
                {
                    value = candidate;
                    changed = true;
                }

                if (i < tooltips.Length && ImGuiDorderenEx.IsItemHovered())
                    DrawTooltip(tooltips[i].Format());

                if (isSelected)
                    ImGui.SetItemDefaultFocus();
            }

            ImGui.EndCombo();
        }

        return EndRow(changed, pushed);
    }

    public static bool DrawComboWithTooltips<T>(LString label, ref T value, StringEnumCollection<T> collection,
        ReadOnlySpan<LString> tooltips, bool isChanged = false) where T : struct, Enum
        => DrawComboWithTooltips(label.Format(), ref value, collection, tooltips, isChanged);

    /// <summary>
    /// A menu entry shown highlighted while selected. With <paramref name="closePopup"/> false the
    /// menu stays open after a click, so several entries can be toggled in a row.
    /// </summary>
    public static bool DrawMenuItem(ImString label, bool selected, bool closePopup = true) =>
        ImGui.Selectable(label, selected,
            closePopup ? ImGuiSelectableFlags.None : ImGuiSelectableFlags.NoAutoClosePopups);

    /// <summary>
    /// A line of text on its own, in the name colour of the text widgets.
    /// </summary>
    public static void DrawTextWidget(ImString text) => ImGui.TextColored(Color.Gray.AsFloat4, text);

    /// <summary>
    /// Covers the whole main viewport, hiding whatever the frame drew below the draw list.
    /// </summary>
    public static void BlankBackground(ImDrawListPtr drawList)
    {
        var viewport = ImGui.GetMainViewport();
        drawList.AddRectFilled(viewport.Pos, viewport.Pos + viewport.Size, DarkGray);
    }

    /// <summary>
    /// A bar across the available width, one frame high: the filled fraction in the given colour
    /// (grey without one) over a dark track, with the name and the amount written on it.
    /// </summary>
    public static void ColoredFillBar(float fraction, float4? color, ReadOnlySpan<char> name, SpanBuilder amount)
    {
        var drawList = ImGui.GetWindowDrawList();
        var min = ImGui.GetCursorScreenPos();
        var size = new float2(ImGui.GetContentRegionAvail().X, ImGui.GetFrameHeight());
        var max = min + size;
        drawList.AddRectFilled(min, max, DarkGray);
        Color.Preset fill = color ?? Color.Gray.AsFloat4;
        drawList.AddRectFilled(min, new float2(min.X + size.X * Math.Clamp(fraction, 0f, 1f), max.Y), fill);
        var padding = (size.Y - ImGui.GetFontSize()) * 0.5f;
        DrawTextOnScreen(drawList, min + new float2(padding), $"{name} {amount.Written}", Color.White.AsByte4);
        ImGui.Dummy(size);
    }

    /// <summary>
    /// The colour picker, then the palette combo ("---" for none). Picking a palette entry sets
    /// the colour from it; editing the colour by hand leaves the palette.
    /// </summary>
    private static bool DrawIndexedColorInternal(ImString variable, ref float4 color, ref IndexedColor indexed,
        bool isChanged, string toolTip, bool alpha = false)
    {
        BeginRow(variable, isChanged, out var pushed);
        var changed = false;
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X * 0.6f);
        var flags = alpha ? ImGuiColorEditFlags.None : ImGuiColorEditFlags.NoAlpha;
        if (ImGui.ColorEdit4("##color"u8, ref color, flags))
        {
            indexed = IndexedColor.Invalid;
            changed = true;
        }

        if (!string.IsNullOrEmpty(toolTip) && ImGuiDorderenEx.IsItemHovered())
            DrawTooltip(toolTip);

        ImGui.SameLine();
        var preview = indexed == IndexedColor.Invalid ? "---" : _indexedColors.GetName(indexed);
        if (ImGui.BeginCombo("##indexed"u8, preview))
        {
            for (var i = 0; i < _indexedColors.Length; i++)
            {
                var candidate = _indexedColors.Values[i];
                var name = candidate == IndexedColor.Invalid ? "---" : _indexedColors.GetNameFromIndex(i);
                if (ImGui.Selectable(name, candidate == indexed))
                {
                    indexed = candidate;
                    if (candidate != IndexedColor.Invalid)
                    {
                        var rgb = ColorRgbReference.GetIndexedRgb(candidate);
                        color = new float4(rgb, color.W);
                    }

                    changed = true;
                }
            }

            ImGui.EndCombo();
        }

        return EndRow(changed, pushed);
    }
}
