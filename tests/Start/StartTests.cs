using System.Diagnostics;
using DORDEREN;
using Xunit;
using static Tests.X11;

namespace Tests.Start;

/// <summary>GLFW is process-wide: the start's window is the only one while it runs.</summary>
[CollectionDefinition("Start", DisableParallelization = true)]
public class StartCollection;

/// <summary>
/// The start as the README runs it: the game's program under the tests' Xvfb display on lavapipe,
/// from the test's output folder (the Content folder beside it; settings and logs under
/// "My Games" there when no Documents folder exists). It runs as a process of its own, as the
/// Core mod's tests load the same mod into this one; its window is read and closed through X11.
/// </summary>
[Collection("Start")]
public class StartTests
{
    /// <summary>
    /// Settings that skip the start popup, as a player's do once they untick it, with the 4×
    /// multisampling lavapipe offers, and the camera following the home planet once loaded: the
    /// start loads, starts the last played system and renders the planet over the cleared sky at
    /// the window's centre until the window is closed, then quits with 0.
    /// </summary>
    [Fact]
    public void StartRendersTheHomePlanetAndQuitsWhenItsWindowCloses()
    {
        Directory.CreateDirectory(Constants.DocumentsFolderPath);
        File.WriteAllText(Path.Combine(Constants.DocumentsFolderPath, "settings.toml"),
            "[display]\nantialiasing = \"MultisampleX4\"\n\n[system]\nselectSystemOnStart = false\ndisplayChangelogOnChange = false\n\n[interface]\nwelcomePopup = false\n\n" +
            "[console]\nonLoad = [ \"follow Earth\" ]\n");

        using var game = Process.Start(new ProcessStartInfo("dotnet", "DORDEREN.dll") { WorkingDirectory = AppContext.BaseDirectory })!;
        var display = XOpenDisplay(0);
        try
        {
            nint window = 0;
            var planetRendered = SpinWait.SpinUntil(() => (window = FindGameWindow(display, game.Id)) != 0 && CentreLit(display, window), TimeSpan.FromMinutes(5));
            Assert.True(planetRendered);

            var protocols = XInternAtom(display, "WM_PROTOCOLS", false);
            var close = new XClientMessageEvent { Type = 33, Window = window, MessageType = protocols, Format = 32, Data0 = XInternAtom(display, "WM_DELETE_WINDOW", false) };
            XSendEvent(display, window, false, 0, ref close);
            XFlush(display);

            Assert.True(game.WaitForExit(TimeSpan.FromMinutes(1)));
            Assert.Equal(0, game.ExitCode);
        }
        finally
        {
            XCloseDisplay(display);
            if (!game.HasExited) game.Kill();
        }
    }
}
