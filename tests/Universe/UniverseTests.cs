using System.Diagnostics;
using DORDEREN;
using Xunit;
using static Tests.X11;

namespace Tests.Flight;

/// <summary>
/// The universe as the README starts it (see tests/Start): the game as its own process under the
/// tests' Xvfb display, its settings' onLoad lines run once the default system is up, a line typed
/// into its console window through X11 as tests/Network types one, its log read from its output.
/// The welcome popup is off: while a modal shows, the game takes no keys, the console's toggle too.
/// </summary>
[Collection("Start")]
public class UniverseTests
{
    /// <summary>
    /// The default system loads with the settings' start vehicle in it, on its start situation's
    /// orbit around the home planet and controlled; the solvers step it with no error, the engine
    /// and throttle keys reach it, and the universal time runs on at the simulation speed typed.
    /// </summary>
    [Fact]
    public void TheStartVehicleIsControlledOnItsOrbitAndTimeRunsAtTheSimulationSpeed()
    {
        Directory.CreateDirectory(Constants.DocumentsFolderPath);
        File.WriteAllText(Path.Combine(Constants.DocumentsFolderPath, "settings.toml"),
            "[display]\nantialiasing = \"MultisampleX4\"\n\n[system]\nselectSystemOnStart = false\ndisplayChangelogOnChange = false\n\n[interface]\nwelcomePopup = false\n\n" +
            // The costly passes off: on lavapipe slow frames hold the game's time back from its speed.
            TestSettings.CheapGraphics +
            "[console]\nonLoad = [ \"celestial Rocket\" ]\n");
        var lines = new List<string>();
        using var game = Process.Start(new ProcessStartInfo("dotnet", "DORDEREN.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true })!;
        game.OutputDataReceived += (_, line) => { lock (lines) lines.Add(line.Data ?? ""); };
        game.BeginOutputReadLine();
        try
        {
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Any(line => line.Contains("Controlling 'Rocket'")); }, TimeSpan.FromMinutes(5)));
            // Some frames of stepping, whose faults the workers log.
            Thread.Sleep(5000);

            string[] seen;
            lock (lines) seen = [.. lines];
            Assert.Contains(seen, line => line.Contains("Vehicle 'Rocket'"));
            Assert.Contains(seen, line => line.Contains("Orbiting 'Earth'"));
            Assert.Contains(seen, line => line.Contains("SemiMajorAxis") && line.Contains("6771.00 km"));
            Assert.DoesNotContain(seen, line => line.Contains("Unhandled exception"));

            // At real speed (time warp locks the controls out) the engine started and the throttle held
            // down for a second, both saved with the vehicle.
            var display = XOpenDisplay(0);
            var window = FindGameWindow(display, game.Id);
            Send(display, window, MOTION_NOTIFY, 0, 0, 5000, 5000);
            SendKey(display, window, "z", 0);
            Send(display, window, KEY_PRESS, Keycode(display, "Control_L"), 0);
            Send(display, window, KEY_RELEASE, Keycode(display, "Control_L"), CONTROL_MASK);
            XCloseDisplay(display);
            var save = Path.Combine(Constants.DocumentsFolderPath, "saves", "flight", "universe.xml");
            if (File.Exists(save)) File.Delete(save);

            Type(game, lines, "save flight", "simspeed 1000", "time");
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Any(line => line.Contains("have elapsed")); }, TimeSpan.FromMinutes(1)));
            lock (lines) seen = [.. lines];
            // A second of play at x1000 is well over a minute of universal time.
            Assert.Matches(@"[\d.]+ (minutes|hours) have elapsed", seen.Single(line => line.Contains("have elapsed")));
            Assert.True(SpinWait.SpinUntil(() => File.Exists(save), TimeSpan.FromMinutes(1)));
            var rocket = System.Xml.Linq.XDocument.Load(save).Descendants().First(element => element.Elements("EngineOn").Any());
            Assert.Equal("true", rocket.Element("EngineOn")!.Attribute("Value")!.Value, ignoreCase: true);
            Assert.InRange(double.Parse(rocket.Element("EngineThrottle")!.Attribute("Value")!.Value), 0.0, 0.99);
        }
        finally
        {
            game.Kill();
        }
    }

    /// <summary>
    /// The start vehicle flown as a player flies it at real speed: Z and the held throttle burn the
    /// lower stage's engine, which raises the apoapsis and drains the lower tank; the staging key
    /// fires the decoupler, the lower stage flies on as its own vehicle and the upper stage's
    /// engine burns from the upper tank, with no exception.
    /// </summary>
    [Fact]
    public void TheStartVehicleBurnsAndStages()
    {
        Directory.CreateDirectory(Constants.DocumentsFolderPath);
        File.WriteAllText(Path.Combine(Constants.DocumentsFolderPath, "settings.toml"),
            "[display]\nantialiasing = \"MultisampleX4\"\n\n[system]\nselectSystemOnStart = false\ndisplayChangelogOnChange = false\n\n[interface]\nwelcomePopup = false\n\n" +
            // The costly passes off: on lavapipe slow frames hold the game's time back from its speed.
            TestSettings.CheapGraphics +
            "[console]\nonLoad = [ \"simspeed 1\" ]\n");
        var save = Path.Combine(Constants.DocumentsFolderPath, "saves", "staged", "universe.xml");
        if (File.Exists(save)) File.Delete(save);
        var lines = new List<string>();
        using var game = Process.Start(new ProcessStartInfo("dotnet", "DORDEREN.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true })!;
        game.OutputDataReceived += (_, line) => { lock (lines) lines.Add(line.Data ?? ""); };
        game.BeginOutputReadLine();
        try
        {
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Any(line => line.Contains("Controlling 'Rocket'")); }, TimeSpan.FromMinutes(5)));
            Thread.Sleep(3000);

            // Engine on, the throttle held up for three seconds, then the staging key.
            var display = XOpenDisplay(0);
            var window = FindGameWindow(display, game.Id);
            Send(display, window, MOTION_NOTIFY, 0, 0, 5000, 5000);
            SendKey(display, window, "z", 0);
            Send(display, window, KEY_PRESS, Keycode(display, "Shift_L"), 0);
            Thread.Sleep(2000);
            Send(display, window, KEY_RELEASE, Keycode(display, "Shift_L"), SHIFT_MASK);
            SendKey(display, window, "space", 0);
            XCloseDisplay(display);
            Thread.Sleep(3000);

            Type(game, lines, "celestials", "celestial Rocket", "save staged");
            Assert.True(SpinWait.SpinUntil(() => File.Exists(save), TimeSpan.FromMinutes(1)));
            string[] seen;
            lock (lines) seen = [.. lines];
            Assert.Contains(seen, line => line.Contains("| Rocket_1 ") && line.Contains("| Earth"));
            var apoapsis = seen.Last(line => line.Contains("Apoapsis") && line.Contains(" km"));
            Assert.True(double.Parse(apoapsis.Split(' ', StringSplitOptions.RemoveEmptyEntries)[^2]) > 6771.01, apoapsis);
            Assert.DoesNotContain(seen.SkipWhile(line => !line.Contains("Controlling 'Rocket'")), line => line.Contains("xception"));

            // Each stage's tank is below the kerosene it started with: the lower one now flies as Rocket_1.
            var vehicles = System.Xml.Linq.XDocument.Load(save).Descendants("Vehicle").ToDictionary(vehicle => (string)vehicle.Attribute("Id")!);
            Assert.InRange(Kerosene(vehicles["Rocket_1"], "LowerTank"), 0.0, 3348.0);
            Assert.InRange(Kerosene(vehicles["Rocket"], "UpperTank"), 0.0, 1122.0);
            Assert.DoesNotContain(vehicles["Rocket"].Descendants("PartRef"), part => (string)part.Attribute("InstanceOf")! == "LowerTank");
        }
        finally
        {
            game.Kill();
        }
    }

    /// <summary>The saved kerosene of the vehicle's part made from the template, in kilograms.</summary>
    private static double Kerosene(System.Xml.Linq.XElement vehicle, string template) =>
        double.Parse(vehicle.Descendants().First(part => (string?)part.Attribute("InstanceOf") == template)
            .Descendants("Mole").First(mole => (string)mole.Attribute("SubstancePhaseId")! == "Kerosene(l)")
            .Element("Mass")!.Attribute("Kg")!.Value);

    /// <summary>The console opened, then each line typed into it a second apart.</summary>
    private static void Type(Process game, List<string> lines, params string[] typed)
    {
        var display = XOpenDisplay(0);
        try
        {
            var window = FindGameWindow(display, game.Id);
            ToggleConsole(display, window);
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Any(text => text.Contains("console opened")); }, TimeSpan.FromMinutes(1)));
            foreach (var line in typed)
            {
                TypeInConsole(display, window, line);
                Thread.Sleep(1000);
            }
        }
        finally
        {
            XCloseDisplay(display);
        }
    }
}
