using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using DORDEREN;
using Xunit;
using static Tests.X11;

namespace Tests.Camera;

/// <summary>
/// The camera in flight, in the game started as the README starts it (see tests/Start), with this
/// assembly's StartupHook printing twice a second where the main camera is (TESTS_ACT "camera"):
/// its nearby body, altitude, latitude and longitude, and what it follows in which reference frame.
/// Lines reach the console through X11 as a player types them.
/// </summary>
[Collection("Start")]
public class CameraTests
{
    private static readonly Regex CameraLine = new(@"^tests: camera near (\w+) at ([-\d.]+) km, latitude ([-\d.]+), longitude ([-\d.]+), following (\w+) in (\w+)$");

    /// <summary>
    /// Following the start vehicle on its 400 km orbit, the camera's nearby body is Earth, 400 km
    /// below; `goto 10 20` follows Earth and puts the camera above latitude 10, longitude 20 at that
    /// altitude, where the orbit camera keeps it.
    /// </summary>
    [Fact]
    public void TheCameraKnowsEarthBelowTheStartVehicleAndGotoMovesItAboveALatitudeAndLongitude()
    {
        using var game = Start(out var lines);
        try
        {
            var (body, altitude, _, _, following, _) = Next(lines, game);
            Assert.Equal(("Earth", "Rocket"), (body, following));
            Assert.InRange(altitude, 399.0, 401.0);

            Type(game, lines, "goto 10 20");
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Any(line => line.Contains("set latitude to 10 and longitude to 20 on 'Earth'")); }, TimeSpan.FromMinutes(1)));
            // The orbit camera eases onto the new view over some seconds, then stays there.
            double latitude, longitude;
            var settled = DateTime.Now.AddMinutes(1);
            do (body, altitude, latitude, longitude, following, _) = Next(lines, game);
            while (!(altitude is >= 399.0 and <= 401.0) && DateTime.Now < settled);
            Assert.Equal(("Earth", "Earth"), (body, following));
            Assert.InRange(altitude, 399.0, 401.0);
            Assert.InRange(latitude, 9.9, 10.1);
            Assert.InRange(longitude, 19.9, 20.1);
            lock (lines) Assert.DoesNotContain(lines, line => line.Contains("Unhandled exception"));
        }
        finally
        {
            game.Kill();
        }
    }

    /// <summary>
    /// The camera-frame key (V by default, the one the welcome text names) moves the followed
    /// vehicle's orbit view to the next reference frame a vehicle takes, in the enum's order (Poles
    /// is a body's alone).
    /// </summary>
    [Fact]
    public void TheCameraFrameKeyMovesTheFollowedVehicleToTheNextReferenceFrame()
    {
        using var game = Start(out var lines);
        var display = XOpenDisplay(0);
        try
        {
            // A new vehicle's view starts in Poles, as every object's does.
            var after = new Dictionary<string, string>
                { ["Poles"] = "Stars", ["Stars"] = "Chase", ["Chase"] = "Surface", ["Surface"] = "Orbit", ["Orbit"] = "Parent", ["Parent"] = "Stars" };
            var (_, _, _, _, following, frame) = Next(lines, game);
            Assert.Equal(("Rocket", "Poles"), (following, frame));
            for (var i = 0; i < 6; i++)
            {
                var window = FindGameWindow(display, game.Id);
                Send(display, window, MOTION_NOTIFY, 0, 0, 5000, 5000);
                SendKey(display, window, "v", 0);
                Thread.Sleep(2000);
                var (_, _, _, _, _, next) = Next(lines, game);
                Assert.Equal(after[frame], next);
                frame = next;
            }
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
        }
    }

    /// <summary>
    /// The controlled vehicle destroyed as the Explosion Editor's button destroys it explodes: its
    /// 16 t of propellant route it to the conflagration, whose fireball volume stage, with no
    /// volume renderer, fires its fallback particles; frames run on with no exception.
    /// </summary>
    [Fact]
    public void AnExplodingVehicleFiresItsExplosionAndFramesRunOn()
    {
        using var game = Start(out var lines, act: "explode", settings: "[console]\nonLoad = [ \"simspeed 1\" ]\n");
        try
        {
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Any(line => line.StartsWith("tests: done")); }, TimeSpan.FromMinutes(3)));
            string[] seen;
            lock (lines) seen = [.. lines];
            Assert.Contains(seen, line => line.Contains("Vehicle 'Rocket' destroyed by Collision"));
            var before = int.Parse(Regex.Match(seen.Single(line => line.EndsWith("emitters before")), @"(\d+) emitters").Groups[1].Value);
            var after = seen.Select(line => Regex.Match(line, @"^tests: (\d+) emitters at frame (\d+)$")).Where(m => m.Success)
                .Select(m => (Emitters: int.Parse(m.Groups[1].Value), Frame: long.Parse(m.Groups[2].Value))).ToList();
            Assert.Contains(after, sample => sample.Emitters > before);
            Assert.True(after[^1].Frame > after[0].Frame);
            Assert.DoesNotContain(seen, line => line.Contains("Unhandled exception") || line.Contains("ExplosionSystem:"));
            Assert.False(game.HasExited);
        }
        finally
        {
            game.Kill();
        }
    }

    /// <summary>
    /// Seen from three Earth radii off Earth (following it), the start vehicle, thousands of
    /// kilometres away, is one glint instance of the distant rendering beside the Sun's while the
    /// settings show distant glints, and none once they do not.
    /// </summary>
    [Fact]
    public void AFarVehicleIsOneGlintInstanceWhileTheSettingShowsGlints()
    {
        using var game = Start(out var lines, act: "glints", settings: "[console]\nonLoad = [ \"follow Earth\" ]\n");
        try
        {
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Any(line => line.StartsWith("tests: done")); }, TimeSpan.FromMinutes(3)));
            int Count(string what) { lock (lines) return int.Parse(Regex.Match(lines.Single(line => line.EndsWith(what)), @"(\d+) instances").Groups[1].Value); }
            Assert.Equal(2, Count("instances with glints"));
            Assert.Equal(1, Count("instances without glints"));
        }
        finally
        {
            game.Kill();
        }
    }

    /// <summary>
    /// The game with the startup hook doing what act names, time stopped (unless the settings' lines
    /// run it) and no popup over the scene; its output lines gathered.
    /// </summary>
    internal static Process Start(out List<string> lines, string act = "camera", string settings = "")
    {
        Directory.CreateDirectory(Constants.DocumentsFolderPath);
        File.WriteAllText(Path.Combine(Constants.DocumentsFolderPath, "settings.toml"),
            "[display]\nantialiasing = \"MultisampleX4\"\n\n[system]\nselectSystemOnStart = false\ncheckForUpdates = false\ndisplayChangelogOnChange = false\n\n" +
            "[interface]\nwelcomePopup = false\n" + settings);
        var info = new ProcessStartInfo("dotnet", "DORDEREN.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        info.Environment["DOTNET_STARTUP_HOOKS"] = typeof(StartupHook).Assembly.Location;
        info.Environment["TESTS_ACT"] = act;
        var gathered = lines = [];
        var game = Process.Start(info)!;
        game.OutputDataReceived += (_, line) => { lock (gathered) gathered.Add(line.Data ?? ""); };
        game.BeginOutputReadLine();
        Assert.True(SpinWait.SpinUntil(() => { lock (gathered) return gathered.Contains("tests: ready"); }, TimeSpan.FromMinutes(5)));
        return game;
    }

    /// <summary>The hook's next camera line.</summary>
    internal static (string Body, double Altitude, double Latitude, double Longitude, string Following, string Frame) Next(List<string> lines, Process game)
    {
        int count;
        lock (lines) count = lines.Count;
        Match match = Match.Empty;
        Assert.True(SpinWait.SpinUntil(() =>
        {
            lock (lines) match = lines.Skip(count).Select(line => CameraLine.Match(line)).FirstOrDefault(m => m.Success) ?? Match.Empty;
            return match.Success || game.HasExited;
        }, TimeSpan.FromMinutes(1)));
        Assert.True(match.Success);
        double Number(int group) => double.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture);
        return (match.Groups[1].Value, Number(2), Number(3), Number(4), match.Groups[5].Value, match.Groups[6].Value);
    }

    /// <summary>Each line typed into the game's console window, which is then closed.</summary>
    internal static void Type(Process game, List<string> lines, params string[] typed)
    {
        var display = XOpenDisplay(0);
        try
        {
            var window = FindGameWindow(display, game.Id);
            int Count(string text) { lock (lines) return lines.Count(line => line.Contains(text)); }
            var (opened, closed) = (Count("console opened"), Count("console closed"));
            ToggleConsole(display, window);
            Assert.True(SpinWait.SpinUntil(() => Count("console opened") > opened, TimeSpan.FromMinutes(1)));
            foreach (var line in typed)
            {
                TypeInConsole(display, window, line);
                Thread.Sleep(1000);
            }
            // A click off the console leaves its input line, so the toggle closes it again.
            Send(display, window, MOTION_NOTIFY, 0, 0, 900, 560);
            Send(display, window, BUTTON_PRESS, 1, 0, 900, 560);
            Send(display, window, BUTTON_RELEASE, 1, BUTTON1_MASK, 900, 560);
            ToggleConsole(display, window);
            Assert.True(SpinWait.SpinUntil(() => Count("console closed") > closed, TimeSpan.FromMinutes(1)));
        }
        finally
        {
            XCloseDisplay(display);
        }
    }
}
