using Ellatix.ImGuiApi;
using Ellatix.Numerics;

using static Ellatix.ImGuiApi.ImGui;
using static Ellatix.ImGuiApi.ImGuiStyleVar;
using static DORDEREN.ConsoleWidgets;

namespace DORDEREN;

// The footer row and the titlebar's close button of the console chrome
public static partial class ConsoleStyle
{
    // Opens the footer row of the current window or modal: a hairline on its top edge, the label
    // font with the scaled item spacing and frame padding, and the cursor parked at the footer's
    // left padding, vertically centered like a button row. EndFooter closes it. Outside any
    // window or modal nothing is pushed.
    public static void BeginFooter()
    {
        if (_windowDepth <= 0 && _modalDepth <= 0) return;
        EnsureInitialized();

        var layout = _currentLayout;
        if (layout.FooterSize.Y > 0f)
        {
            GetWindowDrawList().AddLine(
                layout.FooterPos,
                new float2(layout.FooterPos.X + layout.FooterSize.X, layout.FooterPos.Y),
                ApplyAlpha(HairlineU32),
                WindowBorderThicknessPx);
        }

        PushLabelFont();
        PushStyleVar(ItemSpacing, ScaleWholePx(_baseItemSpacing));
        PushStyleVar(FramePadding, ScaledFramePaddingPx);
        _footerStylePushed = true;

        var originY = layout.FooterPos.Y + (layout.FooterSize.Y - ButtonHeight) * 0.5f;
        SetFooterCursor(new float2(layout.FooterPos.X + FooterHorizontalPaddingPx, originY));
    }

    // Footer status run at the cursor, centered on the footer: an optional muted bullet, then the
    // text in the muted color
    public static void FooterStatus(ReadOnlySpan<char> text, bool bullet = true)
    {
        EnsureInitialized();

        var layout = _currentLayout;
        var start = GetCursorScreenPos();
        var center = layout.FooterPos.Y + layout.FooterSize.Y * 0.5f;
        PushValueFont();
        var fontSize = GetFontSize();

        var textX = start.X;
        if (bullet)
        {
            var radius = fontSize * FOOTER_BULLET_SIZE_RATIO * 0.5f;
            GetWindowDrawList().AddCircleFilled(new float2(start.X + radius, center), radius, ApplyAlpha(TextMutedU32));
            textX += radius * 2f + fontSize * FOOTER_ACCENT_GAP_RATIO;
        }

        SetCursorScreenPos(new float2(textX, layout.FooterPos.Y + (layout.FooterSize.Y - fontSize) * 0.5f));
        TextColored(TextMuted, text);
        PopFont();
    }

    // Size for the next window: scaled by the interface scale on request, and no larger than the
    // main viewport's work area inside the screen-edge margin, as windows are clamped
    public static float2 ConstrainNextWindowToScreen(float2 size, bool scaled)
    {
        if (scaled) size *= S;

        var fitSize = GetMainViewport().WorkSize - new float2(SCREEN_EDGE_MARGIN * 2f);
        if (fitSize.X > 0f && fitSize.Y > 0f)
            size = new float2(MathF.Min(size.X, fitSize.X), MathF.Min(size.Y, fitSize.Y));
        return size;
    }

    // The close button at origin: CLOSE_GLYPH centered in a CloseButtonSizePx square, lit while
    // hovered. Returns true when clicked.
    private static bool DrawCloseButton(float2 origin)
    {
        var size = new float2(CloseButtonSizePx, CloseButtonSizePx);
        var max = origin + size;
        SetCursorScreenPos(origin);
        var clicked = InvisibleButton("##ConsoleClose"u8, size);
        var hovered = IsItemHovered();

        var drawList = GetWindowDrawList();
        if (hovered)
            drawList.AddRectFilled(origin, max, ApplyAlpha(ButtonHoverLightenU32), FrameRoundingPx);

        PushLabelFont();
        var glyphSize = CalcTextSize(CLOSE_GLYPH);
        drawList.AddText(origin + (size - glyphSize) * 0.5f, ApplyAlpha(hovered ? TextPrimaryU32 : TextMutedU32), CLOSE_GLYPH);
        PopFont();
        return clicked;
    }
}
