using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using DORDEREN;
using Xunit;

namespace Tests.Parachute;

/// <summary>
/// The start vehicle's parachute in flight, in the game as its own process (see tests/Start): the
/// startup hook (TESTS_ACT "chute") drops the emptied start vehicle 9 km above the ground under it,
/// at rest in Earth's air, arms its pod's chute as staging does, runs time at real speed and prints
/// the chute's state, height, speed, the vehicle's mass, the air's density and the canopy's drag
/// area twice a second until the vehicle touches the ground.
/// </summary>
[Collection("Start")]
public partial class ParachuteTests
{
    [GeneratedRegex(@"tests: chute (\w+) at (-?\d+) m, ([\d.]+) m/s, (\d+) kg, ([\d.]+) kg/m3, cda ([\d.]+) m2")]
    private static partial Regex ChuteLine();

    private record Sample(string State, double Height, double Speed, double Mass, double Density, double CdA);

    /// <summary>
    /// The armed chute stays in its bag above its deploy altitude, leaves it within a second's fall
    /// below (7.5 km), goes through reefing to fully open, and the vehicle then falls at the speed
    /// where the canopy's drag holds its weight, √(2mg/ρCdA), within a tenth (the vehicle's own
    /// drag and the steps' length aside).
    /// </summary>
    [Fact]
    public void AnArmedChuteDeploysAtItsAltitudeAndTheVehicleFallsAtItsTerminalSpeed()
    {
        Directory.CreateDirectory(Constants.DocumentsFolderPath);
        File.WriteAllText(Path.Combine(Constants.DocumentsFolderPath, "settings.toml"),
            // A small window and the costly passes off: on lavapipe slow frames hold the game's time
            // back from real speed (see the README), and this test's subject is the flight.
            "[display]\nwidth = 640\nheight = 360\nantialiasing = \"Disabled\"\n\n" + TestSettings.CheapGraphics +
            "[system]\nselectSystemOnStart = false\ndisplayChangelogOnChange = false\n\n[interface]\nwelcomePopup = false\n\n" +
            "[console]\nonLoad = [ \"empty Rocket\" ]\n");
        var info = new ProcessStartInfo("dotnet", "DORDEREN.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        info.Environment["DOTNET_STARTUP_HOOKS"] = typeof(StartupHook).Assembly.Location;
        info.Environment["TESTS_ACT"] = "chute";
        var samples = new List<Sample>();
        using var game = Process.Start(info)!;
        game.OutputDataReceived += (_, line) =>
        {
            if (line.Data is not { } data || ChuteLine().Match(data) is not { Success: true } m) return;
            double Number(int group) => double.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture);
            lock (samples) samples.Add(new Sample(m.Groups[1].Value, Number(2), Number(3), Number(4), Number(5), Number(6)));
        };
        game.BeginOutputReadLine();
        try
        {
            // Settled: a dozen samples fully open, or the ground.
            Assert.True(SpinWait.SpinUntil(() => { lock (samples) return samples.Count(s => s.State == "Full") >= 24; }, TimeSpan.FromMinutes(10)));
            Sample[] seen;
            lock (samples) seen = [.. samples];

            var deployed = Array.FindIndex(seen, s => s.State != "Armed");
            Assert.True(deployed > 0);
            Assert.All(seen[..deployed], s => Assert.True(s.Height > 7450));
            Assert.InRange(seen[deployed].Height, 7300, 7500);
            // In this order, none skipped but the line stretch's 0.7 s, which a sample may miss.
            var states = seen.Select(s => s.State).Distinct().Where(s => s != "LineStretch");
            Assert.Equal(["Armed", "Reefed", "Disreefing", "Full"], states.ToArray());

            var open = seen.Where(s => s.State == "Full").ToArray()[^12..];
            Assert.All(open, s =>
            {
                var terminal = Math.Sqrt(2 * s.Mass * 9.81 / (s.Density * s.CdA));
                Assert.InRange(s.Speed, 0.9 * terminal, 1.1 * terminal);
            });
            Assert.All(open, s => Assert.InRange(s.Speed, 5, 15));
        }
        finally
        {
            if (!game.HasExited) game.Kill();
        }
    }
}
