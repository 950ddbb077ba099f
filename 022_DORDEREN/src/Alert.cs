/*
 * Draws overlay alert text centred across the main viewport, starting 150 units down. DrawAll
 * hands one cursorY by ref to the load, fixed and timed alert lists in that order, so wherever one
 * list leaves the cursor is where the next begins. DrawCenteredAlertText draws each line as a
 * faded black shadow followed by the coloured text.
 */
using System;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
namespace DORDEREN;

/// <summary>
/// Some text displayed horizontally centered on the screen, overlaying everything.
/// </summary>
public abstract class Alert
{
    protected Alert()
    {
    }

    public abstract bool Draw(float cursorY, double dt);

    public static void DrawAll(double dt)
    {
        ConsoleStyle.EnsureInitialized();
        float cursorY = ALERT_START_Y;
        // The line spacing passed to every list is 1.25 times ImGui's text line height with
        // spacing.
        float lineHeight = ImGui.GetTextLineHeightWithSpacing() * 1.25f;

        LoadAlert.DrawList(ref cursorY, dt, lineHeight);
        FixedAlert.DrawList(ref cursorY, dt, lineHeight);
        TimedAlert.DrawList(ref cursorY, dt, lineHeight);
    }

    /// <summary>
    /// Keeps the low 24 colour bits and replaces the top byte with the clamped alpha scaled to
    /// 0–255, truncating; alpha 0.5 gives 127, or 0x7F.
    /// </summary>
    private static uint WithAlpha(uint colorRgb, float alpha)
    {
        uint alphaByte = (uint)(Math.Clamp(alpha, 0f, 1f) * 255f);
        return (colorRgb & 0x00FFFFFF) | (alphaByte << 24);
    }

    protected static void DrawCenteredAlertText(float cursorY, ReadOnlySpan<char> text, uint colorRgb, float fadeAlpha)
    {
        ImGuiViewportPtr viewport = ImGui.GetMainViewport();
        ImDrawListPtr drawList = ImGui.GetForegroundDrawList();
        // The font is pushed before CalcTextSize so the text is measured in the same font it is
        // drawn with.
        ConsoleStyle.PushValueFont();
        float width = ImGui.CalcTextSize(text).X;
        // The x position centres the text: a 1920-wide viewport and 400-wide text give viewport
        // left + 760.
        var position = new float2(viewport.Pos.X + (viewport.Size.X - width) * 0.5f, viewport.Pos.Y + cursorY);
        uint shadowColor = ConsoleStyle.ApplyAlpha(WithAlpha(SHADOW_RGB, fadeAlpha * SHADOW_ALPHA));
        uint textColor = ConsoleStyle.ApplyAlpha(WithAlpha(colorRgb, fadeAlpha));
        // The shadow goes first, one unit down and right, so the text is drawn over it; its alpha
        // is 0.6 times the fade.
        drawList.AddText(position + new float2(SHADOW_OFFSET, SHADOW_OFFSET), shadowColor, text);
        drawList.AddText(position, textColor, text);
        ConsoleStyle.PopFont();
    }
    
    private const float ALERT_START_Y = 150f;

    private const float SHADOW_OFFSET = 1f;

    private const float SHADOW_ALPHA = 0.6f;

    private const uint SHADOW_RGB = 0u;
}
