using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// The drawn cores of the console controls: buttons, rows, the navigation rail, sliders, the
/// toggle, combos, segmented choices and the colour editor.
/// </summary>
public static unsafe partial class ConsoleWidgets
{
    /// <summary>"##" and the id, so the control gets an ImGui ID without a visible label.</summary>
    static Core.SpanBuilder HiddenId(Span<char> buffer, ReadOnlySpan<char> id)
    {
        var builder = new Core.SpanBuilder(buffer);
        builder.Append("##".AsSpan());
        builder.Append(id);
        return builder;
    }

    // A zero size takes the natural button size for the label. The pending (primary) button is
    // filled with its frame color and lightens while hovered; the others draw only their border,
    // in the hover tint while hovered. While held the border takes frameColorDown.
    static bool DrawButtonCore(ReadOnlySpan<char> label, ReadOnlySpan<char> id, float2 size, bool pending,
        uint frameColor, uint hoverTintColor, uint labelColor, uint frameColorDown)
    {
        ConsoleStyle.EnsureInitialized();

        if (size.X <= 0f) size.X = ButtonWidth(label);
        if (size.Y <= 0f) size.Y = ButtonHeight;

        Span<char> idBuffer = stackalloc char[ID_BUFFER_CHARS];
        var min = ImGui.GetCursorScreenPos();
        var max = min + size;
        var pressed = ImGui.InvisibleButton(HiddenId(idBuffer, id), in size);
        var hovered = ImGui.IsItemHovered();
        var held = ImGui.IsItemActive();

        var drawList = ImGui.GetWindowDrawList();
        if (pending)
        {
            drawList.AddRectFilled(in min, in max, ConsoleStyle.ApplyAlpha(frameColor), ConsoleStyle.FrameRoundingPx);
            if (hovered && !held)
                drawList.AddRectFilled(in min, in max, ConsoleStyle.ApplyAlpha(ConsoleStyle.ButtonHoverLightenU32), ConsoleStyle.FrameRoundingPx);
        }

        var border = held ? frameColorDown : hovered ? hoverTintColor : frameColor;
        drawList.AddRect(in min, in max, ConsoleStyle.ApplyAlpha(border), ConsoleStyle.FrameRoundingPx, ImDrawFlags.None,
            ConsoleStyle.WindowBorderThicknessPx);

        ConsoleStyle.PushLabelFont();
        var textSize = ImGui.CalcTextSize(label, false);
        var textPosition = min + (size - textSize) * 0.5f;
        drawList.AddText(in textPosition, ConsoleStyle.ApplyAlpha(labelColor), label);
        ConsoleStyle.PopFont();

        return pressed;
    }

    // The label takes the label column (LABEL_COLUMN_FRACTION of the width); the control column
    // is CONTROL_COLUMN_WIDTH_RATIO frame heights wide, right-aligned, never narrower than
    // ControlColumnMinWidthPx and keeping MinControlGapPx from the label column. A pending row
    // draws a modified tick at its left edge and "was <ghostValue>" right-aligned before the
    // control, and tints the border of the control drawn in it. The cursor is left at the control
    // column.
    static void BeginRowCore(ReadOnlySpan<char> label, bool pending, ReadOnlySpan<char> ghostValue)
    {
        ConsoleStyle.EnsureInitialized();

        var width = ConsoleStyle.ContentAvailWidth();
        var frameHeight = ConsoleStyle.FrameHeightPx;
        _rowMin = ImGui.GetCursorScreenPos();
        _rowLabelWidth = width * ConsoleStyle.LABEL_COLUMN_FRACTION;
        _rowControlWidth = MathF.Max(ControlColumnMinWidthPx,
            MathF.Min(frameHeight * CONTROL_COLUMN_WIDTH_RATIO, width - _rowLabelWidth - MinControlGapPx));

        var rowMax = _rowMin + new float2(width, frameHeight);
        _rowHovered = ImGui.IsWindowHovered(ImGuiHoveredFlags.None) && ImGui.IsMouseHoveringRect(in _rowMin, in rowMax);
        var drawList = ImGui.GetWindowDrawList();
        if (_rowHovered)
            drawList.AddRectFilled(in _rowMin, in rowMax, ConsoleStyle.ApplyAlpha(ConsoleStyle.RowHoverWashU32), ConsoleStyle.FrameRoundingPx);

        ConsoleStyle.PushLabelFont();
        var fontSize = ImGui.GetFontSize();
        var textY = _rowMin.Y + (frameHeight - fontSize) * 0.5f;
        var labelPosition = new float2(_rowMin.X + RowLabelInsetPx, textY);
        drawList.AddText(in labelPosition, ConsoleStyle.ApplyAlpha(ConsoleStyle.TextLabelU32), label);
        ConsoleStyle.PopFont();

        var controlX = _rowMin.X + width - _rowControlWidth;
        if (pending)
        {
            var tickStart = new float2(_rowMin.X, _rowMin.Y);
            var tickEnd = new float2(_rowMin.X, _rowMin.Y + frameHeight);
            drawList.AddLine(in tickStart, in tickEnd, ConsoleStyle.ApplyAlpha(ConsoleStyle.PendingU32), ConsoleStyle.ModifiedTickThicknessPx);

            if (ghostValue.Length > 0)
            {
                Span<char> ghostBuffer = stackalloc char[GHOST_BUFFER_CHARS];
                var ghost = new Core.SpanBuilder(ghostBuffer);
                ghost.Append(GHOST_PREFIX.AsSpan());
                ghost.Append(ghostValue);
                ConsoleStyle.PushValueFont();
                var ghostWidth = ImGui.CalcTextSize(ghost, false).X;
                var ghostPosition = new float2(controlX - GhostControlGapPx - ghostWidth, _rowMin.Y + (frameHeight - ImGui.GetFontSize()) * 0.5f);
                drawList.AddText(in ghostPosition, ConsoleStyle.ApplyAlpha(ConsoleStyle.TextMutedU32), ghost);
                ConsoleStyle.PopFont();
            }

            ImGui.PushStyleColor(ImGuiCol.Border, in ConsoleStyle.PendingBorderTint);
            _rowBorderPushDepth = 1;
        }

        var controlPosition = new float2(controlX, _rowMin.Y);
        ImGui.SetCursorScreenPos(in controlPosition);
    }

    // One item per page, NavRailItemHeight tall. The active page gets a wash (pending-colored when
    // it has changes) and primary text, the others muted text; a page with changes carries a
    // pending dot at the right. A hairline closes the rail on the right over height, or over the
    // items when height is zero. Returns true when a click picks another page.
    public static bool NavRail(ReadOnlySpan<char> id, ReadOnlySpan<string> items, ref int active, ReadOnlySpan<bool> pendingFlags,
        float height, out float drawnHeight)
    {
        ConsoleStyle.EnsureInitialized();

        var width = NavRailWidth(items);
        var itemHeight = NavRailItemHeight();
        var origin = ImGui.GetCursorScreenPos();
        var drawList = ImGui.GetWindowDrawList();
        var changed = false;

        ImGui.PushID(id);
        ConsoleStyle.PushNavRailFont();
        var fontSize = ImGui.GetFontSize();
        for (var i = 0; i < items.Length; i++)
        {
            var min = new float2(origin.X, origin.Y + itemHeight * i);
            var max = min + new float2(width, itemHeight);
            ImGui.SetCursorScreenPos(in min);
            ImGui.PushID(i);
            var itemSize = max - min;
            if (ImGui.InvisibleButton("##item"u8, in itemSize) && active != i)
            {
                active = i;
                changed = true;
            }

            ImGui.PopID();

            var pending = i < pendingFlags.Length && pendingFlags[i];
            if (i == active)
            {
                var wash = pending
                    ? new float4(ConsoleStyle.Pending.X, ConsoleStyle.Pending.Y, ConsoleStyle.Pending.Z, NAV_RAIL_ACTIVE_WASH_PENDING_ALPHA)
                    : new float4(1f, 1f, 1f, NAV_RAIL_ACTIVE_WASH_ALPHA);
                var washMax = new float2(min.X + width * NAV_RAIL_ACTIVE_WASH_FADE_FRACTION, max.Y);
                drawList.AddRectFilled(in min, in washMax, ConsoleStyle.ApplyAlpha(ImGui.ColorConvertFloat4ToU32(in wash)));
            }

            var textColor = i == active ? ConsoleStyle.TextPrimaryU32 : ImGui.IsItemHovered() ? ConsoleStyle.TextLabelU32 : ConsoleStyle.TextMutedU32;
            var textPosition = new float2(min.X + NavRailTextInsetPx, min.Y + (itemHeight - fontSize) * 0.5f);
            drawList.AddText(in textPosition, ConsoleStyle.ApplyAlpha(textColor), items[i]);

            if (pending)
            {
                var dot = new float2(max.X - NavRailDotMarginPx - NavRailDotRadiusPx, min.Y + itemHeight * 0.5f);
                drawList.AddCircleFilled(in dot, NavRailDotRadiusPx, ConsoleStyle.ApplyAlpha(ConsoleStyle.PendingU32));
            }
        }

        ConsoleStyle.PopFont();
        ImGui.PopID();

        drawnHeight = MathF.Max(height, itemHeight * items.Length);
        var ruleStart = new float2(origin.X + width, origin.Y);
        var ruleEnd = new float2(origin.X + width, origin.Y + drawnHeight);
        drawList.AddLine(in ruleStart, in ruleEnd, ConsoleStyle.ApplyAlpha(ConsoleStyle.HairlineU32), ConsoleStyle.WindowBorderThicknessPx);

        ImGui.SetCursorScreenPos(in origin);
        var size = new float2(width, drawnHeight);
        ImGui.Dummy(in size);
        return changed;
    }

    // A track in the control column followed by a value cell wide enough for "00000" or the
    // widest value text. The track fills to the value (pending-colored while pending) and a press
    // or drag on it reports the pointed fraction of the track as selected.
    static bool SliderCore(ReadOnlySpan<char> id, float normalized, ReadOnlySpan<char> valueText, ReadOnlySpan<char> widestValueText,
        bool pending, out float selected)
    {
        ConsoleStyle.EnsureInitialized();

        var width = ControlWidth();
        var frameHeight = ConsoleStyle.FrameHeightPx;
        ConsoleStyle.PushValueFont();
        var cellWidth = MathF.Max(ImGui.CalcTextSize(SLIDER_VALUE_CELL_MEASURE_TEXT, false).X,
            ImGui.CalcTextSize(widestValueText.Length > 0 ? widestValueText : valueText, false).X);
        var fontSize = ImGui.GetFontSize();
        ConsoleStyle.PopFont();
        var trackWidth = MathF.Max(SliderTrackMinWidthPx, width - cellWidth - SliderValueGapPx);
        var trackHeight = frameHeight * SLIDER_TRACK_HEIGHT_RATIO;

        var origin = ImGui.GetCursorScreenPos();
        var trackMin = new float2(origin.X, origin.Y + (frameHeight - trackHeight) * 0.5f);
        var trackMax = trackMin + new float2(trackWidth, trackHeight);

        Span<char> idBuffer = stackalloc char[ID_BUFFER_CHARS];
        var hitSize = new float2(trackWidth, frameHeight);
        ImGui.InvisibleButton(HiddenId(idBuffer, id), in hitSize);
        var hovered = ImGui.IsItemHovered();
        var dragging = ImGui.IsItemActive();

        DrawControlWell(trackMin, trackMax, pending, hovered || dragging);
        var fill = new float4(
            pending ? ConsoleStyle.Pending.X : ConsoleStyle.TextMuted.X,
            pending ? ConsoleStyle.Pending.Y : ConsoleStyle.TextMuted.Y,
            pending ? ConsoleStyle.Pending.Z : ConsoleStyle.TextMuted.Z,
            pending ? SLIDER_PENDING_FILL_ALPHA : 1f);
        var fillMax = new float2(trackMin.X + trackWidth * Math.Clamp(normalized, 0f, 1f), trackMax.Y);
        ImGui.GetWindowDrawList().AddRectFilled(in trackMin, in fillMax, ConsoleStyle.ApplyAlpha(ImGui.ColorConvertFloat4ToU32(in fill)),
            ConsoleStyle.FrameRoundingPx);

        ConsoleStyle.PushValueFont();
        var textWidth = ImGui.CalcTextSize(valueText, false).X;
        var textPosition = new float2(trackMax.X + SliderValueGapPx + cellWidth - textWidth, origin.Y + (frameHeight - fontSize) * 0.5f);
        ImGui.GetWindowDrawList().AddText(in textPosition,
            ConsoleStyle.ApplyAlpha(pending ? ConsoleStyle.PendingU32 : ConsoleStyle.TextPrimaryU32), valueText);
        ConsoleStyle.PopFont();

        selected = (ImGui.GetMousePos().X - trackMin.X) / trackWidth;
        return dragging;
    }

    // A toggle: a well CHECKBOX_WELL ratios of the font size with its knob at the left when off
    // and at the right when on, then "ON" or "OFF". A click anywhere on it flips the value.
    public static bool Checkbox(ReadOnlySpan<char> id, ref bool value, bool pending = false)
    {
        ConsoleStyle.EnsureInitialized();

        var frameHeight = ConsoleStyle.FrameHeightPx;
        ConsoleStyle.PushValueFont();
        var fontSize = ImGui.GetFontSize();
        var stateWidth = ImGui.CalcTextSize(CHECKBOX_STATE_MEASURE_TEXT, false).X;
        ConsoleStyle.PopFont();

        var wellSize = new float2(fontSize * CHECKBOX_WELL_WIDTH_RATIO, fontSize * CHECKBOX_WELL_HEIGHT_RATIO);
        var origin = ImGui.GetCursorScreenPos();
        Span<char> idBuffer = stackalloc char[ID_BUFFER_CHARS];
        var size = new float2(wellSize.X + CheckboxStateGapPx + stateWidth, frameHeight);
        var changed = ImGui.InvisibleButton(HiddenId(idBuffer, id), in size);
        if (changed) value = !value;
        var hovered = ImGui.IsItemHovered();

        var wellMin = new float2(origin.X, origin.Y + (frameHeight - wellSize.Y) * 0.5f);
        var wellMax = wellMin + wellSize;
        DrawControlWell(wellMin, wellMax, pending, hovered);

        var knobSize = new float2(fontSize * CHECKBOX_KNOB_WIDTH_RATIO, fontSize * CHECKBOX_KNOB_HEIGHT_RATIO);
        var inset = fontSize * CHECKBOX_KNOB_INSET_RATIO;
        var knobMin = new float2(
            value ? wellMax.X - inset - knobSize.X : wellMin.X + inset,
            wellMin.Y + (wellSize.Y - knobSize.Y) * 0.5f);
        var knobMax = knobMin + knobSize;
        var knobColor = pending ? ConsoleStyle.PendingU32 : value ? ConsoleStyle.TextPrimaryU32 : ConsoleStyle.TextMutedU32;
        var drawList = ImGui.GetWindowDrawList();
        drawList.AddRectFilled(in knobMin, in knobMax, ConsoleStyle.ApplyAlpha(knobColor), knobSize.Y * CHECKBOX_KNOB_ROUNDING_SCALE);

        ConsoleStyle.PushValueFont();
        var textPosition = new float2(wellMax.X + CheckboxStateGapPx, origin.Y + (frameHeight - fontSize) * 0.5f);
        drawList.AddText(in textPosition, ConsoleStyle.ApplyAlpha(pending ? ConsoleStyle.PendingU32 : ConsoleStyle.TextMutedU32),
            value ? "ON" : "OFF");
        ConsoleStyle.PopFont();

        return changed;
    }

    // A hosted combo over the control column: the preview on the left and a caret on the right,
    // drawn over ImGui's hidden combo. Returns whether the list is open; close it with
    // EndComboControl then.
    public static bool BeginComboControl(ReadOnlySpan<char> id, ReadOnlySpan<char> preview, bool pending = false)
    {
        var width = ControlWidth();
        Span<char> idBuffer = stackalloc char[ID_BUFFER_CHARS];
        var hiddenId = HiddenId(idBuffer, id);

        BeginHostedControl(width, pending, hideWidgetText: true, out var boxMin, out var boxMax);
        ImGui.PushStyleColor(ImGuiCol.Button, in ConsoleStyle.Transparent);
        ImGui.PushStyleColor(ImGuiCol.ButtonHovered, in ConsoleStyle.Transparent);
        var open = ImGui.BeginCombo(hiddenId, preview);
        ImGui.PopStyleColor(2);
        EndHostedControl();

        ConsoleStyle.PushValueFont();
        var fontSize = ImGui.GetFontSize();
        var drawList = ImGui.GetWindowDrawList();
        var textPosition = new float2(boxMin.X + ComboTextPaddingPx, boxMin.Y + (boxMax.Y - boxMin.Y - fontSize) * 0.5f);
        drawList.PushClipRect(in boxMin, in boxMax, true);
        drawList.AddText(in textPosition, ConsoleStyle.ApplyAlpha(pending ? ConsoleStyle.PendingU32 : ConsoleStyle.TextPrimaryU32), preview);
        drawList.PopClipRect();
        ConsoleStyle.PopFont();

        var caretSize = fontSize * COMBO_CARET_SIZE_RATIO;
        var caretCenter = new float2(boxMax.X - ComboTextPaddingPx - caretSize * 0.5f, (boxMin.Y + boxMax.Y) * 0.5f);
        DrawCaretTriangle(drawList, caretCenter, caretSize, ConsoleStyle.ApplyAlpha(ConsoleStyle.TextMutedU32));
        return open;
    }

    // Equal segments across the available width, the active one filled. Returns the segment
    // clicked this frame, or -1.
    public static int Segmented(ReadOnlySpan<char> id, ReadOnlySpan<string> segments, int active)
    {
        ConsoleStyle.EnsureInitialized();

        var width = ConsoleStyle.ContentAvailWidth();
        var height = ConsoleStyle.FrameHeightPx;
        var origin = ImGui.GetCursorScreenPos();
        var segmentWidth = segments.Length > 0 ? width / segments.Length : width;
        var drawList = ImGui.GetWindowDrawList();
        var clicked = -1;

        ImGui.PushID(id);
        ConsoleStyle.PushLabelFont();
        for (var i = 0; i < segments.Length; i++)
        {
            var min = new float2(origin.X + segmentWidth * i, origin.Y);
            var max = min + new float2(segmentWidth, height);
            ImGui.SetCursorScreenPos(in min);
            ImGui.PushID(i);
            var size = max - min;
            if (ImGui.InvisibleButton("##segment"u8, in size)) clicked = i;
            ImGui.PopID();
            var hovered = ImGui.IsItemHovered();

            if (i == active)
                drawList.AddRectFilled(in min, in max, ConsoleStyle.ApplyAlpha(ConsoleStyle.ActiveToolU32), ConsoleStyle.FrameRoundingPx);
            drawList.AddRect(in min, in max, ConsoleStyle.ApplyAlpha(hovered ? ConsoleStyle.TextMutedU32 : ConsoleStyle.FrameU32),
                ConsoleStyle.FrameRoundingPx, ImDrawFlags.None, ConsoleStyle.WindowBorderThicknessPx);

            var textSize = ImGui.CalcTextSize(segments[i], false);
            var textPosition = min + (size - textSize) * 0.5f;
            drawList.AddText(in textPosition, ConsoleStyle.ApplyAlpha(i == active ? ConsoleStyle.PanelU32 : ConsoleStyle.TextLabelU32), segments[i]);
        }

        ConsoleStyle.PopFont();
        ImGui.PopID();
        return clicked;
    }

    // ImGui's colour editor hosted on the well in the control column.
    public static bool ColorEdit3(ReadOnlySpan<char> id, ref float3 value, bool pending)
    {
        Span<char> idBuffer = stackalloc char[ID_BUFFER_CHARS];
        var hiddenId = HiddenId(idBuffer, id);
        BeginHostedControl(ControlWidth(), pending, hideWidgetText: false, out _, out _);
        var changed = ImGui.ColorEdit3(hiddenId, ref value);
        EndHostedControl();
        return changed;
    }
}
