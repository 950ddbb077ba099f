using System.Diagnostics;
using System.Text.RegularExpressions;
using DORDEREN;
using Xunit;
using static Tests.X11;

namespace Tests.Sky;

/// <summary>
/// The sky and the post effects in the game started as the README starts it (4× multisampled, the
/// Default system, the start vehicle Rocket on its 400 km orbit round Earth, its AtmosphericBody),
/// the settings' onLoad lines run once the system is up, this assembly as the startup hook
/// (StartupHook) turning the graphics settings the frames read, commands typed in the console,
/// and the window's pixels read back through X11.
/// </summary>
[Collection("Start")]
public class SkyTests
{
    /// <summary>
    /// Looking along the start orbit's horizon once time (x1000, as fast as the frames let it) has
    /// brought the vehicle over the day side: the air over Earth's limb glows blue with the Atmosphere setting on and not with
    /// it off; renderclouds Earth takes the cloud layer's white off the planet and puts it back.
    /// </summary>
    [Fact]
    public void FromTheStartOrbitTheLimbGlowsWithTheAtmosphereAndRenderCloudsTogglesTheClouds()
    {
        using var game = Start("\"camera Orbit 0 75 2.3\", \"simspeed 1000\"", "daylight", out var lines);
        var display = XOpenDisplay(0);
        try
        {
            Wait(lines, "tests: daylight", 20);
            var window = FindGameWindow(display, game.Id);
            // Time at x1 (the / key) for steady views, and the UI off (F1; the console still shows):
            // the HUD covers much of the window, its navball's sky blue.
            Send(display, window, MOTION_NOTIFY, 0, 0, 5000, 5000);
            SendKey(display, window, "slash", 0);
            SendKey(display, window, "F1", 0);
            Thread.Sleep(1000);
            var glow = Pixels(display, window).Count(Blue);
            Wait(lines, "tests: atmosphere off", 1);
            Thread.Sleep(3000);
            var bare = Pixels(display, window).Count(Blue);
            Assert.True(glow > 1000 && bare < glow / 10, $"{glow} blue pixels with the atmosphere, {bare} without");

            Wait(lines, "tests: atmosphere on", 1);
            ToggleConsole(display, window);
            Wait(lines, "console opened", 1);
            Thread.Sleep(3000);
            var clouded = Brightness(Pixels(display, window));
            // Typed as it is by the X11 helper, in lower case (celestial ids match either way).
            TypeInConsole(display, window, "renderclouds Earth");
            Wait(lines, "' to False", 1);
            Thread.Sleep(3000);
            var clear = Brightness(Pixels(display, window));
            TypeInConsole(display, window, "renderclouds Earth");
            Wait(lines, "' to True", 1);
            Thread.Sleep(6000);
            var cloudedAgain = Brightness(Pixels(display, window));
            Assert.True(clouded > clear + 5 && cloudedAgain > clear + 5, $"{clouded}, without clouds {clear}, with them again {cloudedAgain}");
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
        }
    }

    /// <summary>
    /// Following the Sun, its sphere fills the middle of the window: the sky just right of its
    /// disc's edge glows with bloom and is dark once both bloom settings are off.
    /// </summary>
    [Fact]
    public void BloomBrightensTheSkyRoundTheSunsDisc()
    {
        using var game = Start("\"follow Sun\"", "bloom", out var lines);
        var display = XOpenDisplay(0);
        try
        {
            Wait(lines, "tests: ready", 5);
            Thread.Sleep(1000);
            var window = FindGameWindow(display, game.Id);
            var bloomed = MiddleRow(display, window);
            Wait(lines, "tests: bloom off", 1);
            Thread.Sleep(3000);
            var plain = MiddleRow(display, window);

            // The disc's edge: the first pixel right of the centre that is not the Sun's white.
            var edge = Array.FindIndex(plain, pixel => Channels(pixel).Min() < 150);
            Assert.InRange(edge, 1, plain.Length - 20);
            int Glow(uint[] row) => row[(edge + 3)..(edge + 15)].Sum(pixel => Channels(pixel).Sum());
            Assert.True(Glow(bloomed) > Glow(plain) + 12 * 60, $"{Glow(bloomed)} with bloom, {Glow(plain)} without");
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
        }
    }

    /// <summary>
    /// atmo Earth prints Earth's atmosphere, atmo Earth hr 16 doubles its Rayleigh scale height
    /// (the visual boundary climbs from about 102 to 203 km); and the air, about 178 km deep for
    /// the physics, leaves the start vehicle's 400 km orbit as it was after more than an hour at
    /// x1000 (as fast as the frames let it).
    /// </summary>
    [Fact]
    public void AtmoPrintsAndChangesEarthsAtmosphereAndTheStartOrbitKeepsItsHeight()
    {
        using var game = Start("\"celestial Rocket\", \"simspeed 1000\"", null, out var lines);
        var display = XOpenDisplay(0);
        try
        {
            Wait(lines, "Controlling 'Rocket'", 5);
            Thread.Sleep(3000);
            var window = FindGameWindow(display, game.Id);
            ToggleConsole(display, window);
            Wait(lines, "console opened", 1);
            foreach (var line in (string[])["atmo Earth", "atmo Earth hr 16", "atmo Earth"])
                TypeInConsole(display, window, line);
            // Some frames' worth of time at x1000 past the hour.
            for (var tries = 0; tries < 10 && Elapsed(Text(lines)) < 3600; tries++)
                TypeInConsole(display, window, "time");
            Assert.InRange(Elapsed(Text(lines)), 3600, double.MaxValue);
            TypeInConsole(display, window, "celestial Rocket");
            Wait(lines, "EpochTime", 1, 2);

            var text = Text(lines);
            Assert.Contains(text, line => line.Contains("Coefficients 0.005802, 0.013558, 0.0331 km^-1"));
            Assert.Contains(text, line => line.Contains("Sea Level Pressure 101.33 kPa"));
            Assert.Equal(["101.6", "203.3"], text.Where(line => line.Contains("Boundary Height") && !line.Contains("177.87"))
                .Select(line => Regex.Match(line, @"Boundary Height (\d+\.\d)").Groups[1].Value));
            foreach (var apsis in (string[])["Periapsis", "Apoapsis"])
            {
                var heights = text.Where(line => line.Contains($"─ {apsis} ")).Select(line => double.Parse(Regex.Match(line, @"([\d.]+) km").Groups[1].Value)).ToArray();
                Assert.Equal(2, heights.Length);
                Assert.InRange(heights[1], heights[0] - 0.5, heights[0] + 0.5);
            }
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
        }
    }

    private static Process Start(string onLoad, string? act, out List<string> lines)
    {
        Directory.CreateDirectory(Constants.DocumentsFolderPath);
        File.WriteAllText(Path.Combine(Constants.DocumentsFolderPath, "settings.toml"),
            "[display]\nwidth = 1280\nheight = 720\nposX = 0\nposY = 0\nmode = \"Windowed\"\nantialiasing = \"MultisampleX4\"\n\n" +
            "[system]\nselectSystemOnStart = false\ncheckForUpdates = false\ndisplayChangelogOnChange = false\n\n[interface]\nwelcomePopup = false\n\n" +
            $"[console]\nonLoad = [ {onLoad} ]\n");
        var info = new ProcessStartInfo("dotnet", "DORDEREN.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        if (act is not null)
        {
            info.Environment["DOTNET_STARTUP_HOOKS"] = typeof(StartupHook).Assembly.Location;
            info.Environment["TESTS_ACT"] = act;
        }
        var gathered = lines = [];
        var game = Process.Start(info)!;
        game.OutputDataReceived += (_, line) => { lock (gathered) gathered.Add(line.Data ?? ""); };
        game.BeginOutputReadLine();
        return game;
    }

    /// <summary>The game's output lines so far, uncoloured.</summary>
    private static string[] Text(List<string> lines)
    {
        lock (lines) return [.. lines.Select(line => Regex.Replace(line, @"\e\[[0-9;]*m", ""))];
    }

    /// <summary>The seconds the last answer to time gives, 0 before one.</summary>
    private static double Elapsed(string[] text) => text.Select(line => Regex.Match(line, @"([\d.]+) (seconds|minutes|hours|days) have elapsed"))
        .LastOrDefault(match => match.Success) is { } match
        ? double.Parse(match.Groups[1].Value) * match.Groups[2].Value switch { "seconds" => 1, "minutes" => 60, "hours" => 3600, _ => 86400 }
        : 0;

    /// <summary>Until the game's output has the text (count times), within the minutes given.</summary>
    private static void Wait(List<string> lines, string text, int minutes, int count = 1) =>
        Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Count(line => line.Contains(text)) >= count; }, TimeSpan.FromMinutes(minutes)), $"no '{text}'");

    private static uint[] Pixels(nint display, nint window)
    {
        XGetWindowAttributes(display, window, out var attributes);
        return Read(display, window, 0, 0, attributes.Width, attributes.Height);
    }

    /// <summary>The row through the window's centre, from the centre to the right edge.</summary>
    private static uint[] MiddleRow(nint display, nint window)
    {
        XGetWindowAttributes(display, window, out var attributes);
        return Read(display, window, attributes.Width / 2, attributes.Height / 2, attributes.Width / 2, 1);
    }

    private static uint[] Read(nint display, nint window, int x, int y, int width, int height)
    {
        var image = XGetImage(display, window, x, y, width, height, ~0UL, 2);
        var pixels = new uint[width * height];
        for (var row = 0; row < height; row++)
            for (var column = 0; column < width; column++)
                pixels[row * width + column] = (uint)XGetPixel(image, column, row) & 0xFFFFFF;
        XDestroyImage(image);
        return pixels;
    }

    /// <summary>The sky's blue: well bluer than red, as neither the grey planet, the white stars nor the UI are.</summary>
    private static bool Blue(uint pixel) => Channels(pixel) is [var r, _, var b] && b > 80 && b - r > 40;

    private static double Brightness(uint[] pixels) => pixels.Average(pixel => Channels(pixel).Sum() / 3.0);

    private static int[] Channels(uint pixel) => [(int)(pixel >> 16) & 255, (int)(pixel >> 8) & 255, (int)pixel & 255];
}
