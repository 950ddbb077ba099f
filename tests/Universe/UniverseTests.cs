using System.Diagnostics;
using DORDEREN;
using Xunit;

namespace Tests.Flight;

/// <summary>
/// The universe as the README starts it (see tests/Start): the game as its own process under the
/// tests' Xvfb display, its settings' onLoad lines run once the default system is up, its log read
/// from its standard output.
/// </summary>
[Collection("Start")]
public class UniverseTests
{
    /// <summary>
    /// The default system loads with the settings' start vehicle in it, on its start situation's
    /// orbit around the home planet and controlled; the simulation speed the onLoad lines set holds,
    /// and the solvers step it with no error.
    /// </summary>
    [Fact]
    public void TheDefaultSystemLoadsWithTheStartVehicleOnItsOrbitAndControlled()
    {
        Directory.CreateDirectory(Constants.DocumentsFolderPath);
        File.WriteAllText(Path.Combine(Constants.DocumentsFolderPath, "settings.toml"),
            "[display]\nantialiasing = \"MultisampleX4\"\n\n[system]\nselectSystemOnStart = false\n\n" +
            "[console]\nonLoad = [ \"simspeed 1000\", \"celestial Rocket\" ]\n");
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
            Assert.Contains(seen, line => line.Contains("set simulation speed to x1000"));
            Assert.Contains(seen, line => line.Contains("Vehicle 'Rocket'"));
            Assert.Contains(seen, line => line.Contains("Orbiting 'Earth'"));
            Assert.Contains(seen, line => line.Contains("SemiMajorAxis") && line.Contains("6771.00 km"));
            Assert.DoesNotContain(seen, line => line.Contains("ERROR") && !line.Contains("include path"));
        }
        finally
        {
            game.Kill();
        }
    }
}
