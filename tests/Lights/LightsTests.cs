using System.Diagnostics;
using DORDEREN;
using Xunit;
using static Tests.X11;

namespace Tests.Lights;

/// <summary>
/// The frame's lights and shadows in the game started as the README starts it (1280×720, 4×
/// multisampled; the shadow maps small, as README suggests for lavapipe), the start vehicle Rocket
/// seen from its side by the settings' onLoad lines, its crew pod to the left. The startup hook
/// (StartupHook) reports from inside the game; what the frames draw is read back from the window.
/// </summary>
[Collection("Start")]
public class LightsTests
{
    /// <summary>
    /// Start: the start is in Earth's shadow and time stopped. L (ToggleLights) turns the crew pod's
    /// lamp on: the tanks below it are drawn brighter, and frame after frame the light system holds
    /// its one light (the lists start empty each frame, not filling up); L again turns it off and
    /// the system holds none.
    /// </summary>
    [Fact]
    public void LTurnsThePodsLampOnAndOffAndTheLightSystemHoldsItOnlyWhileOn()
    {
        using var game = Start("\"camera orbit 1.57 0.3 1.8\"", "lights", out var lines);
        var display = XOpenDisplay(0);
        try
        {
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Contains("tests: ready"); }, TimeSpan.FromMinutes(5)));
            var window = FindGameWindow(display, game.Id);
            var off = Band(display, window);
            Assert.All(Counts(lines, "False", 6), count => Assert.Equal(0, count));

            // The keys reach the game while no window is under the pointer.
            Send(display, window, MOTION_NOTIFY, 0, 0, 640, 600);
            SendKey(display, window, "l", 0);
            Assert.All(Counts(lines, "True", 6), count => Assert.Equal(1, count));
            var on = Band(display, window);
            Assert.InRange(on.Zip(off).Count(pair => Luminance(pair.First) > Luminance(pair.Second) + 40), 500, int.MaxValue);

            SendKey(display, window, "l", 0);
            Assert.All(Counts(lines, "False", 6), count => Assert.Equal(0, count));
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
        }
    }

    /// <summary>
    /// Once time has brought the vehicle into sunlight: the start vehicle's attitude has the Sun
    /// shining along it from the engines' end, so the lower stage's shadow falls on the upper engine
    /// and the upper tank's end. With the vessels' cascade shadows turned off those are lit: the
    /// frame has pixels darker with shadows than without, and none brighter.
    /// </summary>
    [Fact]
    public void APartInTheSunsShadowOfAnotherIsDarkerThanWithShadowsOff()
    {
        using var game = Start("\"camera orbit 1.57 0.3 1.8\", \"simspeed 1000\"", "shadows", out var lines);
        var display = XOpenDisplay(0);
        try
        {
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Contains("tests: sunlit"); }, TimeSpan.FromMinutes(5)));
            var window = FindGameWindow(display, game.Id);
            Thread.Sleep(1000);
            var shadowed = Band(display, window);
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Contains("tests: shadows off"); }, TimeSpan.FromMinutes(1)));
            Thread.Sleep(4000);
            var unshadowed = Band(display, window);

            var pairs = shadowed.Zip(unshadowed).Select(pair => Luminance(pair.First) - Luminance(pair.Second)).ToList();
            Assert.InRange(pairs.Count(difference => difference < -30), 100, int.MaxValue);
            Assert.InRange(pairs.Count(difference => difference > 30), 0, 10);
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
        }
    }

    /// <summary>
    /// The light counts of the next frames whose vehicle lights are on (or off) as "on" says, the
    /// first two skipped (the toggle's own frames), waiting for them as they come.
    /// </summary>
    private static List<int> Counts(List<string> lines, string on, int count)
    {
        int start;
        lock (lines) start = lines.Count;
        List<int> counts = [];
        Assert.True(SpinWait.SpinUntil(() =>
        {
            lock (lines)
                counts = [.. lines.Skip(start).Where(line => line.StartsWith("tests: lights ") && line.EndsWith($"on {on}"))
                    .Skip(2).Take(count).Select(line => int.Parse(line.Split(' ')[2]))];
            return counts.Count == count;
        }, TimeSpan.FromMinutes(2)));
        return counts;
    }

    /// <summary>The band of the window the vehicle lies across, clear of the HUD's canvases at the sides.</summary>
    private static uint[] Band(nint display, nint window)
    {
        const int left = 280, top = 300, width = 720, height = 120;
        var image = XGetImage(display, window, left, top, width, height, ~0UL, 2);
        var pixels = new uint[width * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                pixels[y * width + x] = (uint)XGetPixel(image, x, y) & 0xFFFFFF;
        XDestroyImage(image);
        return pixels;
    }

    private static int Luminance(uint pixel) => ((int)(pixel >> 16 & 255) + (int)(pixel >> 8 & 255) + (int)(pixel & 255)) / 3;

    /// <summary>
    /// The game as its own process at 1280×720, 4× multisampled, the cascaded and terrain shadow
    /// maps 1024 texels wide; time stopped until the onLoad lines given run; its output gathered;
    /// this assembly as its startup hook doing what "act" names.
    /// </summary>
    private static Process Start(string onLoad, string act, out List<string> lines)
    {
        Directory.CreateDirectory(Constants.DocumentsFolderPath);
        File.WriteAllText(Path.Combine(Constants.DocumentsFolderPath, "settings.toml"),
            "[graphics]\ncascadedShadowMapSize = 1024\nterrainShadowMapSize = 1024\n\n" +
            "[display]\nwidth = 1280\nheight = 720\nposX = 0\nposY = 0\nmode = \"Windowed\"\nantialiasing = \"MultisampleX4\"\n\n" +
            "[system]\nselectSystemOnStart = false\ncheckForUpdates = false\ndisplayChangelogOnChange = false\n\n[interface]\nwelcomePopup = false\n\n" +
            $"[console]\nonLoad = [ {onLoad} ]\n");
        var info = new ProcessStartInfo("dotnet", "DORDEREN.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        info.Environment["DOTNET_STARTUP_HOOKS"] = typeof(StartupHook).Assembly.Location;
        info.Environment["TESTS_ACT"] = act;
        var gathered = lines = [];
        var game = Process.Start(info)!;
        game.OutputDataReceived += (_, line) => { lock (gathered) gathered.Add(line.Data ?? ""); };
        game.BeginOutputReadLine();
        return game;
    }
}
