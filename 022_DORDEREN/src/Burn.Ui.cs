using System;
using Ellatix.ImGuiApi;

namespace DORDEREN;

public partial class Burn
{
    private const float DELETE_PILL_RADIUS = 8f;
    private static readonly float2 DELETE_PILL_OFFSET = new(24f, -24f);

    /// <summary>
    /// A small round delete button up and right of the active burn's node. Clicking it queues the
    /// burn's deletion; reports whether the cursor is over it.
    /// </summary>
    private bool DrawDeletePill(FlightComputer flightComputer, Viewport inViewport, float2 mousePosition)
    {
        if (!IsGizmoActive || !TryGetNodeScreenPosition(inViewport, out var node))
            return false;

        var center = node + DELETE_PILL_OFFSET;
        var hovered = float2.Distance(mousePosition, center) <= DELETE_PILL_RADIUS;
        var drawList = ImGuiHelper.GetOverlayDrawList(inViewport);
        var screenCenter = inViewport.Position + center;
        drawList.AddCircleFilled(screenCenter, DELETE_PILL_RADIUS, hovered ? Color.Red.AsByte4 : Color.Gray.AsByte4);
        var arm = new float2(DELETE_PILL_RADIUS * 0.45f);
        var crossArm = new float2(arm.X, -arm.Y);
        drawList.AddLine(screenCenter - arm, screenCenter + arm, Color.White.AsByte4, 2f);
        drawList.AddLine(screenCenter - crossArm, screenCenter + crossArm, Color.White.AsByte4, 2f);

        if (hovered && ImGui.IsMouseClicked(ImGuiMouseButton.Left))
            InputEvents.BurnUpdateBuffer.Add(new InputEvents.BurnUpdateData { Burn = this, FlightComputer = flightComputer, DeleteBurn = true });
        return hovered;
    }

    /// <summary>
    /// The burn's time, how long until it and its Δv in total and per velocity-local axis.
    /// </summary>
    private void DrawBurnInfo(FlightComputer flightComputer)
    {
        Span<char> span = stackalloc char[128];
        ImGuiHelper.DrawTextWidget("Burn Time", TimeSpanReference.ToNearest(Time, span));
        ImGuiHelper.DrawTextWidget("Time Until", TimeSpanReference.ToNearest(Time.Seconds() - Universe.GetElapsedSeconds(), span));
        ImGuiHelper.DrawTextWidget("Delta-V", DistanceReference.ToNearestPerSecond(DeltaVVlf.Length(), span));
        ImGuiHelper.DrawTextWidget("Prograde", DistanceReference.ToNearestPerSecond(DeltaVVlf.X, span));
        ImGuiHelper.DrawTextWidget("Normal", DistanceReference.ToNearestPerSecond(DeltaVVlf.Y, span));
        ImGuiHelper.DrawTextWidget("Outward", DistanceReference.ToNearestPerSecond(DeltaVVlf.Z, span));
    }
}
