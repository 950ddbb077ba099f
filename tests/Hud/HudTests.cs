using System.Diagnostics;
using System.Text.RegularExpressions;
using DORDEREN;
using Xunit;

namespace Tests.Hud;

/// <summary>
/// The HUD in flight, as tests/Universe runs the game (its own process under the tests' Xvfb
/// display, the settings' onLoad lines run once the default system is up, its output read), with
/// this assembly's StartupHook loaded into it to print what the program's canvases hold (TESTS_ACT "hud").
/// </summary>
[Collection("Start")]
public class HudTests
{
    /// <summary>
    /// A saved HUD layout flagged default places the canvases at start (the game-time canvas lower
    /// down); with time running, flight frames render the four canvases, built from the Core mod,
    /// with no error, and the game-time canvas's digits roll on as the universal time passes.
    /// </summary>
    [Fact]
    public void FlightFramesDrawTheCanvasesAndTheGameTimeDigitsRollOn()
    {
        Directory.CreateDirectory(Constants.DocumentsFolderPath);
        File.WriteAllText(Path.Combine(Constants.DocumentsFolderPath, "settings.toml"),
            "[display]\nantialiasing = \"MultisampleX4\"\n\n[system]\nselectSystemOnStart = false\n\n" +
            "[console]\nonLoad = [ \"simspeed 1000\" ]\n");
        var layout = Directory.CreateDirectory(Path.Combine(LayoutSaves.SaveFolderPath, "HudTestLayout")).FullName;
        File.WriteAllText(Path.Combine(layout, "meta.xml"),
            $"<HudLayoutMetaData Name=\"HudTestLayout\" Version=\"{(string)VersionInfo.Current}\" IsDefault=\"true\" HudKey=\"HUDSelectLayout1\" />");
        File.WriteAllText(Path.Combine(layout, SerializedLayout.LAYOUT_XML),
            "<Layout Normalized=\"true\"><Canvas Id=\"GameTimeCanvas\" Enabled=\"true\"><OffsetUv X=\"0\" Y=\"0.3\" /><SizeUv X=\"0.5\" Y=\"0.06\" /></Canvas></Layout>");

        var lines = new List<string>();
        var start = new ProcessStartInfo("dotnet", "DORDEREN.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(HudTests).Assembly.Location;
        start.Environment["TESTS_ACT"] = "hud";
        using var game = Process.Start(start)!;
        game.OutputDataReceived += (_, line) => { lock (lines) lines.Add(line.Data ?? ""); };
        game.BeginOutputReadLine();
        try
        {
            var shown = new List<long>();
            Assert.True(SpinWait.SpinUntil(() =>
            {
                lock (lines)
                    shown = lines.Select(line => Regex.Match(line, @"^hud: 4 canvases built, layout HudTestLayout, game time at 0,0.3 shows (\d+) s$"))
                        .Where(match => match.Success).Select(match => long.Parse(match.Groups[1].Value)).ToList();
                return (shown.Count >= 6 && shown[^1] > shown[0]) || game.HasExited;
            }, TimeSpan.FromMinutes(5)));

            Assert.False(game.HasExited);
            Assert.True(shown[^1] > shown[0], $"game time shown: {string.Join(", ", shown)}");
            lock (lines) Assert.DoesNotContain(lines, line => line.Contains("Unhandled exception"));
        }
        finally
        {
            game.Kill();
            Directory.Delete(layout, true);
        }
    }

    /// <summary>
    /// In the start orbit the flight canvas's altitude and speed digits, as their bindings pack them,
    /// show the controlled vehicle's altitude (400 km) and orbital speed to their last digit; a
    /// context override from the settings (the burn canvas only while a target is set) hides that
    /// canvas while the others draw.
    /// </summary>
    [Fact]
    public void FlightDigitsShowTheVehiclesFiguresAndAContextOverrideHidesACanvas()
    {
        Directory.CreateDirectory(Constants.DocumentsFolderPath);
        File.WriteAllText(Path.Combine(Constants.DocumentsFolderPath, "settings.toml"),
            "[display]\nantialiasing = \"MultisampleX4\"\n\n[system]\nselectSystemOnStart = false\n\n[gaugeContextOverrides]\nBurnCanvas = [ \"Target\" ]\n");
        var lines = new List<string>();
        var start = new ProcessStartInfo("dotnet", "DORDEREN.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(HudTests).Assembly.Location;
        start.Environment["TESTS_ACT"] = "hud";
        using var game = Process.Start(start)!;
        game.OutputDataReceived += (_, line) => { lock (lines) lines.Add(line.Data ?? ""); };
        game.BeginOutputReadLine();
        try
        {
            var pattern = new Regex(@"^hud: altitude shows (\d+) m of (\d+) m, speed shows (\d+) m/s of (\d+) m/s, drawn (.*)$");
            Match? shown = null;
            // The digits roll to the figures from zero over the first frames.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                lock (lines) shown = lines.Select(line => pattern.Match(line)).LastOrDefault(match => match.Success && match.Groups[1].Value == "400000");
                return shown != null || game.HasExited;
            }, TimeSpan.FromMinutes(5)));
            Assert.False(game.HasExited);

            double Figure(int group) => double.Parse(shown!.Groups[group].Value);
            Assert.InRange(Figure(2), 399_500, 400_500);
            Assert.InRange(Figure(4), 7_600, 7_700);
            Assert.InRange(Figure(3), Figure(4) - 1, Figure(4) + 1);
            Assert.Equal(["GameTimeCanvas", "SequenceCanvas", "FlightCanvas", "CrewPortraitsCanvas"], shown!.Groups[5].Value.Split(' '));
        }
        finally
        {
            game.Kill();
        }
    }

    /// <summary>
    /// The gauge font atlas made from the Core mod's font holds, in each digit's cell, the inside of
    /// a glyph (distances past the outline's 128) and no two digits alike.
    /// </summary>
    [Fact]
    public void FontAtlasHoldsADistinctGlyphForEachDigit()
    {
        const int cell = 32;
        var pixels = GaugeFontAtlas.Rasterize(Path.Combine(AppContext.BaseDirectory, GaugeFontAtlas.FontPath), cell);
        var size = GaugeFontAtlas.CELLS * cell;
        var insides = Enumerable.Range(0, 10).Select(digit =>
            string.Concat(Enumerable.Range(0, cell * cell).Select(i => pixels[(digit / 8 * cell + i / cell) * size + digit % 8 * cell + i % cell] > 128 ? '#' : '.'))).ToList();
        Assert.All(insides, inside => Assert.Contains('#', inside));
        Assert.Equal(10, insides.Distinct().Count());
    }
}
