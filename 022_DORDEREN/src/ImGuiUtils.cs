/*
 * Two small ImGui helpers: one moves keyboard focus onto the widget just submitted, and the other
 * draws text over a one-pixel black shadow.
 */
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Numerics;

namespace DORDEREN;

public static class ImGuiUtils
{
    public static void SetLastFocusOnAppearing(bool force = false)
    {
        // Unless forced, focus moves only when the last item is hovered, or when an item has
        // focus, none is active and the left button wasn't clicked this frame.
        if (!force &&
            !ImGuiDorderenEx.IsItemHovered() &&
            !(ImGui.IsAnyItemFocused() && !ImGui.IsAnyItemActive() &&
              !ImGui.IsMouseClicked(ImGuiMouseButton.Left)))
            return;

        ImGui.SetKeyboardFocusHere(-1);
    }

    public static void TextShadow(string text, uint color)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // The shadow goes at pos minus (-1,-1), which is pos plus (1,1), so it sits one pixel
        // right and down from the colored text drawn second at pos.
        var pos = ImGui.GetCursorPos();

        // draw shadow 
        ImGui.SetCursorPos(pos - new float2(-1, -1));
        ImGui.PushStyleColor(ImGuiCol.Text, Color.Black.AsFloat4);
        ImGui.Text(text);
        ImGui.PopStyleColor();

        ImGui.SetCursorPos(pos);
        ImGui.PushStyleColor(ImGuiCol.Text, (ImColor8)color);
        ImGui.Text(text);
        ImGui.PopStyleColor();
    }
}
