/*
 * Tests ImPlot through the Ellatix bindings, each plot test going through one helper that runs
 * frames of a single window holding a single plot. After each frame the helper moves the mouse to
 * the plot's centre, so on the last frame the plot-space mouse position and hover state reflect
 * that centre. The tests then check that position against fixed axis limits and against
 * auto-fitted histogram axes. A last test converts a Unix time to a GMT DateTime and back.
 */
using Ellatix.ImGuiApi;
using Ellatix.ImPlotApi;
using Ellatix.Numerics;
using Xunit;

namespace Tests.ImGui;

using ImGui = Ellatix.ImGuiApi.ImGui;

[Collection("ImGui")]
public class ImPlotTests
{
    // Runs frames of one window holding one plot; the mouse, once the plot is laid out, sits at its
    // centre.
    private static void Frames(int count, Action plotContent, Action<double2, bool> inPlot)
    {
        var imgui = ImGui.CreateContext();
        ImGui.SetCurrentContext(imgui);
        var implot = ImPlot.CreateContext();
        ImPlot.SetCurrentContext(implot);
        try
        {
            // The mouse starts off-screen, so the first frame cannot hover the plot; count must be
            // at least 2 for inPlot to see the centre.
            ImGui.GetIO().MousePos = new float2(-1, -1);
            float2 centre = default;
            for (var frame = 0; frame < count; frame++)
            {
                unsafe { ImGui.GetIO().Ptr->DisplaySize = new float2(800, 600); }
                ImGui.NewFrame();
                ImGui.SetNextWindowPos(new float2(0, 0));
                ImGui.SetNextWindowSize(new float2(500, 400));
                ImGui.Begin("Profiler");
                // A width of -1 makes the plot take the window's whole width.
                Assert.True(ImPlot.BeginPlot("##history"u8, new float2(-1, 200), ImPlotFlags.NoTitle));
                plotContent();
                if (frame == count - 1)
                    inPlot(ImPlot.GetPlotMousePos(), ImPlot.IsPlotHovered());
                ImPlot.EndPlot();
                // After EndPlot the last item is the plot, so its rect gives the centre for the
                // next frame.
                centre = (ImGui.GetItemRectMin() + ImGui.GetItemRectMax()) * 0.5f;
                ImGui.End();
                ImGui.Render();
                // Read by the next frame's NewFrame, not by this one.
                ImGui.GetIO().MousePos = centre;
            }
        }
        finally
        {
            ImPlot.DestroyContext(implot);
            ImGui.DestroyContext(imgui);
        }
    }

    [Fact]
    public void APlotMapsTheMouseIntoItsAxisLimits()
    {
        Frames(2, () =>
        {
            ImPlot.SetupAxes(default, "ms"u8, ImPlotAxisFlags.NoGridLines, ImPlotAxisFlags.None);
            ImPlot.SetupAxisLimits(ImAxis.X1, 0, 10, ImPlotCond.Always);
            ImPlot.SetupAxisLimits(ImAxis.Y1, 0, 100, ImPlotCond.Always);
            ImPlot.SetupFinish();
            ImPlot.SetNextLineStyle(new float4(1, 0, 0, 1), lineWeight: 2f);
            ImPlot.PlotLine("Frame"u8, (ReadOnlySpan<double>)[0, 5, 10], (ReadOnlySpan<double>)[20, 40, 60]);
        }, (mouse, hovered) =>
        {
            Assert.True(hovered);
            // The centre maps to the middle of each range: (0 + 10) / 2 = 5 and (0 + 100) / 2 =
            // 50.
            Assert.Equal(5, mouse.X, 3);
            Assert.Equal(50, mouse.Y, 3);
        });
    }

    [Fact]
    public void AutoFitAxesTakeTheHistogramsBinsAndLargestCount()
    {
        var largest = 0.0;
        Frames(2, () =>
        {
            ImPlot.SetupAxes("ms"u8, "frames"u8, ImPlotAxisFlags.AutoFit, ImPlotAxisFlags.AutoFit);
            ImPlot.SetupFinish();
            // Sturges gives ceil(log2(10) + 1) = 5 bins over 1..4: the four 4s share the last one.
            largest = ImPlot.PlotHistogram("Frames"u8, (ReadOnlySpan<double>)[1, 2, 2, 3, 3, 3, 4, 4, 4, 4]);
        }, (mouse, _) =>
        {
            // The fitted X axis spans the values 1 to 4, middle 2.5; the Y axis spans counts 0 to
            // 4, middle 2.
            Assert.Equal(2.5, mouse.X, 3);
            Assert.Equal(2, mouse.Y, 3);
        });
        // PlotHistogram returns the largest bin count, here the four 4s.
        Assert.Equal(4, largest);
    }

    [Fact]
    public unsafe void GmtTimeBreaksDownIntoADateTimeAndBack()
    {
        var when = new DateTime(2024, 3, 5, 6, 7, 8, DateTimeKind.Utc);
        // S holds seconds since the Unix epoch.
        var t = new Ellatix.ImPlotApi.Internal.ImPlotTime { S = new DateTimeOffset(when).ToUnixTimeSeconds() };
        DateTime broken;
        ImPlot.Internal.GetGmtTime(t, &broken);
        Assert.Equal(when, broken);
        Assert.Equal(t.S, ImPlot.Internal.MkGmtTime(&when).S);
    }
}
