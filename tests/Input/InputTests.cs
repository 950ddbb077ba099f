using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using DORDEREN;
using Ellatix.GlfwApi;
using Xunit;
using static Tests.X11;

namespace Tests.Input;

/// <summary>
/// The game's input, start options and update check as the start joins them. The running game is
/// its own process under the tests' Xvfb display, as in tests/Start; keys reach its window as X11
/// key events and what they toggle shows in its log.
/// </summary>
[Collection("Start")]
public class InputTests
{
    [Fact]
    public void KeysToggleTheConsoleAndTheEscapeMenu()
    {
        var log = new List<string>();
        using var game = StartGame(log);
        var display = XOpenDisplay(0);
        try
        {
            nint window = 0;
            Assert.True(SpinWait.SpinUntil(() => (window = FindGameWindow(display, game.Id)) != 0 && Logged(log, "loaded system"), TimeSpan.FromMinutes(5)));

            // Shift+` toggles the console, Escape (on its release) opens the escape menu, whose
            // modal then takes the keys itself.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                SendKey(display, window, "grave", SHIFT_MASK);
                return Logged(log, "console opened");
            }, TimeSpan.FromMinutes(1)));
            SendKey(display, window, "Escape", 0);
            Assert.True(SpinWait.SpinUntil(() => Logged(log, "escape menu opened"), TimeSpan.FromSeconds(30)));
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
        }
    }

    /// <summary>
    /// Ctrl+E opens the vehicle editor on a new vehicle, and again leaves it for flight; the game
    /// runs on between and after.
    /// </summary>
    [Fact]
    public void CtrlEEntersAndLeavesTheVehicleEditor()
    {
        var log = new List<string>();
        using var game = StartGame(log);
        var display = XOpenDisplay(0);
        try
        {
            nint window = 0;
            Assert.True(SpinWait.SpinUntil(() => (window = FindGameWindow(display, game.Id)) != 0 && Logged(log, "loaded system"), TimeSpan.FromMinutes(5)));
            Assert.True(SpinWait.SpinUntil(() =>
            {
                SendKey(display, window, "e", CONTROL_MASK);
                return SpinWait.SpinUntil(() => Logged(log, "vehicle editor opened"), TimeSpan.FromSeconds(3));
            }, TimeSpan.FromMinutes(1)));
            Thread.Sleep(2000);
            SendKey(display, window, "e", CONTROL_MASK);
            Assert.True(SpinWait.SpinUntil(() => Logged(log, "vehicle editor closed"), TimeSpan.FromSeconds(30)));
            Thread.Sleep(2000);
            Assert.False(game.HasExited);
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
        }
    }

    /// <summary>
    /// A new game's time stands until `/` sets it going at real speed, and each `.` speeds it up a
    /// step (x2, x5, x10, x100, x1000), so seconds later `time` tells minutes. Meanwhile the default
    /// keys Shift+R, G and Shift+G open the controlled vehicle's resource window and its ground and
    /// target tracks, which the frames draw from then on; and Shift+Ctrl+] selects the HUD layout
    /// after the one in effect: after the built-in default, the saved one (as the startup hook's
    /// "hud" lines tell).
    /// </summary>
    [Fact]
    public void TimeWarpKeysRunTimeAndSpeedItUpWhileTheFlightWindowsDraw()
    {
        var layout = Directory.CreateDirectory(Path.Combine(LayoutSaves.SaveFolderPath, "InputTestLayout")).FullName;
        File.WriteAllText(Path.Combine(layout, "meta.xml"), $"<HudLayoutMetaData Name=\"InputTestLayout\" Version=\"{(string)VersionInfo.Current}\" />");
        File.WriteAllText(Path.Combine(layout, SerializedLayout.LAYOUT_XML), "<Layout Normalized=\"true\" />");
        var log = new List<string>();
        using var game = StartGame(log, act: "hud");
        var display = XOpenDisplay(0);
        try
        {
            nint window = 0;
            Assert.True(SpinWait.SpinUntil(() => (window = FindGameWindow(display, game.Id)) != 0 && Logged(log, "Controlling 'Rocket'"), TimeSpan.FromMinutes(5)));
            Send(display, window, MOTION_NOTIFY, 0, 0, 5000, 5000);
            Assert.True(SpinWait.SpinUntil(() => Logged(log, "layout , game time"), TimeSpan.FromMinutes(1)));
            // A key in the first frames may not be taken: pressed again until the layout changes.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                SendKey(display, window, "bracketright", SHIFT_MASK | CONTROL_MASK);
                return SpinWait.SpinUntil(() => Logged(log, "layout InputTestLayout, game time"), TimeSpan.FromSeconds(15));
            }, TimeSpan.FromMinutes(1)));
            foreach (var (key, state) in new[] { ("r", SHIFT_MASK), ("g", 0u), ("g", SHIFT_MASK), ("slash", 0u), ("period", 0u), ("period", 0u), ("period", 0u), ("period", 0u), ("period", 0u) })
                SendKey(display, window, key, state);

            ToggleConsole(display, window);
            Assert.True(SpinWait.SpinUntil(() => Logged(log, "console opened"), TimeSpan.FromMinutes(1)));
            // How much of x1000 the frames achieve depends on the machine's load, so `time` is asked
            // again until it tells minutes; at x1 a minute of asking stays in seconds.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                TypeInConsole(display, window, "time");
                return SpinWait.SpinUntil(() => { lock (log) return log.Any(line => Regex.IsMatch(line, @"[\d.]+ (minutes|hours) have elapsed")); }, TimeSpan.FromSeconds(5));
            }, TimeSpan.FromMinutes(1)));
            Assert.False(Logged(log, "Unhandled exception"));
            Assert.False(game.HasExited);
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
            Directory.Delete(layout, true);
        }
    }

    /// <summary>
    /// -build-info writes the build's change log from the working folder's git repository: the
    /// commits after the revision given, numbered on from it, as VersionHistory reads them.
    /// </summary>
    [Fact]
    public void BuildInfoWritesTheChangeLogAndExitsZero()
    {
        var repository = Directory.CreateTempSubdirectory().FullName;
        Git(repository, "init", "-q");
        Git(repository, "commit", "-q", "--allow-empty", "-m", "first");
        Git(repository, "commit", "-q", "--allow-empty", "-m", "second\n\nits detail");

        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "DORDEREN.dll"), "-build-info", "Versions", "HEAD~1"]) { WorkingDirectory = repository };
        using var game = Process.Start(start)!;
        Assert.True(game.WaitForExit(TimeSpan.FromMinutes(1)));
        Assert.Equal(0, game.ExitCode);

        var changeLog = JsonSerializer.Deserialize<ChangeLog>(File.ReadAllText(Path.Combine(repository, "Versions", "2025.1.0.1.json")))!;
        Assert.Equal((1, 2), (changeLog.FromRevision, changeLog.ToRevision));
        var commit = Assert.Single(changeLog.Commits);
        Assert.Equal((2, "tester"), (commit.Revision, commit.Author));
        Assert.Equal(["second", "its detail"], commit.Lines);
        Directory.Delete(repository, true);
    }

    /// <summary>The update check asks the server the settings name, and only while it is switched on.</summary>
    [Fact]
    public void TheUpdateCheckAsksTheSettingsServerWhileItIsOn()
    {
        using var server = new HttpListener();
        var port = 50000 + Environment.ProcessId % 10000;
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var asked = server.GetContextAsync().ContinueWith(request =>
        {
            using (var writer = new StreamWriter(request.Result.Response.OutputStream))
                writer.Write("{\"Version\":\"2025.1.0.0\",\"Url\":\"\"}");
            request.Result.Response.Close();
            return request.Result.Request.Url!.AbsolutePath;
        });
        var system = GameSettings.Current.System;
        system.UpdateServer = $"http://127.0.0.1:{port}";

        system.CheckForUpdates = false;
        Assert.False(VersionInfo.AllowUpdateCheck());
        system.CheckForUpdates = true;
        Assert.True(VersionInfo.AllowUpdateCheck());
        VersionInfo.CheckOnLaunch();

        Assert.True(asked.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal("/version", asked.Result);
        Assert.True(SpinWait.SpinUntil(() => VersionInfo.Master is not null, TimeSpan.FromSeconds(30)));
        Assert.Equal("v2025.1.0.0", VersionInfo.Master!.VersionString);
    }

    /// <summary>A version of a later month is newer than the running one, whatever their revisions.</summary>
    [Fact]
    public void AVersionOfALaterMonthIsNewer() =>
        Assert.True(VersionInfo.Parse("2025.2.0.0").CompareTo(VersionInfo.Parse("2025.1.0.1")) > 0);

    /// <summary>The game as its own process, the system loaded at once, its output lines gathered.</summary>
    /// <summary>The game as its own process, its output gathered; with the tests' startup hook doing what "act" names when it is not null.</summary>
    private static Process StartGame(List<string> log, string settings = "", string? act = null)
    {
        Directory.CreateDirectory(Constants.DocumentsFolderPath);
        File.WriteAllText(Path.Combine(Constants.DocumentsFolderPath, "settings.toml"),
            "[display]\nantialiasing = \"MultisampleX4\"\n\n[system]\nselectSystemOnStart = false\ncheckForUpdates = false\ndisplayChangelogOnChange = false\n\n[interface]\nwelcomePopup = false\n" + settings);

        var start = new ProcessStartInfo("dotnet", "DORDEREN.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        if (act is not null)
        {
            start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(StartupHook).Assembly.Location;
            start.Environment["TESTS_ACT"] = act;
        }
        var game = Process.Start(start)!;
        game.OutputDataReceived += (_, line) => { lock (log) log.Add(line.Data ?? ""); };
        game.BeginOutputReadLine();
        return game;
    }

    private static bool Logged(List<string> log, string text)
    {
        lock (log) return log.Any(line => line.Contains(text));
    }

    private static void Git(string repository, params string[] arguments)
    {
        using var git = Process.Start(new ProcessStartInfo("git", ["-c", "user.name=tester", "-c", "user.email=tester@localhost", .. arguments]) { WorkingDirectory = repository })!;
        git.WaitForExit();
        Assert.Equal(0, git.ExitCode);
    }
}
