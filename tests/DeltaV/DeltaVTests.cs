using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DORDEREN;
using Xunit;
using static Tests.X11;

namespace Tests.DeltaV;

/// <summary>
/// The delta-v of the controlled vehicle in flight, as tests/Universe runs the game (its own
/// process under the tests' Xvfb display, time at real speed from the settings' onLoad line, keys
/// through X11), with this assembly's StartupHook printing what the vehicle's sequence
/// performance holds (TESTS_ACT "deltav").
/// </summary>
[Collection("Start")]
public class DeltaVTests
{
    private const double G0 = 9.80665;

    /// <summary>
    /// The start vehicle's total delta-v is the rocket equation over its two stages, from the Core
    /// parts' masses (the pod's parachute with them) and the start vehicle's main propellant, at its engines' vacuum specific impulse
    /// (it flies in vacuum): the lower stage burning the whole vehicle's mass down by its own
    /// propellant, then the upper stage alone once the decoupler has dropped the lower one. A burn
    /// of the lower engine lowers it; after staging it is the upper stage's share.
    /// </summary>
    [Fact]
    public void TheStartVehiclesDeltaVIsTheRocketEquationOverItsStagesAndFallsAfterABurn()
    {
        var content = Path.Combine(AppContext.BaseDirectory, "Content", "Core");
        var parts = XDocument.Load(Path.Combine(content, "Core.xml")).Root!.Elements("PartTemplate").ToDictionary(
            part => (string)part.Attribute("Id")!,
            part => part.Descendants("Mass").Sum(mass => (double)mass.Attribute("Kg")!));
        var vehicle = XDocument.Load(Path.Combine(content, "defaultvehicles", "Rocket", "vehicle.xml"));
        double Propellant(string tank) => vehicle.Descendants().Single(part => (string?)part.Attribute("InstanceOf") == tank)
            .Element("TankData")!.Descendants("Mass").Sum(mass => (double)mass.Attribute("Kg")!);
        // The reaction control thrusters' propellant (the upper engine part's own tank) is no main
        // engine's: it rides along as dry mass.
        // The pod's packed parachute weighs its canopy's cloth, from its diameter.
        var canopy = ParachutePhysics.CanopyMassKg((float)XDocument.Load(Path.Combine(content, "Core.xml")).Descendants("Parachute").Single().Attribute("DiameterM")!);
        var upperDry = parts["CrewPod"] + canopy + parts["UpperTank"] + parts["UpperEngine"] + Propellant("UpperEngine");
        var lowerDry = parts["Decoupler"] + parts["LowerTank"] + parts["LowerEngine"];
        var (upperPropellant, lowerPropellant) = (Propellant("UpperTank"), Propellant("LowerTank"));

        Directory.CreateDirectory(Constants.DocumentsFolderPath);
        File.WriteAllText(Path.Combine(Constants.DocumentsFolderPath, "settings.toml"),
            // The costly passes off: on lavapipe slow frames hold the game's time back from real speed.
            "[display]\nantialiasing = \"Disabled\"\n\n" + TestSettings.CheapGraphics +
            "[system]\nselectSystemOnStart = false\ndisplayChangelogOnChange = false\n\n[interface]\nwelcomePopup = false\n\n" +
            "[console]\nonLoad = [ \"simspeed 1\" ]\n");
        var lines = new List<string>();
        var start = new ProcessStartInfo("dotnet", "DORDEREN.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(DeltaVTests).Assembly.Location;
        start.Environment["TESTS_ACT"] = "deltav";
        using var game = Process.Start(start)!;
        game.OutputDataReceived += (_, line) => { lock (lines) lines.Add(line.Data ?? ""); };
        game.BeginOutputReadLine();
        Match Latest()
        {
            lock (lines)
                return lines.Select(line => Regex.Match(line, @"^deltav: total ([\d.]+), sequences ([\d. ]*), isp (.*)$")).LastOrDefault(match => match.Success) ?? Match.Empty;
        }
        double Total(Match match) => double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        try
        {
            Assert.True(SpinWait.SpinUntil(() => Latest() is { Success: true } match && Total(match) > 0 || game.HasExited, TimeSpan.FromMinutes(5)));
            Thread.Sleep(3000);
            var full = Latest();
            var isp = full.Groups[3].Value.Split(' ').Select(engine => engine.Split('='))
                .ToDictionary(engine => engine[0], engine => double.Parse(engine[1], CultureInfo.InvariantCulture));
            var lowerStage = isp["LowerEngine"] * G0 * Math.Log((upperDry + upperPropellant + lowerDry + lowerPropellant) / (upperDry + upperPropellant + lowerDry));
            var upperStage = isp["UpperEngine"] * G0 * Math.Log((upperDry + upperPropellant) / upperDry);
            var sequences = full.Groups[2].Value.Split(' ').Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray();
            // The third sequence arms the pod's parachute: no engine, no delta-v.
            Assert.Equal(3, sequences.Length);
            Assert.Equal(lowerStage, sequences[0], 1.0);
            Assert.Equal(upperStage, sequences[1], 1.0);
            Assert.Equal(0, sequences[2]);
            Assert.Equal(lowerStage + upperStage, Total(full), 1.0);

            // The lower engine on and the throttle held up for five seconds, the engine off, then the
            // staging key (the upper engine stays off).
            var display = XOpenDisplay(0);
            var window = FindGameWindow(display, game.Id);
            Send(display, window, MOTION_NOTIFY, 0, 0, 5000, 5000);
            SendKey(display, window, "z", 0);
            Send(display, window, KEY_PRESS, Keycode(display, "Shift_L"), 0);
            Thread.Sleep(5000);
            Send(display, window, KEY_RELEASE, Keycode(display, "Shift_L"), SHIFT_MASK);
            SendKey(display, window, "x", 0);
            Thread.Sleep(3000);
            var burnt = Total(Latest());
            Assert.InRange(burnt, upperStage + 1.0, Total(full) - 1.0);

            SendKey(display, window, "space", 0);
            XCloseDisplay(display);
            Thread.Sleep(5000);
            Assert.Equal(upperStage, Total(Latest()), 1.0);
            lock (lines) Assert.DoesNotContain(lines, line => line.Contains("Unhandled exception"));
        }
        finally
        {
            game.Kill();
        }
    }
}
