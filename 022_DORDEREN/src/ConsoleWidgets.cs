using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Numerics;
using static System.MemoryExtensions;

namespace DORDEREN;

public static unsafe partial class ConsoleWidgets
{
    const int ID_BUFFER_CHARS = 128;
    const int GHOST_BUFFER_CHARS = 128;
    const int REGION_HEADER_BUFFER_CHARS = 128;
    const string GHOST_PREFIX = "was ";
    const float CONTROL_COLUMN_REFERENCE_WIDTH = 190f;
    const float CONTROL_COLUMN_REFERENCE_FRAME_HEIGHT = 24f;
    const float CONTROL_COLUMN_WIDTH_RATIO = CONTROL_COLUMN_REFERENCE_WIDTH / CONTROL_COLUMN_REFERENCE_FRAME_HEIGHT;
    const float NAV_RAIL_ACTIVE_WASH_ALPHA = 0.08f;
    const float NAV_RAIL_ACTIVE_WASH_PENDING_ALPHA = 0.10f;
    const float NAV_RAIL_ACTIVE_WASH_FADE_FRACTION = 0.7f;
    const float CHECKBOX_WELL_WIDTH_RATIO = 15f / 13f;
    const float CHECKBOX_WELL_HEIGHT_RATIO = 8f / 13f;
    const float CHECKBOX_KNOB_WIDTH_RATIO = 5.5f / 13f;
    const float CHECKBOX_KNOB_HEIGHT_RATIO = 5f / 13f;
    const float CHECKBOX_KNOB_INSET_RATIO = 1f / 13f;
    const float CHECKBOX_KNOB_ROUNDING_SCALE = 0.5f;
    const string CHECKBOX_STATE_MEASURE_TEXT = "OFF";
    const float SLIDER_TRACK_HEIGHT_RATIO = 0.61538464f;
    const float SLIDER_PENDING_FILL_ALPHA = 0.35f;
    const string SLIDER_VALUE_CELL_MEASURE_TEXT = "00000";
    const float COMBO_CARET_SIZE_RATIO = 0.35f;
    const float DRAG_SPEED_RANGE_FRACTION = 0.01f;
    const float DRAG_SPEED_MINIMUM = 0.01f;
    const int HOSTED_CONTROL_COLOR_COUNT = 7;
    const int TEXT_LINE_BUFFER_CHARS = 1024;
    static int _hostedControlColorDepth;
    static float2 _rowMin;
    static float _rowLabelWidth;
    static float _rowControlWidth;
    static bool _rowHovered;
    /// <summary>
    /// Number of colors the current row has pushed onto ImGui's stack; EndRow pops them.
    /// </summary>
    static int _rowBorderPushDepth;

    // Interface scale multiplied into every measured spacing below.
    static float S => ConsoleStyle.EffectiveInterfaceScale;

    public static float ButtonHorizontalPaddingPx => 12f * S;
    public static float ButtonVerticalPaddingPx => 4f * S;
    public static float RegionHeaderRuleGapPx => 8f * S;
    public static float RowLabelInsetPx => 4f * S;
    public static float MinRowGapPx => 2f * S;
    public static float GhostControlGapPx => 8f * S;
    public static float MinControlGapPx => 16f * S;
    // 48px at the base frame height of 24px: twice the frame height.
    public static float ControlColumnMinWidthPx => CONTROL_COLUMN_REFERENCE_FRAME_HEIGHT * 2f * S;
    public static float NavRailWidthPx => 96f * S;
    public static float NavRailTextInsetPx => 10f * S;
    public static float NavRailDotMarginPx => 10f * S;
    public static float NavRailDotRadiusPx => 3f * S;
    public static float BinZoneHeightPx => 48f * S;
    public static float BinDashLengthPx => 6f * S;
    public static float BinDashGapPx => 4f * S;
    public static float TooltipRoundingPx => 5f * S;
    /// <summary>
    /// 12px at scale 1.
    /// </summary>
    public static float ReadoutColumnGapPx => ControlColumnMinWidthPx / 4f;
    public static float RuleVerticalMarginPx => 4f * S;
    public static float RuleHeightPx => RuleVerticalMarginPx * 2f;
    public static float CheckboxStateGapPx => 8f * S;
    /// <summary>
    /// 8px at scale 1.
    /// </summary>
    public static float SliderValueGapPx => CONTROL_COLUMN_REFERENCE_FRAME_HEIGHT / 3f * S;
    public static float SliderTrackMinWidthPx => CONTROL_COLUMN_REFERENCE_FRAME_HEIGHT * S;
    public static float ComboTextPaddingPx => 8f * S;
    public static float SwatchInsetPx => 3f * S;

    /// <summary>
    /// Without an id, the label is also the ImGui ID, so two same-labelled buttons in one window
    /// share an ID. Pass a distinct id to tell them apart.
    /// </summary>
    public static bool Button(ReadOnlySpan<char> label)
        => Button(label, label, float2.Zero);

    public static bool Button(ReadOnlySpan<char> label, float2 size)
        => Button(label, label, size);

    public static bool Button(ReadOnlySpan<char> label, ReadOnlySpan<char> id, float2 size)
        => DrawButtonCore(label, id, size,
            pending: false,
            frameColor: ConsoleStyle.FrameU32,
            hoverTintColor: ConsoleStyle.TextMutedU32,
            labelColor: ConsoleStyle.TextLabelU32,
            frameColorDown: ConsoleStyle.TextPrimaryU32);

    // Primary action: pending-colored frame with a panel-colored label.
    public static bool PrimaryButton(ReadOnlySpan<char> label)
        => PrimaryButton(label, label, float2.Zero);

    public static bool PrimaryButton(ReadOnlySpan<char> label, float2 size)
        => PrimaryButton(label, label, size);

    public static bool PrimaryButton(ReadOnlySpan<char> label, ReadOnlySpan<char> id, float2 size)
        => DrawButtonCore(label, id, size,
            pending: true,
            frameColor: ConsoleStyle.PendingU32,
            hoverTintColor: ConsoleStyle.PendingU32,
            labelColor: ConsoleStyle.PanelU32,
            frameColorDown: ConsoleStyle.PanelU32);

    // Confirm action: frame border with a positive hover tint.
    public static bool PositiveButton(ReadOnlySpan<char> label)
        => PositiveButton(label, label, float2.Zero);

    public static bool PositiveButton(ReadOnlySpan<char> label, float2 size)
        => PositiveButton(label, label, size);

    public static bool PositiveButton(ReadOnlySpan<char> label, ReadOnlySpan<char> id, float2 size)
        => DrawButtonCore(label, id, size,
            pending: false,
            frameColor: ConsoleStyle.FrameU32,
            hoverTintColor: ConsoleStyle.PositiveU32,
            labelColor: ConsoleStyle.TextLabelU32,
            frameColorDown: ConsoleStyle.PositiveU32);

    // Destructive action: frame border with a danger hover tint.
    public static bool DangerButton(ReadOnlySpan<char> label)
        => DangerButton(label, label, float2.Zero);

    public static bool DangerButton(ReadOnlySpan<char> label, float2 size)
        => DangerButton(label, label, size);

    public static bool DangerButton(ReadOnlySpan<char> label, ReadOnlySpan<char> id, float2 size)
        => DrawButtonCore(label, id, size,
            pending: false,
            frameColor: ConsoleStyle.FrameU32,
            hoverTintColor: ConsoleStyle.DangerU32,
            labelColor: ConsoleStyle.TextLabelU32,
            frameColorDown: ConsoleStyle.DangerU32);

    // Natural button width for the label.
    public static float ButtonWidth(ReadOnlySpan<char> label)
    {
        ConsoleStyle.PushLabelFont();
        var textWidth = ImGui.CalcTextSize(label, false).X;
        ConsoleStyle.PopFont();
        // Padding on both sides: a 60px label at scale 1 gives an 84px button.
        return textWidth + ButtonHorizontalPaddingPx * 2f;
    }

    // Natural button height for the current interface font and padding.
    public static float ButtonHeight
    {
        get
        {
            ConsoleStyle.PushLabelFont();
            // Measured in the label font. At scale 1 the height is the font size plus 8.
            var height = ImGui.GetFontSize() + ButtonVerticalPaddingPx * 2f;
            ConsoleStyle.PopFont();
            return height;
        }
    }

    // Draws a region header: upper-case muted text followed by a hairline rule.
    public static void RegionHeader(ReadOnlySpan<char> label)
    {
        // ToUpperInvariant returns -1 when the label does not fit in 128 chars. The header then
        // shows the label as given, not upper-cased.
        Span<char> upper = stackalloc char[REGION_HEADER_BUFFER_CHARS];
        var count = label.ToUpperInvariant(upper);
        DrawRegionHeader(count >= 0 ? upper[..count] : label);
    }

    static void DrawRegionHeader(ReadOnlySpan<char> label)
    {
        ConsoleStyle.EnsureInitialized();

        var width = ConsoleStyle.ContentAvailWidth();
        var start = ImGui.GetCursorScreenPos();

        ConsoleStyle.PushLabelFont();
        var lineHeight = ImGui.GetFontSize();
        ImGui.TextColored(in ConsoleStyle.TextMuted, label);
        var labelWidth = ImGui.CalcTextSize(label, false).X;
        ConsoleStyle.PopFont();

        // Rule at window border thickness in the hairline color.
        var ruleY = start.Y + lineHeight * 0.5f;
        var ruleStart = start.X + labelWidth + RegionHeaderRuleGapPx;
        var ruleEnd = start.X + width;

        // No rule is drawn when the label and gap already reach the content width.
        if (ruleEnd > ruleStart)
        {
            var ruleMinimum = new float2(ruleStart, ruleY);
            var ruleMaximum = new float2(ruleEnd, ruleY);
            ImGui.GetWindowDrawList().AddLine(
                in ruleMinimum,
                in ruleMaximum,
                color: ConsoleStyle.ApplyAlpha(ConsoleStyle.HairlineU32),
                thickness: ConsoleStyle.WindowBorderThicknessPx);
        }
    }

    // Standalone divider: one window border line in the hairline color, for stacked
    // regions that are not headers.
    public static void Rule()
    {
        ConsoleStyle.EnsureInitialized();

        var width = ConsoleStyle.ContentAvailWidth();
        var origin = ImGui.GetCursorScreenPos();
        // The line sits one margin below the top of a Dummy two margins tall, so it is centered in
        // the reserved space: 4px of 8px at scale 1.
        var ruleY = origin.Y + RuleVerticalMarginPx;

        var start = new float2(origin.X, ruleY);
        var end = new float2(origin.X + width, ruleY);
        ImGui.GetWindowDrawList().AddLine(
            in start,
            in end,
            color: ConsoleStyle.ApplyAlpha(ConsoleStyle.HairlineU32),
            thickness: ConsoleStyle.WindowBorderThicknessPx);

        var ruleSize = new float2(width, RuleHeightPx);
        ImGui.Dummy(in ruleSize);
    }

    // Sunken well for editable areas: inset fill, frame border, and a top highlight line
    // just below the upper edge.
    public static void InputWell(float2 min, float2 size)
    {
        ConsoleStyle.EnsureInitialized();

        var drawList = ImGui.GetWindowDrawList();
        var max = min + size;

        drawList.AddRectFilled(in min, in max,
            color: ConsoleStyle.ApplyAlpha(ConsoleStyle.InsetU32),
            rounding: ConsoleStyle.FrameRoundingPx,
            flags: ImDrawFlags.None);
        drawList.AddRect(
            in min,
            in max,
            color: ConsoleStyle.ApplyAlpha(ConsoleStyle.FrameU32),
            rounding: ConsoleStyle.FrameRoundingPx,
            flags: ImDrawFlags.None,
            thickness: ConsoleStyle.WindowBorderThicknessPx);
        // The highlight is shortened by the rounding at both ends so it stays inside the rounded
        // corners, and it sits BezelInsetPx below the top edge.
        var topStart = new float2(min.X + ConsoleStyle.FrameRoundingPx, min.Y + ConsoleStyle.BezelInsetPx);
        var topEnd = new float2(max.X - ConsoleStyle.FrameRoundingPx, min.Y + ConsoleStyle.BezelInsetPx);
        drawList.AddLine(
            in topStart,
            in topEnd,
            color: ConsoleStyle.ApplyAlpha(ConsoleStyle.TopHighlightU32),
            thickness: ConsoleStyle.WindowBorderThicknessPx);
    }

    public static void Readout(ReadOnlySpan<char> key, ReadOnlySpan<char> value)
        => DrawReadout(key, value, pending: false);

    public static void ReadoutPending(ReadOnlySpan<char> key, ReadOnlySpan<char> value)
        => DrawReadout(key, value, pending: true);

    // Width of a key and value pair alone in a row: the label, the reserved space ReadoutColumnGapPx,
    // and the value.
    public static float ReadoutWidth(ReadOnlySpan<char> key, ReadOnlySpan<char> value)
    {
        ConsoleStyle.EnsureInitialized();

        // Both parts are measured in the value font that DrawReadout draws them with.
        ConsoleStyle.PushValueFont();
        var width = ImGui.CalcTextSize(key, false).X + ReadoutColumnGapPx + ImGui.CalcTextSize(value, false).X;
        ConsoleStyle.PopFont();
        return width;
    }

    static void DrawReadout(ReadOnlySpan<char> key, ReadOnlySpan<char> value, bool pending)
    {
        ConsoleStyle.EnsureInitialized();

        var width = ConsoleStyle.ContentAvailWidth();
        var origin = ImGui.GetCursorScreenPos();

        ConsoleStyle.PushValueFont();

        var keyWidth = ImGui.CalcTextSize(key, false).X;
        ImGui.TextColored(in ConsoleStyle.TextMuted, key);

        // Right aligns the value to the content's right edge. The ReadoutColumnGapPx gap keeps
        // space between key and value if the label runs long.
        var valueWidth = ImGui.CalcTextSize(value, false).X;
        // The Max keeps the value at least ReadoutColumnGapPx right of the key. At scale 1 the gap
        // is 12. With 200px width, an 80px key and a 100px value, the value starts at 100. With a
        // 150px key it starts at 162 and runs past the right edge.
        var valueX = MathF.Max(origin.X + width - valueWidth, origin.X + keyWidth + ReadoutColumnGapPx);
        var valuePosition = new float2(valueX, origin.Y);
        // Moving the cursor back to the row's Y puts the value on the key's line.
        ImGui.SetCursorScreenPos(in valuePosition);

        var color = pending ? ConsoleStyle.Pending : ConsoleStyle.TextPrimary;
        ImGui.TextColored(in color, value);

        ConsoleStyle.PopFont();
    }

    // Control column width of the current row; zero outside a row.
    public static float RowControlWidth => _rowControlWidth;

    // Top-left screen position of the current row.
    public static float2 RowMin => _rowMin;

    public static float RowLabelWidth => _rowLabelWidth;

    public static bool RowHovered => _rowHovered;

    // Starts a row: the label in the label column, then the control column for the
    // control to draw. EndRow guards the MinRowGapPx spacing floor.
    public static void BeginRow(ReadOnlySpan<char> label)
        => BeginRowCore(label, pending: false, ReadOnlySpan<char>.Empty);

    // Starts a pending row: the same layout, with "was <ghostValue>" shown as the
    // previous value. ghostValue must still be in scope at EndRow.
    public static void BeginPendingRow(ReadOnlySpan<char> label, ReadOnlySpan<char> ghostValue)
        => BeginRowCore(label, pending: true, ghostValue);

    /// <summary>
    /// Colors the row pushed come off first, and the depth is zeroed so a repeated EndRow pops
    /// nothing further.
    /// </summary>
    public static void EndRow()
    {
        if (_rowBorderPushDepth > 0)
        {
            ImGui.PopStyleColor(_rowBorderPushDepth);
            _rowBorderPushDepth = 0;
        }

        var cursorY = ImGui.GetCursorScreenPos().Y;
        var frameHeight = ConsoleStyle.FrameHeightPx;
        // The row counts as at least one frame tall even when the label and control moved the
        // cursor less. The measured height already includes the item spacing ImGui added after the
        // last item.
        var rowContentHeight = MathF.Max(frameHeight, cursorY - _rowMin.Y);

        // The row closes back to the row gap floor: item spacing below the row is
        // extended up to MinRowGapPx where it is smaller.
        var itemSpacing = ImGui.GetStyle().ItemSpacing.Y;
        // ImGui adds ItemSpacing.Y after the closing Dummy, so that spacing is subtracted here and
        // only its shortfall below MinRowGapPx is added back. At scale 1 with 1px item spacing, a
        // 24px control leaves the cursor 25px below the row top. The extension is 1 and the
        // advance is 25, so the next row starts at 26: a 2px gap.
        var gapExtension = MathF.Max(0f, MinRowGapPx - itemSpacing);
        var rowAdvance = MathF.Max(0f, rowContentHeight + gapExtension - itemSpacing);

        // Rewinding to the row top makes the Dummy the row's only layout step, replacing whatever
        // the label and control advanced.
        ImGui.SetCursorScreenPos(in _rowMin);
        var close = new float2(0f, rowAdvance);
        ImGui.Dummy(in close);

        // Zeroing the control width sends ControlWidth back to the available content width for
        // widgets drawn outside a row.
        _rowControlWidth = 0f;
        _rowHovered = false;
    }

    // Width of the navigation rail for items: the wider of the widest item at
    // nav rail label size plus its inset and the dot margin and diameter, and
    // the 96px minimum (four base frame heights).
    public static float NavRailWidth(ReadOnlySpan<string> items)
    {
        // An empty list falls back to the minimum width.
        if (items.Length == 0)
        {
            return NavRailWidthPx;
        }

        ConsoleStyle.PushNavRailFont();
        var widest = 0f;
        for (var i = 0; i < items.Length; i++)
        {
            var textWidth = ImGui.CalcTextSize(items[i], false).X;
            if (textWidth > widest)
            {
                widest = textWidth;
            }
        }

        ConsoleStyle.PopFont();
        // At scale 1 a 70px widest label needs 70 + 10 + 10 + 6 = 96, exactly the minimum.
        return MathF.Max(NavRailWidthPx, widest + NavRailTextInsetPx + NavRailDotMarginPx + NavRailDotRadiusPx * 2f);
    }

    // Item height at nav rail label size plus its frame padding, at least the frame height.
    public static float NavRailItemHeight()
    {
        ConsoleStyle.PushNavRailFont();
        var fontSize = ImGui.GetFontSize();
        ConsoleStyle.PopFont();
        return MathF.Max(
            ConsoleStyle.FrameHeightPx,
            fontSize + ConsoleStyle.ScaledFramePaddingPx.Y * 2f);
    }

    // Navigation rail for a hosted panel's inner sections: selects one page by
    // mutating active; pendingFlags mark pages with pending changes. height receives
    // the drawn height for row accounting.
    public static bool NavRail(ReadOnlySpan<char> id, ReadOnlySpan<string> items, ref int active, ReadOnlySpan<bool> pendingFlags, out float height)
        => NavRail(id, items, ref active, pendingFlags, 0f, out height);

    public static bool SliderInt(ReadOnlySpan<char> id, ref int value, int min, int max, ReadOnlySpan<char> valueText, bool pending)
        => SliderInt(id, ref value, min, max, valueText, ReadOnlySpan<char>.Empty, pending);

    // widestValueText, when set, fits the value cell to the widest state of a changing
    // indicator instead of the current text.
    public static bool SliderInt(ReadOnlySpan<char> id, ref int value, int min, int max, ReadOnlySpan<char> valueText, ReadOnlySpan<char> widestValueText, bool pending)
    {
        if (max <= min)
        {
            return false;
        }

        // The max <= min guard above keeps this division from being zero or negative.
        var normalized = (float)(value - min) / (max - min);
        if (!SliderCore(id, normalized, valueText, widestValueText, pending, out var selected))
        {
            return false;
        }

        // The selection is rounded to the nearest step, then clamped. With min 0 and max 10, a
        // selection of 0.46 gives 4.6, which rounds to 5. True is returned only when the stored
        // value actually changes.
        var selectedValue = (int)MathF.Round(min + selected * (max - min));
        var clamped = Math.Clamp(selectedValue, min, max);
        if (clamped == value) return false;

        value = clamped;
        return true;
    }

    public static bool SliderFloat(ReadOnlySpan<char> id, ref float value, float min, float max, ReadOnlySpan<char> valueText, bool pending)
        => SliderFloat(id, ref value, min, max, valueText, ReadOnlySpan<char>.Empty, pending);

    // widestValueText, when set, fits the value cell to the widest state of a changing
    // indicator instead of the current text.
    public static bool SliderFloat(ReadOnlySpan<char> id, ref float value, float min, float max, ReadOnlySpan<char> valueText, ReadOnlySpan<char> widestValueText, bool pending)
    {
        if (max <= min)
        {
            return false;
        }

        var normalized = (value - min) / (max - min);
        if (!SliderCore(id, normalized, valueText, widestValueText, pending, out var selected))
        {
            return false;
        }

        // Clamping keeps the result within min..max. An unchanged value returns false, so callers
        // see true only on a real change.
        var clamped = Math.Clamp(min + selected * (max - min), min, max);
        if (clamped == value) return false;

        value = clamped;
        return true;
    }

    // Draws a solid downward triangle centered on the point, size wide.
    static void DrawCaretTriangle(ImDrawListPtr drawList, float2 center, float size, uint color)
    {
        var half = size * 0.5f;
        var top = center + new float2(-half, -half);
        var right = center + new float2(half, -half);
        var tip = center + new float2(0f, half);
        drawList.AddTriangleFilled(in top, in right, in tip, color);
    }

    public static void EndComboControl() => ImGui.EndCombo();

    static void DrawControlWell(float2 min, float2 max, bool pending, bool hovered)
    {
        var drawList = ImGui.GetWindowDrawList();

        drawList.AddRectFilled(in min, in max,
            color: ConsoleStyle.ApplyAlpha(ConsoleStyle.InsetU32),
            rounding: ConsoleStyle.FrameRoundingPx,
            flags: ImDrawFlags.None);
        var borderColor = pending
            ? ConsoleStyle.PendingBorderTintU32
            : hovered ? ConsoleStyle.TextMutedU32 : ConsoleStyle.FrameU32;
        drawList.AddRect(
            in min,
            in max,
            color: ConsoleStyle.ApplyAlpha(borderColor),
            rounding: ConsoleStyle.FrameRoundingPx,
            flags: ImDrawFlags.None,
            thickness: ConsoleStyle.WindowBorderThicknessPx);

        var topStart = new float2(min.X + ConsoleStyle.FrameRoundingPx, min.Y + ConsoleStyle.BezelInsetPx);
        var topEnd = new float2(max.X - ConsoleStyle.FrameRoundingPx, min.Y + ConsoleStyle.BezelInsetPx);
        drawList.AddLine(
            in topStart,
            in topEnd,
            color: ConsoleStyle.ApplyAlpha(ConsoleStyle.TopHighlightU32),
            thickness: ConsoleStyle.WindowBorderThicknessPx);
    }

    // Opens a hosted control: draws the well (border tinted while hovered or pending),
    // makes ImGui's own frame, border and grab colors transparent, and hides the widget
    // text on request. Callers draw the control and close with EndHostedControl.
    static void BeginHostedControl(float width, bool pending, bool hideWidgetText, out float2 boxMin, out float2 boxMax)
    {
        ConsoleStyle.EnsureInitialized();

        boxMin = ImGui.GetCursorScreenPos();
        boxMax = boxMin + new float2(width, ConsoleStyle.FrameHeightPx);

        // Below full style alpha the well gets no hover tint. The window check keeps a well under
        // another window from lighting up.
        var resting = ImGui.GetStyle().Alpha >= 1f;
        var hovered = resting
            && ImGui.IsWindowHovered(ImGuiHoveredFlags.None)
            && ImGui.IsMouseHoveringRect(in boxMin, in boxMax);
        DrawControlWell(boxMin, boxMax, pending, hovered);

        ImGui.PushStyleColor(ImGuiCol.FrameBg, in ConsoleStyle.Transparent);
        ImGui.PushStyleColor(ImGuiCol.FrameBgHovered, in ConsoleStyle.Transparent);
        ImGui.PushStyleColor(ImGuiCol.FrameBgActive, in ConsoleStyle.Transparent);
        ImGui.PushStyleColor(ImGuiCol.Border, in ConsoleStyle.Transparent);
        ImGui.PushStyleColor(ImGuiCol.BorderShadow, in ConsoleStyle.Transparent);
        ImGui.PushStyleColor(ImGuiCol.SliderGrab, in ConsoleStyle.Transparent);
        ImGui.PushStyleColor(ImGuiCol.SliderGrabActive, in ConsoleStyle.Transparent);
        // This count must match the pushes above. Adding or removing a push without changing
        // HOSTED_CONTROL_COLOR_COUNT unbalances ImGui's color stack. The depth is a single static,
        // so each BeginHostedControl must reach EndHostedControl before the next one starts.
        _hostedControlColorDepth = HOSTED_CONTROL_COLOR_COUNT;
        if (hideWidgetText)
        {
            ImGui.PushStyleColor(ImGuiCol.Text, in ConsoleStyle.Transparent);
            _hostedControlColorDepth++;
        }

        // SetNextItemWidth applies only to the next ImGui item, so the caller's widget must be the
        // first item submitted after this call.
        ImGui.SetNextItemWidth(width);
    }

    static void EndHostedControl()
    {
        ImGui.PopStyleColor(_hostedControlColorDepth);
        _hostedControlColorDepth = 0;
    }

    // Draws valueText right-aligned inside the well, vertically centered and clipped to the box.
    static void DrawHostedValueText(float2 boxMin, float2 boxMax, ReadOnlySpan<char> valueText, bool pending)
    {
        ConsoleStyle.PushValueFont();
        var fontSize = ImGui.GetFontSize();
        var textWidth = ImGui.CalcTextSize(valueText, false).X;
        var position = new float2(boxMax.X - ComboTextPaddingPx - textWidth, boxMin.Y + (boxMax.Y - boxMin.Y - fontSize) * 0.5f);
        var color = pending ? ConsoleStyle.PendingU32 : ConsoleStyle.TextPrimaryU32;
        var drawList = ImGui.GetWindowDrawList();
        // Clipping keeps long text inside the well instead of spilling past its left edge.
        drawList.PushClipRect(in boxMin, in boxMax, true);
        drawList.AddText(
            in position,
            ConsoleStyle.ApplyAlpha(color),
            valueText);
        drawList.PopClipRect();
        ConsoleStyle.PopFont();
    }

    // The row's control column inside a row, the available content width outside one.
    static float ControlWidth() => RowControlWidth > 0f ? RowControlWidth : ConsoleStyle.ContentAvailWidth();

    // Drag speed: a fraction of the range, never below DRAG_SPEED_MINIMUM.
    static float DragSpeed(float range) => MathF.Max(DRAG_SPEED_MINIMUM, range * DRAG_SPEED_RANGE_FRACTION);

    // Hosted drag float: ImGui's drag over the well, with the value text drawn on the
    // well while no text entry is active.
    public static bool DragFloat(ReadOnlySpan<char> id, ref float value, float min, float max, ReadOnlySpan<char> valueText, bool pending)
    {
        var width = ControlWidth();
        Span<char> fullId = stackalloc char[ID_BUFFER_CHARS];
        var idBuilder = new Core.SpanBuilder(fullId);
        idBuilder.Append("##".AsSpan());
        idBuilder.Append(id);

        var resting = ImGui.GetStyle().Alpha >= 1f;
        // The ID is built from the same "##"-prefixed string the drag uses, so it names the same
        // widget. The active state comes from earlier frames and decides the text handling before
        // the widget is drawn.
        var editing = ImGui.Internal.TempInputIsActive(ImGui.GetID(idBuilder));
        BeginHostedControl(width, pending, hideWidgetText: !editing, out var boxMin, out var boxMax);
        var dragged = false;
        if (resting)
        {
            // Drag speed is 1% of the range, floored at 0.01. A range of 1000 drags 10 per pixel;
            // a range of 0.5 would give 0.005 and uses 0.01 instead.
            dragged = ImGui.DragFloat(idBuilder, ref value, DragSpeed(max - min), min, max);
        }
        else
        {
            // While faded there is no interaction, but a Dummy of the same size keeps the layout
            // identical.
            float2 controlSize = boxMax - boxMin;
            ImGui.Dummy(in controlSize);
        }

        EndHostedControl();

        // While text entry is active ImGui shows the raw value, so the drawn value stands down.
        if (!editing)
        {
            // The value text is drawn after the widget and the color pops, so it lands on top of
            // the well with its own explicit color.
            DrawHostedValueText(boxMin, boxMax, valueText, pending);
        }

        return dragged;
    }

    // Hosted drag int, same as DragFloat.
    public static bool DragInt(ReadOnlySpan<char> id, ref int value, int min, int max, ReadOnlySpan<char> valueText, bool pending)
    {
        var width = ControlWidth();
        Span<char> fullId = stackalloc char[ID_BUFFER_CHARS];
        var idBuilder = new Core.SpanBuilder(fullId);
        idBuilder.Append("##".AsSpan());
        idBuilder.Append(id);

        var resting = ImGui.GetStyle().Alpha >= 1f;
        var editing = ImGui.Internal.TempInputIsActive(ImGui.GetID(idBuilder));
        BeginHostedControl(width, pending, hideWidgetText: !editing, out var boxMin, out var boxMax);
        var dragged = false;
        if (resting)
        {
            dragged = ImGui.DragInt(idBuilder, ref value, DragSpeed(max - min), min, max);
        }
        else
        {
            float2 controlSize = boxMax - boxMin;
            ImGui.Dummy(in controlSize);
        }

        EndHostedControl();
        if (!editing)
        {
            DrawHostedValueText(boxMin, boxMax, valueText, pending);
        }

        return dragged;
    }

    // Single-line text entry on the well: value font, primary text color or pending color,
    // combo text padding. Returns true when Enter commits; editing reports whether the
    // field has focus.
    public static bool TextLine(ReadOnlySpan<char> id, ref string text, bool pending, out bool editing)
    {
        var width = ConsoleStyle.ContentAvailWidth();
        Span<char> fullId = stackalloc char[ID_BUFFER_CHARS];
        var idBuilder = new Core.SpanBuilder(fullId);
        idBuilder.Append("##".AsSpan());
        idBuilder.Append(id);

        BeginHostedControl(width, pending, hideWidgetText: false, out var boxMin, out var boxMax);
        // The input text takes the pushed text color and uses the frame padding as its text inset.
        var textColor = pending ? ConsoleStyle.Pending : ConsoleStyle.TextPrimary;
        // These pushes sit above the hosted colors and are popped in reverse before
        // EndHostedControl. That call pops a fixed count from the top of the color stack, so this
        // order matters.
        ImGui.PushStyleColor(ImGuiCol.Text, in textColor);
        var framePadding = new float2(ComboTextPaddingPx, ConsoleStyle.ScaledFramePaddingPx.Y);
        ImGui.PushStyleVar(ImGuiStyleVar.FramePadding, in framePadding);
        ConsoleStyle.PushValueFont();
        // EnterReturnsTrue makes ImGui report true only when Enter is pressed, not on every edit.
        var changed = ImGuiDorderenEx.InputText(idBuilder, ref text, TEXT_LINE_BUFFER_CHARS, ImGuiInputTextFlags.EnterReturnsTrue);
        editing = ImGui.IsItemFocused();
        ConsoleStyle.PopFont();
        ImGui.PopStyleVar();
        ImGui.PopStyleColor();
        EndHostedControl();
        return changed;
    }

    // Right-aligned muted text in the control column width, vertically centered in a frame-height row.
    public static void ValueText(ReadOnlySpan<char> text)
    {
        ConsoleStyle.EnsureInitialized();

        var width = ControlWidth();
        var height = ConsoleStyle.FrameHeightPx;

        var origin = ImGui.GetCursorScreenPos();
        ConsoleStyle.PushValueFont();
        var fontSize = ImGui.GetFontSize();
        var textWidth = ImGui.CalcTextSize(text, false).X;
        // A value wider than the column starts at the column's left edge instead of left of it.
        // The Dummy reserves the full column width at frame height.
        var position = new float2(origin.X + MathF.Max(0f, width - textWidth), origin.Y + (height - fontSize) * 0.5f);

        var drawList = ImGui.GetWindowDrawList();
        drawList.AddText(
            in position,
            ConsoleStyle.ApplyAlpha(ConsoleStyle.TextMutedU32),
            text);
        ConsoleStyle.PopFont();

        var size = new float2(width, height);
        ImGui.Dummy(in size);
    }

    // Plain text tooltip: raised panel fill on the frame border, shared padding and corners.
    public static void Tooltip(ReadOnlySpan<char> text)
    {
        ConsoleStyle.EnsureInitialized();

        ImGui.PushStyleColor(ImGuiCol.PopupBg, in ConsoleStyle.PanelRaised);
        ImGui.PushStyleColor(ImGuiCol.Border, in ConsoleStyle.Frame);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowRounding, TooltipRoundingPx);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowBorderSize, ConsoleStyle.WindowBorderThicknessPx);
        var windowPadding = ConsoleStyle.ScaledWindowPaddingPx;
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, in windowPadding);
        if (ImGui.BeginTooltip())
        {
            ConsoleStyle.PushValueFont();
            ImGui.TextColored(in ConsoleStyle.TextLabel, text);
            ConsoleStyle.PopFont();
            ImGui.EndTooltip();
        }

        // These counts match the three vars and two colors pushed above. They are popped whether
        // or not the tooltip opened.
        ImGui.PopStyleVar(3);
        ImGui.PopStyleColor(2);
    }

    // Dashed outline inset by half the frame rounding.
    static void DrawDashedRect(ImDrawListPtr drawList, float2 min, float2 max, uint color)
    {
        // Corners move in by half the frame rounding so the dashes stay clear of the rounded
        // corners. The sides run corner to corner in turn, so each side begins with a dash at its
        // corner.
        var half = ConsoleStyle.FrameRoundingPx * 0.5f;
        var innerMin = new float2(min.X + half, min.Y + half);
        var innerMax = new float2(max.X - half, max.Y - half);

        DrawDashedLine(drawList, new float2(innerMin.X, innerMin.Y), new float2(innerMax.X, innerMin.Y), color);
        DrawDashedLine(drawList, new float2(innerMax.X, innerMin.Y), new float2(innerMax.X, innerMax.Y), color);
        DrawDashedLine(drawList, new float2(innerMax.X, innerMax.Y), new float2(innerMin.X, innerMax.Y), color);
        DrawDashedLine(drawList, new float2(innerMin.X, innerMax.Y), new float2(innerMin.X, innerMin.Y), color);
    }

    // Dash: BinDashLengthPx segments separated by BinDashGapPx gaps.
    static void DrawDashedLine(ImDrawListPtr drawList, float2 from, float2 to, uint color)
    {
        var delta = to - from;
        var length = delta.Length();
        // A zero-length side would divide by zero when normalizing, so it draws nothing.
        if (length <= 0f)
        {
            return;
        }

        var unit = delta / length;
        var cycle = BinDashLengthPx + BinDashGapPx;
        // Dashes are stretched so a whole number of cycles fits the line. At scale 1 the cycle is
        // 10: a 103px side gets 10 dashes on a 10.3 pitch, each 6.18 long. A 4px side rounds to
        // zero but still gets one 2.4px dash.
        var segmentCount = Math.Max(1, (int)MathF.Round(length / cycle));
        var segmentPitch = length / segmentCount;
        var segmentLength = segmentPitch * (BinDashLengthPx / cycle);

        var start = 0f;
        for (var i = 0; i < segmentCount; i++)
        {
            var end = MathF.Min(start + segmentLength, length);
            var segmentStart = from + unit * start;
            var segmentEnd = from + unit * end;
            drawList.AddLine(in segmentStart, in segmentEnd, color, ConsoleStyle.WindowBorderThicknessPx);
            start += segmentPitch;
        }
    }

    // Rich tooltip for hosted controls: raised panel fill on the frame border, a title
    // line and a separator, shared padding and corners.
    // Returns whether the tooltip is open; pair with EndTooltipCard when true.
    public static bool BeginTooltipCard(ReadOnlySpan<char> title, float minContentWidth = 0f)
    {
        ConsoleStyle.EnsureInitialized();

        ImGui.PushStyleColor(ImGuiCol.PopupBg, in ConsoleStyle.PanelRaised);
        ImGui.PushStyleColor(ImGuiCol.Border, in ConsoleStyle.Frame);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowRounding, TooltipRoundingPx);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowBorderSize, ConsoleStyle.WindowBorderThicknessPx);
        var windowPadding = ConsoleStyle.ScaledWindowPaddingPx;
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, in windowPadding);
        // When the tooltip is not shown, the styles come off here. When it is shown, they stay
        // pushed until EndTooltipCard, which must be called to balance them.
        if (!ImGui.BeginTooltip())
        {
            ImGui.PopStyleVar(3);
            ImGui.PopStyleColor(2);
            return false;
        }

        ConsoleStyle.PushLabelFont();
        var titleWidth = ImGui.CalcTextSize(title, false).X;
        ImGui.TextColored(in ConsoleStyle.TextPrimary, title);
        ConsoleStyle.PopFont();

        // Pads the title line to minContentWidth so the separator spans at least that width.
        var fill = minContentWidth - titleWidth;
        if (fill > 0f)
        {
            ImGui.SameLine(0f, 0f);
            var spacer = new float2(fill, 0f);
            ImGui.Dummy(in spacer);
        }

        ImGui.Separator();
        return true;
    }

    public static void EndTooltipCard()
    {
        ImGui.EndTooltip();
        ImGui.PopStyleVar(3);
        ImGui.PopStyleColor(2);
    }
}
