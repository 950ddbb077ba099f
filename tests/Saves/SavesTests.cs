using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DORDEREN;
using Xunit;

namespace Tests.Saves;

/// <summary>
/// Game and vehicle saves on a running universe: one game process, its home a temporary folder,
/// runs the settings' onLoad lines on the Core mod's Default system (its start vehicle Rocket
/// around Earth) and its log is read. The lines run before the first frame, so the game's time is
/// changed by loading a save from a day into a game, which the test puts in the saves folder; after
/// them the game runs at x1 and is saved twice through its console (the welcome popup off: while
/// a modal shows, the game takes no keys, the console's toggle too).
/// </summary>
[Collection("Start")]
public class SavesTests
{
    private static readonly string[] OnLoad =
    [
        "savevehicle Rocket", "save start", "load dayone", "follow Planet", "save first",
        "load start", "time", "follow Rocket", "load nosuch", "load first", "time", "follow Rocket", "savefiles",
        "load start", "vehiclesavefiles", "defaultvehiclesavefiles", "loadvehicle nosuch", "simspeed 1", "loadvehicle Rocket", "help load",
    ];

    private static readonly Lazy<(string Folder, List<string> Lines, bool RanOn)> Run = new(RunGame);

    [Fact]
    public void LoadingAGameSaveBringsBackItsTimeAndVehicles()
    {
        var (folder, lines, _) = Run.Value;

        InOrder(lines, "finished loading save game 'start'", "0 have elapsed", "following celestial 'Rocket'",
            "save 'nosuch' not found",
            "finished loading save game 'first'", "24 hours have elapsed", "celestial 'Rocket' not found",
            "listing 3 saves(s)");
        var first = XDocument.Load(Path.Combine(folder, "saves", "first", "universe.xml"));
        Assert.Equal("86400000000000", first.Root!.Element("GameTime")!.Attribute("Nanos")!.Value);
    }

    [Fact]
    public void SavedVehicleHoldsTheLiveVehiclesPartsAndLaunches()
    {
        var (folder, lines, ranOn) = Run.Value;

        var vehicle = XDocument.Load(Path.Combine(folder, "Vehicles", "Rocket", "vehicle.xml")).Root!;
        Assert.Equal("CrewPod", vehicle.Element("RootPartRef")!.Attribute("InstanceOf")!.Value);
        InOrder(lines, "listing 1 vehiclesaves(s)", "| UncompressedVehicleSave  | Rocket  |",
            "listing 1 defaultvehicles(s)", "save 'nosuch' not found", "load: load the named game");
        Assert.DoesNotContain(lines, line => line.StartsWith("cannot launch"));
        Assert.True(ranOn);

        // Launched onto the pad, Rocket_1 rests in the body's rotating frame: two game saves some
        // seconds apart find it landed at the same place on the surface, with no error on the way.
        var launched = OnThePad(folder, "launched");
        var later = OnThePad(folder, "later");
        Assert.Equal(("Landed", "Ccf"), (launched.Situation, launched.Frame));
        Assert.Equal(("Landed", "Ccf"), (later.Situation, later.Frame));
        Assert.True(later.Seconds - launched.Seconds > 1, $"{launched.Seconds} s, then {later.Seconds} s");
        Assert.Equal(launched.Radius, later.Radius, 0.001);
        Assert.Equal(launched.Radians * launched.Radius, later.Radians * later.Radius, 0.001);
        Assert.DoesNotContain(lines, line => line.Contains("non-CCF frame") || line.Contains("CCI origin with no orbit"));
    }

    /// <summary>
    /// The launched Rocket_1 in a game save: its situation and bubble frame, the save's time, and its
    /// distance from Earth's centre and longitude in Earth's frame (the Default system's Earth turns
    /// once in 24 hours).
    /// </summary>
    private static (string Situation, string Frame, double Seconds, double Radius, double Radians) OnThePad(string folder, string save)
    {
        var vehicle = XDocument.Load(Path.Combine(folder, "saves", save, "universe.xml")).Descendants("Vehicle")
            .Single(element => (string)element.Attribute("Id")! == "Rocket_1");
        var analytic = vehicle.Element("AnalyticState")!;
        var position = analytic.Element("PositionCci")!;
        double X(string axis) => double.Parse((string)position.Attribute(axis)!);
        var seconds = long.Parse((string)analytic.Element("LastUpdateTime")!.Attribute("Nanos")!) / 1e9;
        var kinematic = vehicle.Element("KinematicState")!;
        return ((string)kinematic.Element("Situation")!, (string)kinematic.Element("PhysFrame")!, seconds,
            Math.Sqrt(X("X") * X("X") + X("Y") * X("Y") + X("Z") * X("Z")), Math.Atan2(X("Y"), X("X")) - seconds * 2 * Math.PI / 86400);
    }

    private static void InOrder(List<string> lines, params string[] expected)
    {
        var at = -1;
        foreach (var line in expected)
        {
            at = lines.IndexOf(line, at + 1);
            Assert.True(at >= 0, $"'{line}' missing or out of order");
        }
    }

    /// <summary>The game with the onLoad lines, until the last one has answered and two more seconds have run.</summary>
    private static (string, List<string>, bool) RunGame()
    {
        var home = Directory.CreateTempSubdirectory("saves").FullName;
        var folder = Path.Combine(home, "Documents", Constants.MY_GAMES_FOLDER, Constants.APP_NAME_SHORT);
        var dayOne = Directory.CreateDirectory(Path.Combine(folder, "saves", "dayone")).FullName;
        File.WriteAllText(Path.Combine(dayOne, "meta.xml"), $"<SaveMetaData Name=\"dayone\" Version=\"{(string)VersionInfo.Current}\"><System>Default</System></SaveMetaData>");
        File.WriteAllText(Path.Combine(dayOne, "universe.xml"), "<UniverseData><GameTime Nanos=\"86400000000000\" /><System><Id Id=\"Default\" /></System></UniverseData>");
        File.WriteAllText(Path.Combine(folder, "settings.toml"),
            "[display]\nantialiasing = \"MultisampleX4\"\n\n" +
            // The costly passes off: on lavapipe slow frames hold the game's time back from real time.
            TestSettings.CheapGraphics +
            "[system]\nselectSystemOnStart = false\ndisplayChangelogOnChange = false\n\n[interface]\nwelcomePopup = false\n\n[console]\n" +
            $"onLoad = [{string.Join(", ", OnLoad.Select(line => $"\"{line}\""))}]\n");

        var lines = new List<string>();
        var start = new ProcessStartInfo("dotnet", "DORDEREN.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        start.Environment["HOME"] = home;
        using var game = Process.Start(start)!;
        game.OutputDataReceived += (_, e) =>
        {
            // The console's lines read "hh:mm:ss LEVEL message", coloured.
            if (e.Data != null)
                lock (lines) lines.Add(Regex.Replace(Regex.Replace(e.Data, @"\e\[[0-9;]*m", ""), @"^\d\d:\d\d:\d\d +\w+ ", ""));
        };
        game.BeginOutputReadLine();
        try
        {
            SpinWait.SpinUntil(() => { lock (lines) return lines.Contains("load: load the named game") || game.HasExited; }, TimeSpan.FromMinutes(3));
            // The launched vehicle some seconds on the pad at x1, saved with the game twice.
            Thread.Sleep(3000);
            var display = X11.XOpenDisplay(0);
            var window = X11.FindGameWindow(display, game.Id);
            // A toggle sent in the first frames after the load may not be taken: pressed again
            // while the console stays shut.
            SpinWait.SpinUntil(() =>
            {
                X11.ToggleConsole(display, window);
                return SpinWait.SpinUntil(() => { lock (lines) return lines.Contains("console opened"); }, TimeSpan.FromSeconds(20));
            }, TimeSpan.FromMinutes(2));
            foreach (var save in (string[])["launched", "later"])
            {
                X11.TypeInConsole(display, window, $"save {save}");
                SpinWait.SpinUntil(() => File.Exists(Path.Combine(folder, "saves", save, "universe.xml")), TimeSpan.FromMinutes(1));
                // Slow frames hold the game's time back from real time.
                Thread.Sleep(8000);
            }
            X11.XCloseDisplay(display);
            var ranOn = !game.WaitForExit(TimeSpan.FromSeconds(2));
            lock (lines) return (folder, [.. lines], ranOn);
        }
        finally
        {
            if (!game.HasExited) game.Kill(true);
        }
    }
}
