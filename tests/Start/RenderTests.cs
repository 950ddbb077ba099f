using System.Diagnostics;
using DORDEREN;
using Xunit;
using static Tests.X11;

namespace Tests.Start;

/// <summary>
/// What the started game's frames draw, read back from its window as tests/Start reads it: the
/// game as its own process, the settings' onLoad lines run once the Default system is up, and
/// where a window the ImGui stand-in does not draw would be used, this assembly as the process's
/// startup hook (StartupHook) doing it.
/// </summary>
[Collection("Start")]
public class RenderTests
{
    /// <summary>
    /// Followed, the Sun is within SunRenderer's range and draws its sphere; looked at from far
    /// away, it is the distant celestials' disc. Either way the window's centre is the Sun's light.
    /// </summary>
    [Theory]
    [InlineData("\"follow Sun\"")]
    [InlineData("\"camera Free\", \"lookat Sun\"")]
    public void TheSunIsDrawnWhereTheCameraLooksAtIt(string onLoad)
    {
        using var game = Start(onLoad, null, out _);
        var display = XOpenDisplay(0);
        try
        {
            Assert.True(SpinWait.SpinUntil(() => Centre(display, game, 3).All(pixel => Channels(pixel).All(channel => channel > 200)), TimeSpan.FromMinutes(5)));
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
        }
    }

    /// <summary>
    /// With the physics debug window's overlays ticked, the frames draw the start vehicle's
    /// bounding box in yellow lines through the gizmo renderer and the game runs on.
    /// </summary>
    [Fact]
    public void ThePhysicsDebugOverlayDrawsTheBoxAroundTheStartVehicle()
    {
        using var game = Start("", "physicsdebug", out var lines);
        var display = XOpenDisplay(0);
        try
        {
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Any(line => line.StartsWith("tests: done")); }, TimeSpan.FromMinutes(5)));
            Thread.Sleep(5000);

            // The lines are Color.Yellow over the grey planet, blended at their edges: blue well
            // below red and green.
            var yellow = Centre(display, game, 600).Count(pixel => Channels(pixel) is [var r, var g, var b] && r > 150 && g > 150 && r - b > 40);
            Assert.InRange(yellow, 100, int.MaxValue);
            Assert.False(game.HasExited);
            lock (lines) Assert.DoesNotContain(lines, line => line.Contains("Unhandled exception"));
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
        }
    }

    /// <summary>
    /// The anti-aliasing changed five times in a row after some frames at 4×, off, on and off again,
    /// the renderer rebuilt after each: the game runs on, its frames after the rebuilds as fast as
    /// before them, the start vehicle's part is still drawn at the window's centre as before; and the
    /// profiler capture the game runs from its environment writes the GPU's frame timings once it
    /// has recorded them.
    /// </summary>
    [Fact]
    public void AfterAnAntiAliasingChangeThePartIsStillDrawnAndTheGpuProfilerTimesFrames()
    {
        var dump = Path.Combine(Path.GetTempPath(), $"dorderen-capture-{Environment.ProcessId}", "dump.csv");
        using var game = Start("", "antialiasing", out var lines, new()
        {
            ["DORDEREN_PROFILE_CAPTURE"] = "capture",
            ["DORDEREN_PROFILE_CAPTURE_GPU"] = "1",
            ["DORDEREN_PROFILE_CAPTURE_WARMUP"] = "300",
            ["DORDEREN_PROFILE_CAPTURE_OUT"] = dump,
        });
        var display = XOpenDisplay(0);
        try
        {
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Contains("tests: ready"); }, TimeSpan.FromMinutes(5)));
            Thread.Sleep(1000);
            var before = Centre(display, game, 9);
            Assert.All(before, pixel => Assert.NotEqual(0u, pixel));
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Any(line => line.StartsWith("tests: done")); }, TimeSpan.FromMinutes(5)));
            Thread.Sleep(3000);

            var after = Centre(display, game, 9);
            Assert.Equal(before, after);
            // The frames after the rebuilds take about as long as those before them: the middle of
            // the five timings within twice the one before the first change.
            double[] times;
            lock (lines) times = lines.Where(line => line.Contains("ten frames in")).Select(line => double.Parse(line.Split(' ')[^2])).ToArray();
            Assert.Equal(6, times.Length);
            Assert.InRange(times[1..].Order().ElementAt(2), 0, 2 * times[0]);

            Assert.True(game.WaitForExit(TimeSpan.FromMinutes(10)));
            Assert.Equal(0, game.ExitCode);
            var gpuFrames = File.ReadLines(Path.ChangeExtension(dump, null) + "_gpu.csv").Skip(1)
                .Select(line => line.Split(',')).Where(row => row[4] == "GPU").ToList();
            Assert.NotEmpty(gpuFrames);
            Assert.All(gpuFrames, row => Assert.InRange(double.Parse(row[6]), 0.001, 10_000_000));
        }
        finally
        {
            XCloseDisplay(display);
            if (!game.HasExited) game.Kill();
            if (Directory.Exists(Path.GetDirectoryName(dump))) Directory.Delete(Path.GetDirectoryName(dump)!, true);
        }
    }

    /// <summary>
    /// The game started as the README starts it, 4× multisampled, on the system with the start
    /// vehicle, the onLoad lines given; its output lines gathered; the startup hook doing what
    /// "act" names when it is not null.
    /// </summary>
    private static Process Start(string onLoad, string? act, out List<string> lines, Dictionary<string, string>? environment = null)
    {
        Directory.CreateDirectory(Constants.DocumentsFolderPath);
        File.WriteAllText(Path.Combine(Constants.DocumentsFolderPath, "settings.toml"),
            "[display]\nantialiasing = \"MultisampleX4\"\n\n[system]\nselectSystemOnStart = false\ndisplayChangelogOnChange = false\n\n[interface]\nwelcomePopup = false\n\n" +
            $"[console]\nonLoad = [ {onLoad} ]\n");
        var info = new ProcessStartInfo("dotnet", "DORDEREN.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        if (act is not null)
        {
            info.Environment["DOTNET_STARTUP_HOOKS"] = typeof(StartupHook).Assembly.Location;
            info.Environment["TESTS_ACT"] = act;
        }
        foreach (var (name, value) in environment ?? []) info.Environment[name] = value;

        var gathered = lines = [];
        var game = Process.Start(info)!;
        game.OutputDataReceived += (_, line) => { lock (gathered) gathered.Add(line.Data ?? ""); };
        game.BeginOutputReadLine();
        return game;
    }

    /// <summary>The size×size pixels at the centre of the game's viewable window, or none yet.</summary>
    private static uint[] Centre(nint display, Process game, int size)
    {
        var window = FindGameWindow(display, game.Id);
        // Only a viewable window can be read; IsViewable is 2.
        if (window == 0 || XGetWindowAttributes(display, window, out var attributes) == 0 || attributes.MapState != 2) return [];
        var image = XGetImage(display, window, attributes.Width / 2 - size / 2, attributes.Height / 2 - size / 2, size, size, ~0UL, 2);
        if (image == 0) return [];
        var pixels = new uint[size * size];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
                pixels[y * size + x] = (uint)XGetPixel(image, x, y) & 0xFFFFFF;
        XDestroyImage(image);
        return pixels;
    }

    private static int[] Channels(uint pixel) => [(int)(pixel >> 16) & 255, (int)(pixel >> 8) & 255, (int)pixel & 255];
}
