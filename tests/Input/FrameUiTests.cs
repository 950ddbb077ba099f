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
