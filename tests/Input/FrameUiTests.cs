using System.Collections;
using System.Reflection;
using DORDEREN;
using Ellatix.Numerics;
using Xunit;

namespace Tests.Input;

using ImGui = Ellatix.ImGuiApi.ImGui;

/// <summary>
/// Parts of the frame's UI block, drawn frame by frame in an ImGui context of their own (the ImGui
/// stand-in, which keeps windows, items and the mouse but draws nothing), the pointer where a
/// player would hold it.
/// </summary>
[Collection("ImGui")]
public unsafe class FrameUiTests
{
    /// <summary>
    /// The main menu bar is a window of each frame; auto-hidden, it shows only while the pointer is
    /// at the top of the window. Its Version History item opens the change log window.
    /// </summary>
    [Fact]
    public void TheMenuBarShowsAsItsAutoHideSaysAndItsItemOpensTheChangeLog()
    {
        var settings = GameSettings.Current.Interface;
        InContext(() =>
        {
            try
            {
                Assert.Equal(1, Frame(new float2(640, 400), Program.DrawMainMenuBar));
                settings.AutoHideMenuBar = true;
                Assert.Equal(0, Frame(new float2(640, 400), Program.DrawMainMenuBar));
                Assert.Equal(1, Frame(new float2(640, 5), Program.DrawMainMenuBar));
            }
            finally
            {
                settings.AutoHideMenuBar = false;
            }

            var changeLog = Program.MenuBarWindows.Single(window => window.Label == "Version History");
            Assert.False(changeLog.IsOpen());
            changeLog.Toggle();
            Assert.True(VersionHistory.IsOpen);
        });
    }

    /// <summary>
    /// An alert made through TimedAlert.Create is drawn each frame until its time is up, then
    /// dropped; the timed alerts as Alert.DrawAll draws them (its load and fixed alerts read the
    /// controlled vehicle and the camera of a running game).
    /// </summary>
    [Fact]
    public void ATimedAlertIsDrawnUntilItsTimeIsUp()
    {
        var alerts = (IList)typeof(TimedAlert).GetField("All", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var playerTime = typeof(Program).GetField("_playerTime", BindingFlags.NonPublic | BindingFlags.Static)!;
        var start = (double)playerTime.GetValue(null)!;
        InContext(() =>
        {
            try
            {
                TimedAlert.ClearAll();
                TimedAlert.Create("Simulation x10", Color.Yellow, 2.0);
                Frame(default, DrawTimedAlerts);
                Assert.Equal(1, alerts.Count);
                playerTime.SetValue(null, start + 2.5);
                Frame(default, DrawTimedAlerts);
                Assert.Equal(0, alerts.Count);
            }
            finally
            {
                playerTime.SetValue(null, start);
            }
        });
    }

    private static void DrawTimedAlerts()
    {
        var cursorY = 150f;
        TimedAlert.DrawList(ref cursorY, 0.02, ImGui.GetTextLineHeightWithSpacing());
    }

    private static void InContext(Action frames)
    {
        var context = ImGui.CreateContext();
        ImGui.SetCurrentContext(context);
        try
        {
            ImGui.GetIO().Ptr->DisplaySize = new float2(1280, 720);
            frames();
        }
        finally
        {
            ImGui.DestroyContext(context);
        }
    }

    /// <summary>One frame with the pointer at the position given; the windows it drew.</summary>
    private static int Frame(float2 pointer, Action draw)
    {
        ImGui.GetIO().MousePos = pointer;
        ImGui.NewFrame();
        draw();
        ImGui.Render();
        return ImGui.GetIO().Ptr->MetricsActiveWindows;
    }
}
