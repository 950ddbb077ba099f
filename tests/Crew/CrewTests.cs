using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DORDEREN;
using Ellatix.Numerics;
using Xunit;
using static Tests.X11;

namespace Tests.Crew;

/// <summary>
/// The crew as a player meets them, in the game started as the README starts it (see
/// tests/Universe): time stopped, the start vehicle Rocket with Hunter in its pod's seat, in a
/// 1280×720 window, the orbit camera turned by the settings' onLoad line so the pod shows in front
/// of the other parts and clear of the HUD; the startup hook ("crew") tells where the pod is on the
/// screen. Clicks reach the window through X11, lines its console, and what they did is read back
/// from game saves.
/// </summary>
[Collection("Start")]
public class CrewTests
{
    /// <summary>
    /// A right click on the pod opens its part window, whose door button ("EVA Hunter") puts the
    /// kitten outside as a vehicle of its own, controlled, with the seat empty and the roster
    /// saying EVA; a game saved then and loaded again brings it back there, and it flies on next to
    /// the pod with no error.
    /// </summary>
    [Fact]
    public void AKittenGoesOnEvaThroughThePodsDoorAndStaysThereThroughAGameSave()
    {
        Directory.CreateDirectory(Constants.DocumentsFolderPath);
        File.WriteAllText(Path.Combine(Constants.DocumentsFolderPath, "settings.toml"),
            "[display]\nwidth = 1280\nheight = 720\nposX = 0\nposY = 0\nmode = \"Windowed\"\nantialiasing = \"MultisampleX4\"\n\n[interface]\nwelcomePopup = false\n\n" +
            "[system]\nselectSystemOnStart = false\ndisplayChangelogOnChange = false\n\n" +
            "[console]\nonLoad = [ \"camera orbit 5.5 0.5 3\" ]\n");
        var saves = Path.Combine(Constants.DocumentsFolderPath, "saves");
        foreach (var save in (string[])["eva", "evaback"])
            if (Directory.Exists(Path.Combine(saves, save))) Directory.Delete(Path.Combine(saves, save), true);
        var lines = new List<string>();
        var start = new ProcessStartInfo("dotnet", "DORDEREN.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(StartupHook).Assembly.Location;
        start.Environment["TESTS_ACT"] = "crew";
        using var game = Process.Start(start)!;
        game.OutputDataReceived += (_, line) => { lock (lines) lines.Add(line.Data ?? ""); };
        game.BeginOutputReadLine();
        var display = XOpenDisplay(0);
        try
        {
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Any(line => line.StartsWith("tests: crew pod at")); }, TimeSpan.FromMinutes(5)));
            string pod;
            lock (lines) pod = lines.Single(line => line.StartsWith("tests: crew pod at"));
            var at = pod["tests: crew pod at ".Length..].Split(',').Select(int.Parse).ToArray();
            var window = FindGameWindow(display, game.Id);

            // The pointer on the pod, a right click; the part window opens 60 px right of and above
            // it, its door button on the eleventh row, under the radiation's three and the parachute's three.
            Send(display, window, MOTION_NOTIFY, 0, 0, at[0], at[1]);
            Send(display, window, BUTTON_PRESS, 3, 0, at[0], at[1], flush: false);
            Send(display, window, BUTTON_RELEASE, 3, BUTTON3_MASK, at[0], at[1]);
            var (buttonX, buttonY) = (at[0] + 100, at[1] + 225);
            Send(display, window, MOTION_NOTIFY, 0, 0, buttonX, buttonY);
            Send(display, window, BUTTON_PRESS, 1, 0, buttonX, buttonY, flush: false);
            Send(display, window, BUTTON_RELEASE, 1, BUTTON1_MASK, buttonX, buttonY);
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Any(line => line.Contains("Controlling 'Hunter'")); }, TimeSpan.FromMinutes(1)));

            ToggleConsole(display, window);
            foreach (var line in (string[])["save eva", "load eva", "simspeed 1", "save evaback"])
            {
                TypeInConsole(display, window, line);
                Thread.Sleep(2000);
            }
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(saves, "evaback", "universe.xml")), TimeSpan.FromMinutes(1)));
            Thread.Sleep(1000);

            foreach (var save in (string[])["eva", "evaback"])
            {
                var universe = XDocument.Load(Path.Combine(saves, save, "universe.xml")).Root!;
                var vehicles = universe.Descendants("Vehicle").ToDictionary(vehicle => (string)vehicle.Attribute("Id")!);
                Assert.Equal("HunterKitten", (string?)vehicles["Hunter"].Attribute("Character"));
                Assert.Equal("KittenBackPackPart", (string?)vehicles["Hunter"].Element("RootPartRef")!.Attribute("InstanceOf"));
                Assert.Empty(vehicles["Rocket"].Descendants("IVASeatData"));
                Assert.Equal("EVA", (string?)universe.Element("KittenRoster")!.Elements("Kitten")
                    .Single(kitten => (string)kitten.Attribute("Name")! == "Hunter").Attribute("AssignedVehicleId"));
                // Out of the pod's hatch: 1.3 m off its side, the pod 5.8 m ahead of the vehicle's
                // centre of mass.
                var (hunter, rocket) = (Position(vehicles["Hunter"]), Position(vehicles["Rocket"]));
                var apart = Math.Sqrt(Enumerable.Range(0, 3).Sum(i => (hunter[i] - rocket[i]) * (hunter[i] - rocket[i])));
                Assert.InRange(apart, 5.0, 7.0);
            }
            lock (lines)
            {
                Assert.Contains(lines, line => line.Contains("finished loading save game 'eva'"));
                Assert.DoesNotContain(lines, line => line.Contains("xception") || line.Contains("NaN"));
            }
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
        }
    }

    /// <summary>
    /// With Hunter in the start vehicle's seat and the interface's "Crew Portrait Cameras" on, one
    /// portrait viewport renders and the crew canvas shows its image where the portrait goes (not
    /// the canvas's background, as beside it); with the setting off none renders and the canvas
    /// shows its background there. The startup hook ("portraits") turns the setting and tells
    /// where the canvas is.
    /// </summary>
    [Fact]
    public void TheCrewCanvasShowsTheSeatedKittensPortraitWhileTheSettingIsOn()
    {
        Directory.CreateDirectory(Constants.DocumentsFolderPath);
        File.WriteAllText(Path.Combine(Constants.DocumentsFolderPath, "settings.toml"),
            "[display]\nantialiasing = \"MultisampleX4\"\n\n[interface]\nwelcomePopup = false\n\n" +
            "[system]\nselectSystemOnStart = false\ndisplayChangelogOnChange = false\n");
        var lines = new List<string>();
        var start = new ProcessStartInfo("dotnet", "DORDEREN.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(StartupHook).Assembly.Location;
        start.Environment["TESTS_ACT"] = "portraits";
        using var game = Process.Start(start)!;
        game.OutputDataReceived += (_, line) => { lock (lines) lines.Add(line.Data ?? ""); };
        game.BeginOutputReadLine();
        var display = XOpenDisplay(0);
        try
        {
            foreach (var (setting, rendering) in (ValueTuple<string, int>[])[("on", 1), ("off", 0)])
            {
                Match state = Match.Empty;
                Assert.True(SpinWait.SpinUntil(() =>
                {
                    lock (lines) state = lines.Select(line => Regex.Match(line, $@"^tests: portraits {setting}, (\d+) rendering, canvas at (\d+),(\d+) size (\d+),(\d+)$")).FirstOrDefault(match => match.Success) ?? Match.Empty;
                    return state.Success;
                }, TimeSpan.FromMinutes(5)));
                Assert.Equal(rendering, int.Parse(state.Groups[1].Value));
                var (x, y, width, height) = (int.Parse(state.Groups[2].Value), int.Parse(state.Groups[3].Value), int.Parse(state.Groups[4].Value), int.Parse(state.Groups[5].Value));
                // The square portrait spans the canvas less its side margins (13% of the width each)
                // under a top margin of 11% of the height; its middle, and the left margin at that height.
                var window = FindGameWindow(display, game.Id);
                var middle = y + (int)(0.11 * height + 0.37 * width);
                Assert.Equal(rendering == 1, Pixel(display, window, x + width / 2, middle) != Pixel(display, window, x + (int)(0.065 * width), middle));
            }
            lock (lines) Assert.DoesNotContain(lines, line => line.Contains("xception"));
        }
        finally
        {
            XCloseDisplay(display);
            game.Kill();
        }
    }

    /// <summary>
    /// A seat's rotation turns the kitten's body axes (forward +X, up -Z, as its physics body) onto
    /// the seat's: with the default axes it turns nothing.
    /// </summary>
    [Fact]
    public void ASeatWithTheDefaultAxesSeatsTheKittenUnturned()
    {
        var seat = (IVASeat)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(IVASeat));
        seat.ForwardAxisAsmb = new double3(1, 0, 0);
        seat.UpAxisAsmb = new double3(0, 0, -1);
        var rotation = (doubleQuat)typeof(IVASeat).GetMethod("SeatToAsmbRotation", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(seat, null)!;
        Assert.Equal(1.0, Math.Abs(rotation.W), 6);
    }

    /// <summary>The colour of one pixel of the window.</summary>
    private static ulong Pixel(nint display, nint window, int x, int y)
    {
        var image = XGetImage(display, window, x, y, 1, 1, ~0UL, 2);
        var pixel = XGetPixel(image, 0, 0) & 0xFFFFFF;
        XDestroyImage(image);
        return pixel;
    }

    /// <summary>A saved vehicle's place around its body (its analytic state), in metres.</summary>
    private static double[] Position(XElement vehicle)
    {
        var position = vehicle.Element("AnalyticState")!.Element("PositionCci")!;
        return [.. ((string[])["X", "Y", "Z"]).Select(axis => double.Parse((string)position.Attribute(axis)!))];
    }
}
