using System.Diagnostics;
using System.Text.RegularExpressions;
using DORDEREN;
using Xunit;
using static Tests.X11;

namespace Tests.Transfer;

/// <summary>
/// The transfer planner as a player uses it, in the game run as tests/Universe runs it (its own
/// process under the tests' Xvfb display, time at real speed, keys and clicks through X11), with
/// this assembly's StartupHook printing the planner's state (TESTS_ACT "planner"). The planner's
/// window stands at the right of the game's window, 440 pixels in from its edge and 50 down, its
/// footer (CALCULATE, then MAKE BURN) at its bottom, as tall as the window leaves.
/// </summary>
[Collection("Start")]
public class TransferTests
{
    /// <summary>
    /// The start vehicle burns and stages, its upper stage burning on for fifty seconds of game time
    /// away from the lower one (orbits far apart keep the search short: the pork chop's workers give
    /// up after three minutes, which close orbits on a loaded machine can take); P opens the planner
    /// from the controlled vehicle, the lower stage Rocket_1 is chosen as the destination and
    /// CALCULATE fills the pork chop, selecting its best cell; a click on another cell selects that
    /// cell's transfer, MAKE BURN puts its burn in the vehicle's plan, and P closes the planner.
    /// </summary>
    [ManyCoresFact]
    public void ThePlannerComputesAPorkChopForTheStagedStartVehicleAndACellGivesATransferBurn()
    {
        Directory.CreateDirectory(Constants.DocumentsFolderPath);
        File.WriteAllText(Path.Combine(Constants.DocumentsFolderPath, "settings.toml"),
            // The costly passes off: on lavapipe they take the cores the pork chop's workers need.
            "[display]\nantialiasing = \"Disabled\"\n\n" + TestSettings.CheapGraphics +
            "[interface]\nwelcomePopup = false\n\n" +
            "[system]\nselectSystemOnStart = false\ndisplayChangelogOnChange = false\n\n[console]\nonLoad = [ \"simspeed 1\" ]\n");
        var lines = new List<string>();
        var start = new ProcessStartInfo("dotnet", "DORDEREN.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(TransferTests).Assembly.Location;
        start.Environment["TESTS_ACT"] = "planner";
        using var game = Process.Start(start)!;
        game.OutputDataReceived += (_, line) => { lock (lines) lines.Add(line.Data ?? ""); };
        game.BeginOutputReadLine();
        string Latest() { lock (lines) return lines.LastOrDefault(line => line.StartsWith("planner: ")) ?? ""; }
        bool Shows(string text, TimeSpan timeout) => SpinWait.SpinUntil(() => Latest().Contains(text) || game.HasExited, timeout) && !game.HasExited;
        var display = XOpenDisplay(0);
        try
        {
            Assert.True(Shows("shown False", TimeSpan.FromMinutes(5)));
            Thread.Sleep(3000);
            var window = FindGameWindow(display, game.Id);
            XGetWindowAttributes(display, window, out var attributes);
            var left = attributes.Width - 440;
            var footer = 50 + Math.Min(1050, attributes.Height - 100) - 25;

            Send(display, window, MOTION_NOTIFY, 0, 0, 5000, 5000);
            SendKey(display, window, "z", 0);
            Send(display, window, KEY_PRESS, Keycode(display, "Shift_L"), 0);
            Thread.Sleep(3000);
            Send(display, window, KEY_RELEASE, Keycode(display, "Shift_L"), SHIFT_MASK);
            SendKey(display, window, "space", 0);
            // Fifty seconds of the game's time, however slow its frames: longer, and the burn
            // lowers the periapsis into the ground, where no later departure can be planned.
            Assert.True(SpinWait.SpinUntil(() => int.Parse(Regex.Match(Latest(), @"time (\d+) s").Groups[1].Value) >= 50 || game.HasExited,
                TimeSpan.FromMinutes(5)), Latest());
            SendKey(display, window, "x", 0);

            SendKey(display, window, "p", 0);
            Assert.True(Shows("shown True", TimeSpan.FromMinutes(1)));
            Click(display, window, left + 287, 143);
            Click(display, window, left + 233, 174);
            Click(display, window, left + 71, footer);
            Assert.True(Shows("calculating True", TimeSpan.FromMinutes(1)), Latest());
            Assert.True(Shows("calculating False", TimeSpan.FromMinutes(5)), Latest());
            Assert.True(Latest().Contains("calculated True"), $"the pork chop was not done in the workers' three minutes: {Latest()}");
            var best = Regex.Match(Latest(), @"selected ([\d.]+ m/s at \d+ s)").Groups[1].Value;
            Assert.NotEmpty(best);

            Click(display, window, left + 160, 400);
            Assert.True(SpinWait.SpinUntil(() => Regex.Match(Latest(), @"selected ([\d.]+ m/s at \d+ s)") is { Success: true } selected && selected.Groups[1].Value != best,
                TimeSpan.FromMinutes(1)), Latest());
            Click(display, window, left + 206, footer);
            Assert.True(Shows("burns 1", TimeSpan.FromMinutes(1)), Latest());

            Send(display, window, MOTION_NOTIFY, 0, 0, 5000, 5000);
            SendKey(display, window, "p", 0);
            Assert.True(Shows("shown False", TimeSpan.FromMinutes(1)), Latest());
            lock (lines) Assert.DoesNotContain(lines, line => line.Contains("Unhandled exception"));
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
        }
    }

    /// <summary>
    /// A test that runs on twelve cores or more: the pork chop's cells (closest approaches searched
    /// over each patch, about 5 ms a cell) take the three minutes' work of several cores, and with
    /// the game's frames beside them on fewer the workers gave up before the grid was full. On
    /// eight, lavapipe's threads drawing the frames, they gave up in five runs of six, the planner's
    /// progress at 83 to 91 %, when the two stages' periods came out a few seconds apart; dealing the rows
    /// out in turn, or drawing on the game's thread alone (LP_NUM_THREADS=0), did not save them.
    /// </summary>
    private sealed class ManyCoresFactAttribute : FactAttribute
    {
        public ManyCoresFactAttribute()
        {
            if (Environment.ProcessorCount < 12)
                Skip = $"the pork chop needs twelve cores in its three minutes; this machine has {Environment.ProcessorCount}";
        }
    }

    private static void Click(nint display, nint window, int x, int y)
    {
        Send(display, window, MOTION_NOTIFY, 0, 0, x, y);
        Send(display, window, BUTTON_PRESS, 1, 0, x, y);
        Send(display, window, BUTTON_RELEASE, 1, BUTTON1_MASK, x, y);
    }
}
