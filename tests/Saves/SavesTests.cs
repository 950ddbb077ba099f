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
/// changed by loading a save from a day into a game, which the test puts in the saves folder.
/// </summary>
[Collection("Start")]
public class SavesTests
{
    private static readonly string[] OnLoad =
    [
        "savevehicle Rocket", "save start", "load dayone", "follow Planet", "save first",
        "load start", "time", "follow Rocket", "load nosuch", "load first", "time", "follow Rocket", "savefiles",
        "load start", "vehiclesavefiles", "defaultvehiclesavefiles", "loadvehicle nosuch", "loadvehicle Rocket", "help load",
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
    }

    /// <summary>A layout of the HUD, saved, flagged default and read back from its folder, applies as the start applies it.</summary>
    [Fact]
    public void SavedLayoutIsReadBackAndAppliedAsTheDefault()
    {
        LayoutSaves.OnApplicationStart();
        LayoutSaves.MakeSave("SavesTestLayout");
        var made = LayoutSaves.Selected!;
        try
        {
            Assert.True(File.Exists(Path.Combine(LayoutSaves.SaveFolderPath, "SavesTestLayout", SerializedLayout.LAYOUT_XML)));
            LayoutSaves.SetDefault(made);
            LayoutSaves.ApplyBuiltInDefault();
            LayoutSaves.Refresh();
            Assert.Null(LayoutSaves.Selected);

            LayoutSaves.ApplyStartupDefault();

            var applied = LayoutSaves.Selected!;
            Assert.NotSame(made, applied);
            Assert.Equal(("SavesTestLayout", true, InputAction.HUDSelectLayout1), (applied.Id, applied.IsDefault, applied.HudKey()));
        }
        finally
        {
            made.Delete();
        }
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
            "[display]\nantialiasing = \"MultisampleX4\"\n\n[system]\nselectSystemOnStart = false\n\n[console]\n" +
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
            var ranOn = !game.WaitForExit(TimeSpan.FromSeconds(2));
            lock (lines) return (folder, [.. lines], ranOn);
        }
        finally
        {
            if (!game.HasExited) game.Kill(true);
        }
    }
}
