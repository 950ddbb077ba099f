using System.Diagnostics;
using System.Xml.Linq;
using DORDEREN;
using Xunit;
using static Tests.X11;

namespace Tests.Map;

/// <summary>
/// The map as a player uses it, in the game started as the README starts it (see tests/Universe):
/// time stopped, the start vehicle Rocket on its 400 km circular orbit around Earth, the map
/// entered and seen from straight above the orbit by the settings' onLoad lines (the first enters
/// the map, which sets its default view, the second turns the view). The map follows the vehicle,
/// so it is the window's centre; Earth is found by its lit disc and its orbit is the circle of
/// the vehicle's distance around Earth's centre. Clicks reach the window through X11, and what they
/// did is read back from a save.
/// </summary>
[Collection("Start")]
public class MapTests
{
    private const double ORBIT_RADIUS = 6771e3, EARTH_RADIUS = 6371e3, EARTH_MU = 5.97219e24 * 6.6743e-11;

    /// <summary>
    /// A click on Earth targets it (the body under the cursor's ray is resolved as the cursor's
    /// target), and a Ctrl+double click on it brings it to the centre of the map.
    /// </summary>
    [Fact]
    public void AClickOnEarthTargetsItAndACtrlDoubleClickCentresIt()
    {
        var lines = new List<string>();
        using var game = StartGame(lines);
        var display = XOpenDisplay(0);
        try
        {
            var window = FindGameWindow(display, game.Id);
            var (centreX, centreY, orbitRadius) = FindOrbit(display, window);
            var (earthX, earthY) = ((int)centreX, (int)(centreY - orbitRadius));
            Assert.False(CentreLit(display, window));

            Click(display, window, earthX, earthY, 0);
            Send(display, window, BUTTON_PRESS, 1, CONTROL_MASK, earthX, earthY, false);
            Send(display, window, BUTTON_RELEASE, 1, CONTROL_MASK | BUTTON1_MASK, earthX, earthY, false);
            Send(display, window, BUTTON_PRESS, 1, CONTROL_MASK, earthX, earthY, false);
            Send(display, window, BUTTON_RELEASE, 1, CONTROL_MASK | BUTTON1_MASK, earthX, earthY);
            Assert.True(SpinWait.SpinUntil(() => CentreLit(display, window), TimeSpan.FromSeconds(30)));

            var rocket = Save(game, lines, display, window, "mappicked").Descendants("TargetId").Single();
            Assert.Equal("Earth", rocket.Value);
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
        }
    }

    /// <summary>
    /// A left click on a point of the vehicle's orbit makes a burn there; dragging its retrograde
    /// handle past the prograde one gives it a prograde delta-v, and the orbit predicted after it
    /// reaches higher: its apoapsis, opposite the burn, is a point of the plan where a second click
    /// makes a second burn, half the predicted orbit's period after the first.
    /// </summary>
    [Fact]
    public void AClickOnTheOrbitMakesABurnWhoseProgradeDeltaVRaisesThePredictedApoapsis()
    {
        var lines = new List<string>();
        using var game = StartGame(lines);
        var display = XOpenDisplay(0);
        try
        {
            var window = FindGameWindow(display, game.Id);
            // Ten steps of the wheel zoom the map in to about three times the size.
            Send(display, window, MOTION_NOTIFY, 0, 0, 900, 560);
            for (var i = 0; i < 10; i++)
                Send(display, window, BUTTON_PRESS, 4, 0, 900, 560);
            var (centreX, centreY, orbitRadius) = FindOrbit(display, window);
            var (earthX, earthY) = (centreX, centreY - orbitRadius);
            var (burnX, burnY) = (earthX + orbitRadius, earthY);
            Click(display, window, (int)burnX, (int)burnY, 0);

            // The handles stand an arrow's length from the node along the orbit (a fixed share of
            // the node's distance from the camera); here the vehicle moves down the screen. Held a
            // few seconds three arrow lengths past the prograde handle, the drag adds delta-v (how much depends on the frame rate).
            XGetWindowAttributes(display, window, out var attributes);
            var focal = attributes.Height / 2.0 / Math.Tan(25.0 * Math.PI / 180.0);
            var arrow = 0.06 * focal * Math.Sqrt(1.0 + Math.Pow((burnX - centreX) / focal, 2.0) + Math.Pow((burnY - centreY) / focal, 2.0));
            Send(display, window, MOTION_NOTIFY, 0, 0, (int)(burnX - 6.0), (int)(burnY - arrow));
            Send(display, window, BUTTON_PRESS, 1, 0, (int)(burnX - 6.0), (int)(burnY - arrow));
            Send(display, window, MOTION_NOTIFY, 0, BUTTON1_MASK, (int)burnX, (int)(burnY + 4.0 * arrow));
            Thread.Sleep(10000);
            Send(display, window, BUTTON_RELEASE, 1, BUTTON1_MASK, (int)burnX, (int)(burnY + 4.0 * arrow));

            var burn = Assert.Single(Burns(Save(game, lines, display, window, "mapburn")));
            Assert.InRange(burn.DeltaV, 100.0, 3000.0);

            // Vis-viva from the circular speed plus the delta-v: the predicted orbit's apoapsis
            // and period.
            var speed = Math.Sqrt(EARTH_MU / ORBIT_RADIUS) + burn.DeltaV;
            var semiMajorAxis = 1.0 / (2.0 / ORBIT_RADIUS - speed * speed / EARTH_MU);
            var apoapsis = 2.0 * semiMajorAxis - ORBIT_RADIUS;
            var period = 2.0 * Math.PI * Math.Sqrt(Math.Pow(semiMajorAxis, 3.0) / EARTH_MU);
            Click(display, window, (int)Math.Round(earthX - orbitRadius * apoapsis / ORBIT_RADIUS), (int)Math.Round(earthY), 0);

            var burns = Burns(Save(game, lines, display, window, "mapchained"));
            Assert.Equal(2, burns.Length);
            Assert.Equal(burn.Time, burns[0].Time);
            // Within a fiftieth of the period: the drag's delta-v is not wholly prograde nor the
            // start orbit wholly circular, which moves the apoapsis a little from the burn's
            // opposite point.
            Assert.InRange(burns[1].Time - burns[0].Time, 0.48 * period, 0.52 * period);
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
        }
    }

    /// <summary>
    /// The grid pass draws Earth's plane over the map while the interface's mapGridToggle is on
    /// (the default), and draws nothing outside the map: the startup hook turns the setting off in
    /// the map, and on again once M has left it for the orbit camera, set off the orbit's plane
    /// (where the plane would show around the vehicle). The lower half of the window (the alerts
    /// stand above it) changes with the first, not with the second.
    /// </summary>
    [Fact]
    public void TheGridDrawsInTheMapOnlyWhileTheSettingIsOn()
    {
        var lines = new List<string>();
        using var game = StartGame(lines, mapGrid: true, act: "grid", onLoad: "\"camera orbit 0.5 0.5 1.5\", ");
        var display = XOpenDisplay(0);
        try
        {
            var window = FindGameWindow(display, game.Id);
            uint[] After(string line)
            {
                Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Any(l => l.StartsWith(line)); }, TimeSpan.FromMinutes(5)));
                Thread.Sleep(1000);
                return LowerHalf(display, window);
            }
            var mapOn = After("tests: grid on");
            var mapOff = After("tests: grid off");
            Send(display, window, MOTION_NOTIFY, 0, 0, 5000, 5000);
            SendKey(display, window, "m", 0);
            var outOff = After("tests: grid off out of the map");
            var outOn = After("tests: done");

            Assert.InRange(mapOn.Zip(mapOff).Count(pair => pair.First != pair.Second), 1000, int.MaxValue);
            Assert.Equal(outOff, outOn);
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
        }
    }

    /// <summary>The pixels of the window's lower half.</summary>
    private static uint[] LowerHalf(nint display, nint window)
    {
        XGetWindowAttributes(display, window, out var attributes);
        var (width, height) = (attributes.Width, attributes.Height / 2);
        var image = XGetImage(display, window, 0, height, width, height, ~0UL, 2);
        var pixels = new uint[width * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                pixels[y * width + x] = (uint)XGetPixel(image, x, y) & 0xFFFFFF;
        XDestroyImage(image);
        return pixels;
    }

    /// <summary>
    /// With the lower stage staged off, sent on a polar orbit from the point opposite the vehicle
    /// and targeted, the map marks their closest approach a quarter orbit on with its carets: filled
    /// triangles in the orbits' magenta, where the orbit lines and the other markers are strokes.
    /// </summary>
    [Fact]
    public void ATargetsClosestApproachIsMarkedOnTheVehiclesTrajectory()
    {
        var lines = new List<string>();
        using var game = StartGame(lines, act: "approach");
        var display = XOpenDisplay(0);
        try
        {
            var window = FindGameWindow(display, game.Id);
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Contains("tests: targeted"); }, TimeSpan.FromMinutes(2)));
            Assert.True(SpinWait.SpinUntil(() => FilledMagenta(display, window), TimeSpan.FromMinutes(2)));
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
        }
    }

    /// <summary>Whether a 5 by 5 pixel square of the window is all magenta.</summary>
    private static bool FilledMagenta(nint display, nint window)
    {
        XGetWindowAttributes(display, window, out var attributes);
        var image = XGetImage(display, window, 0, 0, attributes.Width, attributes.Height, ~0UL, 2);
        var magenta = new bool[attributes.Width, attributes.Height];
        for (var y = 0; y < attributes.Height; y++)
            for (var x = 0; x < attributes.Width; x++)
            {
                var pixel = XGetPixel(image, x, y);
                magenta[x, y] = ((pixel >> 16) & 0xFF) > 200 && ((pixel >> 8) & 0xFF) < 80 && (pixel & 0xFF) > 200;
            }
        XDestroyImage(image);
        for (var y = 0; y + 5 <= attributes.Height; y++)
            for (var x = 0; x + 5 <= attributes.Width; x++)
                if (Enumerable.Range(0, 25).All(i => magenta[x + i % 5, y + i / 5]))
                    return true;
        return false;
    }

    /// <summary>
    /// The game as its own process, its output gathered, once it controls its start vehicle in the
    /// map; the map grid off unless asked for (FindOrbit takes the widest lit run for Earth's disc,
    /// and the grid's lines run wider) and the ocean off (lit by the Sun alone, it leaves the
    /// night side of the disc unlit) and the costly passes off (on lavapipe slow frames stretch the
    /// map's moves), this assembly as its startup hook doing what "act" names
    /// when it is not null, and the onLoad lines given run before those entering the map.
    /// </summary>
    private static Process StartGame(List<string> lines, bool mapGrid = false, string? act = null, string onLoad = "")
    {
        Directory.CreateDirectory(Constants.DocumentsFolderPath);
        File.WriteAllText(Path.Combine(Constants.DocumentsFolderPath, "settings.toml"),
            "[display]\nwidth = 1280\nheight = 720\nposX = 0\nposY = 0\nmode = \"Windowed\"\nantialiasing = \"MultisampleX4\"\n\n" +
            "[system]\nselectSystemOnStart = false\ncheckForUpdates = false\ndisplayChangelogOnChange = false\n\n[graphics]\nocean = false\nambientOcclusion = false\nlightSystemShadows = false\nvesselCascadeShadows = false\nterrainShadows = false\n" +
            "cascadedShadowMapSize = 1024\nterrainShadowMapSize = 1024\nLightAtlasShadowMapSize = 1024\nglobalBloom = false\nthresholdBloom = false\n\n" +
            "[interface]\nwelcomePopup = false\n" +
            $"mapGridToggle = {(mapGrid ? "true" : "false")}\n\n" +
            $"[console]\nonLoad = [ {onLoad}\"camera map 0 1.5707963 3\", \"camera map 0 1.5707963 3\" ]\n");
        var info = new ProcessStartInfo("dotnet", "DORDEREN.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        if (act is not null)
        {
            info.Environment["DOTNET_STARTUP_HOOKS"] = typeof(StartupHook).Assembly.Location;
            info.Environment["TESTS_ACT"] = act;
        }
        var game = Process.Start(info)!;
        game.OutputDataReceived += (_, line) => { lock (lines) lines.Add(line.Data ?? ""); };
        game.BeginOutputReadLine();
        Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Any(line => line.Contains("Controlling 'Rocket'")); }, TimeSpan.FromMinutes(5)));
        // Some frames for the map's move onto the vehicle.
        Thread.Sleep(10000);
        return game;
    }

    /// <summary>
    /// The window's centre and the orbit's radius in pixels: Earth's disc is the widest run of lit
    /// pixels in a row (lone stars are single ones, the alerts' letters narrow), its half width
    /// Earth's radius. Seen off the axis, the
    /// disc stretches away from the centre, so its width, not its height, gives the scale. Only the
    /// middle quarter of the width is read, below the top sixth: the HUD's canvases and the menu
    /// bar stand around it (the game time's at the top, the navball's at the bottom left and the
    /// flight canvas at the bottom right reach into the middle half, and their lit edges run wider
    /// than Earth's disc).
    /// </summary>
    private static (double X, double Y, double OrbitRadius) FindOrbit(nint display, nint window)
    {
        XGetWindowAttributes(display, window, out var attributes);
        var image = XGetImage(display, window, 0, 0, attributes.Width, attributes.Height, ~0UL, 2);
        var widest = 0;
        for (var y = attributes.Height / 6; y < attributes.Height; y++)
        {
            var run = 0;
            for (var x = attributes.Width * 3 / 8; x < attributes.Width * 5 / 8; x++)
            {
                var pixel = XGetPixel(image, x, y);
                run = ((pixel >> 16) & 0xFF) + ((pixel >> 8) & 0xFF) + (pixel & 0xFF) > 120 ? run + 1 : 0;
                widest = Math.Max(widest, run);
            }
        }
        XDestroyImage(image);
        Assert.True(widest > 50, "Earth's disc is not in the map");
        return (attributes.Width / 2.0, attributes.Height / 2.0, widest / 2.0 * ORBIT_RADIUS / EARTH_RADIUS);
    }

    private static void Click(nint display, nint window, int x, int y, uint state)
    {
        Send(display, window, MOTION_NOTIFY, 0, state, x, y);
        Send(display, window, BUTTON_PRESS, 1, state, x, y);
        Send(display, window, BUTTON_RELEASE, 1, state | BUTTON1_MASK, x, y);
    }

    /// <summary>
    /// The console's "save" line, the save read back once written; a click off the console leaves
    /// its input line, so the toggle closes it again.
    /// </summary>
    private static XDocument Save(Process game, List<string> lines, nint display, nint window, string name)
    {
        var file = Path.Combine(Constants.DocumentsFolderPath, "saves", name, "universe.xml");
        if (File.Exists(file)) File.Delete(file);
        int Count(string text) { lock (lines) return lines.Count(line => line.Contains(text)); }
        var (opened, closed) = (Count("console opened"), Count("console closed"));
        ToggleConsole(display, window);
        Assert.True(SpinWait.SpinUntil(() => Count("console opened") > opened, TimeSpan.FromMinutes(1)));
        TypeInConsole(display, window, $"save {name}");
        XDocument? save = null;
        Assert.True(SpinWait.SpinUntil(() =>
        {
            try { save = XDocument.Load(file); return true; }
            catch (Exception e) when (e is IOException or System.Xml.XmlException) { return false; }
        }, TimeSpan.FromMinutes(1)));
        Click(display, window, 900, 560, 0);
        ToggleConsole(display, window);
        Assert.True(SpinWait.SpinUntil(() => Count("console closed") > closed, TimeSpan.FromMinutes(1)));
        return save!;
    }

    /// <summary>The planned burns of the save's vehicle, in time order: their time in seconds and prograde delta-v.</summary>
    private static (double Time, double DeltaV)[] Burns(XDocument save) =>
    [
        .. save.Descendants("ManueverPlan").Elements("Burn").Select(burn => (
            (double)Int128.Parse(burn.Element("Time")!.Attribute("Nanos")!.Value) * 1e-9,
            double.Parse(burn.Element("DeltaVVlf")!.Attribute("X")!.Value, System.Globalization.CultureInfo.InvariantCulture))),
    ];
}
