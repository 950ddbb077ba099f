/*
 * Draws a vehicle's staging sequence list inside a gauge canvas, followed by a total delta-v
 * footer. The content area is the canvas minus a header band, a bottom band and two side margins,
 * each a fraction of the canvas size. The list sits in a scrolling child window sized to leave
 * room for the footer. The footer is drawn just below that child. Nothing is drawn with no
 * controlled vehicle or with a KittenEva.
 */
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN {
  public static class ResourceGroups {
    private const float HEADER_FRACTION = 0.12f;
    private const float BOTTOM_FRACTION = 0.06f;
    private const float SIDE_FRACTION = 0.038f;

    public static void DrawHostedSequence(GaugeCanvas canvas, float2 canvasMinPixels, float2 canvasSizePixels)
    {
      Vehicle vehicle = Program.ControlledVehicle;
      if (vehicle is null || vehicle is KittenEva) return;
      SequenceList seq = vehicle.Parts.SequenceList;

      // For a 1000 by 500 canvas, this gives a 60 px header, a 30 px bottom band and 38 px side
      // margins, leaving 924 px of width.
      float headerHeightPx = canvasSizePixels.Y * HEADER_FRACTION;
      float bottomHeightPx = canvasSizePixels.Y * BOTTOM_FRACTION;
      float sideWidthsPx = canvasSizePixels.X * SIDE_FRACTION;

      float deltaVFooterHeightPx = ConsoleStyle.FrameHeightPx;

      float usefulContentMinX = canvasMinPixels.X + sideWidthsPx;
      float usefulContentWidth = System.MathF.Max(1f, canvasSizePixels.X - 2f * sideWidthsPx);
      float usefulContentMinY = canvasMinPixels.Y + headerHeightPx;
      float usefulContentBottomY = canvasMinPixels.Y + canvasSizePixels.Y - bottomHeightPx;

      // The footer height is taken out of the scroll area so the footer fits above the bottom
      // band; the floor of 1 keeps the child window from collapsing to zero height.
      float scrollHeight = System.MathF.Max(1f, usefulContentBottomY - usefulContentMinY - deltaVFooterHeightPx);

      var f = new float2(usefulContentMinX, usefulContentMinY);
      ImGui.SetCursorScreenPos(ref f);
      var s = float2.Zero;
      ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, ref s);
      float2? sz = new float2(usefulContentWidth, scrollHeight);
      if (ImGui.BeginChild("###seqscroll"u8, ref sz, ImGuiChildFlags.None, ImGuiWindowFlags.NoScrollbar))
      {
        // The request is read before drawing, but the scroll is applied after the content, so the
        // maximum scroll includes rows added this frame.
        bool scrollToBottom = seq.ConsumeScrollToBottomRequest();
        var ctx = new StagingDrawContext(vehicle, 1f);
        seq.DrawSequenceContent(in ctx);
        if (scrollToBottom) ImGui.SetScrollY(ImGui.GetScrollMaxY());
      }

      // EndChild and PopStyleVar run whether or not BeginChild returned true, which keeps ImGui's
      // begin and end calls and its style stack balanced.
      ImGui.EndChild();
      ImGui.PopStyleVar();

      seq.DrawTotalDeltaVFooter(
          new float2(usefulContentMinX, usefulContentMinY + scrollHeight),
          new float2(usefulContentWidth, deltaVFooterHeightPx),
          1f);
    }
    public static bool IsOpen => Program.SequenceCanvas?.Enabled ?? false;

    public static void Toggle() => Program.SequenceCanvas?.ToggleEnabled();
  }
}
