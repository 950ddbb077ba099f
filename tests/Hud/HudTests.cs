using System.Diagnostics;
using System.Text.RegularExpressions;
using DORDEREN;
using Xunit;
using static Tests.X11;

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
            Assert.Equal(["GameTimeCanvas", "SequenceCanvas", "FlightCanvas", "NavBallCanvas", "CrewPortraitsCanvas"], shown!.Groups[5].Value.Split(' '));
        }
        finally
        {
            game.Kill();
        }
    }

    private const string FLIGHT_SETTINGS = "[display]\nantialiasing = \"MultisampleX4\"\n\n[system]\nselectSystemOnStart = false\ndisplayChangelogOnChange = false\n\n[interface]\nwelcomePopup = false\n";
    private static readonly Regex StateLine = new(@"^hud: flight computer (\w+) tracking (\w+), PRO button at (\d+),(\d+), sequence at (-?\d+),(-?\d+) size (\d+),(\d+) offset (-?[\d.]+),(-?[\d.]+), frame (\d+)$");

    /// <summary>The game with this assembly's startup hook acting as TESTS_ACT says, its output gathered into the list.</summary>
    private static Process StartGame(string act, string settings, List<string> lines)
    {
        Directory.CreateDirectory(Constants.DocumentsFolderPath);
        File.WriteAllText(Path.Combine(Constants.DocumentsFolderPath, "settings.toml"), settings);
        var start = new ProcessStartInfo("dotnet", "DORDEREN.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(HudTests).Assembly.Location;
        start.Environment["TESTS_ACT"] = act;
        var game = Process.Start(start)!;
        game.OutputDataReceived += (_, line) => { lock (lines) lines.Add(line.Data ?? ""); };
        game.BeginOutputReadLine();
        return game;
    }

    private static Match? LastState(List<string> lines, Func<Match, bool> where)
    {
        lock (lines) return lines.Select(line => StateLine.Match(line)).LastOrDefault(match => match.Success && where(match));
    }

    /// <summary>
    /// A click on the navball canvas's PRO button, where the startup hook says it is, sets the
    /// controlled vehicle's flight computer to automatic attitude tracking prograde (the flight
    /// computer's input buffer applied as the frames go on); meanwhile the navball canvas, and the
    /// ball over it, draw frame after frame with no error.
    /// </summary>
    [Fact]
    public void AClickOnProgradeMakesTheFlightComputerTrackPrograde()
    {
        var lines = new List<string>();
        using var game = StartGame("hud", FLIGHT_SETTINGS, lines);
        var display = XOpenDisplay(0);
        try
        {
            Match? state = null;
            nint window = 0;
            Assert.True(SpinWait.SpinUntil(() => ((state = LastState(lines, match => long.Parse(match.Groups[11].Value) > 100)) != null && (window = FindGameWindow(display, game.Id)) != 0) || game.HasExited, TimeSpan.FromMinutes(5)));
            Assert.Equal(("Manual", "None"), (state!.Groups[1].Value, state.Groups[2].Value));
            var (x, y) = (int.Parse(state.Groups[3].Value), int.Parse(state.Groups[4].Value));
            Send(display, window, MOTION_NOTIFY, 0, 0, x, y);
            Send(display, window, BUTTON_PRESS, 1, 0, x, y);
            Send(display, window, BUTTON_RELEASE, 1, BUTTON1_MASK, x, y);

            Assert.True(SpinWait.SpinUntil(() => LastState(lines, match => match.Groups[2].Value == "Prograde") != null || game.HasExited, TimeSpan.FromMinutes(1)));
            var tracking = LastState(lines, match => match.Groups[2].Value == "Prograde")!;
            Assert.Equal("Auto", tracking.Groups[1].Value);
            Assert.True(SpinWait.SpinUntil(() => long.Parse(LastState(lines, _ => true)!.Groups[11].Value) > long.Parse(tracking.Groups[11].Value) + 10 || game.HasExited, TimeSpan.FromMinutes(1)));
            lock (lines)
            {
                Assert.Contains("NavBallCanvas", lines.Last(line => line.Contains(", drawn ")));
                Assert.DoesNotContain(lines, line => line.Contains("Unhandled exception"));
            }
            Assert.False(game.HasExited);
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
        }
    }

    /// <summary>
    /// In the gauge editor's Canvas mode a press on the sequence canvas and a drag of 150 pixels
    /// left and 100 up move the canvas with the pointer; let go, the move stays in its offset.
    /// </summary>
    [Fact]
    public void ADragInCanvasModeMovesTheCanvas()
    {
        var lines = new List<string>();
        using var game = StartGame("hudcanvas", FLIGHT_SETTINGS, lines);
        var display = XOpenDisplay(0);
        try
        {
            Match? state = null;
            nint window = 0;
            Assert.True(SpinWait.SpinUntil(() => ((state = LastState(lines, match => long.Parse(match.Groups[11].Value) > 100)) != null && (window = FindGameWindow(display, game.Id)) != 0) || game.HasExited, TimeSpan.FromMinutes(5)));
            int Group(Match match, int group) => int.Parse(match.Groups[group].Value);
            var (left, top) = (Group(state!, 5), Group(state!, 6));
            var (x, y) = (left + Group(state!, 7) / 2, top + Group(state!, 8) / 2);
            Send(display, window, MOTION_NOTIFY, 0, 0, x, y);
            Send(display, window, BUTTON_PRESS, 1, 0, x, y);
            for (var step = 1; step <= 3; step++)
                Send(display, window, MOTION_NOTIFY, 0, BUTTON1_MASK, x - 50 * step, y - 100 * step / 3);
            Send(display, window, BUTTON_RELEASE, 1, BUTTON1_MASK, x - 150, y - 100);
            Send(display, window, MOTION_NOTIFY, 0, 0, 5000, 5000);

            Match? moved = null;
            Assert.True(SpinWait.SpinUntil(() => (moved = LastState(lines, match => Math.Abs(Group(match, 5) - (left - 150)) <= 2 && Math.Abs(Group(match, 6) - (top - 100)) <= 2)) != null || game.HasExited,
                TimeSpan.FromMinutes(1)), LastState(lines, _ => true)!.Value);
            double Offset(Match match, int group) => double.Parse(match.Groups[group].Value, System.Globalization.CultureInfo.InvariantCulture);
            Assert.True(Offset(moved!, 9) < Offset(state!, 9) - 0.1 && Offset(moved!, 10) < Offset(state!, 10) - 0.05, moved!.Value);
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
        }
    }

    /// <summary>
    /// The settings window's editable copy, taken when the window opens, holds the canvases'
    /// context overrides, so applying it keeps them (terrain tessellation off: with no renderer
    /// there is no device to ask about it).
    /// </summary>
    [Fact]
    public void TheSettingsWindowsCopyKeepsTheContextOverrides()
    {
        var tessellation = GameSettings.Current.Graphics.TerrainTessellation;
        GameSettings.Current.Graphics.TerrainTessellation = false;
        GameSettings.Current.GaugeContextOverrides["BurnCanvas"] = [GaugeVisibilityFlag.Target];
        try
        {
            GameSettings.Show = true;
            var copy = (GameSettings)typeof(GameSettings).GetField("_temporary", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
            Assert.Equal([GaugeVisibilityFlag.Target], copy.GaugeContextOverrides["BurnCanvas"]);
        }
        finally
        {
            GameSettings.Show = false;
            GameSettings.Current.GaugeContextOverrides.Remove("BurnCanvas");
            GameSettings.Current.Graphics.TerrainTessellation = tessellation;
        }
    }

    /// <summary>
    /// A colour edited in the settings window's copy, as its colour row writes it, shows as a
    /// pending change and leaves Current's colour as it was.
    /// </summary>
    [Fact]
    public void AColourEditedInTheSettingsWindowsCopyIsPending()
    {
        var tessellation = GameSettings.Current.Graphics.TerrainTessellation;
        GameSettings.Current.Graphics.TerrainTessellation = false;
        var red = GameSettings.Current.Interface.OrbitTrackColor.R;
        try
        {
            GameSettings.Show = true;
            var copy = (GameSettings)typeof(GameSettings).GetField("_temporary", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
            copy.Interface.OrbitTrackColor.R = red ^ 1;
            Assert.True(copy.Interface.IsChanged());
            Assert.Equal(red, GameSettings.Current.Interface.OrbitTrackColor.R);
        }
        finally
        {
            GameSettings.Show = false;
            GameSettings.Current.Interface.OrbitTrackColor.R = red;
            GameSettings.Current.Graphics.TerrainTessellation = tessellation;
        }
    }

    /// <summary>
    /// A character cell put on the clipboard as the gauge editor copies it pastes into a component
    /// as a character cell.
    /// </summary>
    [Fact]
    public void ACopiedCharacterCellPastesIntoAComponent()
    {
        var context = Ellatix.ImGuiApi.ImGui.CreateContext();
        Ellatix.ImGuiApi.ImGui.SetCurrentContext(context);
        try
        {
            var text = new StringWriter();
            new System.Xml.Serialization.XmlSerializer(typeof(GaugeCharacterReference)).Serialize(text, new GaugeCharacterReference());
            Ellatix.ImGuiApi.ImGui.SetClipboardText(text.ToString());
            var component = new GaugeComponent();

            Assert.True(GaugeClipboard.TryPasteRect(component));
            Assert.IsType<GaugeCharacterReference>(Assert.Single(component.Rects));
        }
        finally
        {
            Ellatix.ImGuiApi.ImGui.DestroyContext(context);
        }
    }

    /// <summary>
    /// A character cell's disabled colour set to 0.12 grey is written and reads back as 0.12.
    /// </summary>
    [Fact]
    public void ACharacterCellsDisabledColourReadsBackAsSaved()
    {
        var serializer = new System.Xml.Serialization.XmlSerializer(typeof(GaugeCharacterReference));
        var cell = new GaugeCharacterReference { DisabledColor = new ColorRgbReference(new Ellatix.Numerics.float3(0.12f)) };
        var text = new StringWriter();
        serializer.Serialize(text, cell);

        var read = (GaugeCharacterReference)serializer.Deserialize(new StringReader(text.ToString()))!;
        Assert.Equal((0.12f, 0.12f, 0.12f), (read.DisabledColor.R, read.DisabledColor.G, read.DisabledColor.B));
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
