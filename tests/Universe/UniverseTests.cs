using System.Diagnostics;
using System.Runtime.InteropServices;
using DORDEREN;
using Xunit;

namespace Tests.Flight;

/// <summary>
/// The universe as the README starts it (see tests/Start): the game as its own process under the
/// tests' Xvfb display, its settings' onLoad lines run once the default system is up, a line typed
/// into its console window through X11 as tests/Network types one, its log read from its output.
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
            "[display]\nantialiasing = \"MultisampleX4\"\n\n[system]\nselectSystemOnStart = false\n\n" +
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
            var window = FindWindow(display);
            Send(display, window, MOTION_NOTIFY, 0, 0, 5000, 5000);
            Send(display, window, KEY_PRESS, Keycode(display, "z"), 0);
            Send(display, window, KEY_RELEASE, Keycode(display, "z"), 0);
            Send(display, window, KEY_PRESS, Keycode(display, "Control_L"), 0);
            Send(display, window, KEY_RELEASE, Keycode(display, "Control_L"), CONTROL_MASK);
            XCloseDisplay(display);
            var save = Path.Combine(Constants.DocumentsFolderPath, "saves", "flight", "universe.xml");
            if (File.Exists(save)) File.Delete(save);

            Type(lines, "save flight", "simspeed 1000", "time");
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

    private static long _time = Environment.TickCount64;

    /// <summary>
    /// With the pointer off every window the toggle key opens the console; a click on its input line
    /// (at the bottom of the ImGui stand-in's 400×300 window at 60,60) activates it, and the keys,
    /// sent at once with rising times, land in one frame.
    /// </summary>
    private static void Type(List<string> lines, params string[] typed)
    {
        var display = XOpenDisplay(0);
        try
        {
            var window = FindWindow(display);
            Send(display, window, MOTION_NOTIFY, 0, 0, 5000, 5000);
            Send(display, window, KEY_PRESS, Keycode(display, "grave"), SHIFT_MASK);
            Send(display, window, KEY_RELEASE, Keycode(display, "grave"), SHIFT_MASK);
            Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Any(text => text.Contains("console opened")); }, TimeSpan.FromMinutes(1)));
            Send(display, window, MOTION_NOTIFY, 0, 0, 150, 332);
            Send(display, window, BUTTON_PRESS, 1, 0, 150, 332);
            Send(display, window, BUTTON_RELEASE, 1, BUTTON1_MASK, 150, 332);
            foreach (var line in typed)
            {
                foreach (var key in line.Select(letter => letter == ' ' ? "space" : letter.ToString()).Append("Return"))
                {
                    Send(display, window, KEY_PRESS, Keycode(display, key), 0, flush: false);
                    Send(display, window, KEY_RELEASE, Keycode(display, key), 0, flush: false);
                }
                XFlush(display);
                Thread.Sleep(1000);
            }
        }
        finally
        {
            XCloseDisplay(display);
        }
    }

    private static void Send(nint display, nint window, int type, uint detail, uint state, int x = 0, int y = 0, bool flush = true)
    {
        var e = new XInputEvent { Type = type, Window = window, Time = (nint)Interlocked.Increment(ref _time), X = x, Y = y, State = state, Detail = detail, SameScreen = 1 };
        XSendEvent(display, window, false, 0, ref e);
        if (!flush) return;
        XFlush(display);
        // A frame or more passes, so the game sees each step on its own.
        Thread.Sleep(1000);
    }

    private static uint Keycode(nint display, string keysym) => XKeysymToKeycode(display, XStringToKeysym(keysym));

    private static nint FindWindow(nint display)
    {
        XQueryTree(display, XDefaultRootWindow(display), out _, out _, out var children, out var count);
        var found = (nint)0;
        for (var i = 0; i < count && found == 0; i++)
        {
            var child = Marshal.ReadIntPtr(children, i * IntPtr.Size);
            if (XFetchName(display, child, out var name) != 0 && name != 0)
            {
                if (Marshal.PtrToStringUTF8(name) == Constants.APP_NAME_FULL) found = child;
                XFree(name);
            }
        }
        if (children != 0) XFree(children);
        return found;
    }

    private const int KEY_PRESS = 2, KEY_RELEASE = 3, BUTTON_PRESS = 4, BUTTON_RELEASE = 5, MOTION_NOTIFY = 6;
    private const uint SHIFT_MASK = 1, CONTROL_MASK = 4, BUTTON1_MASK = 0x100;

    /// <summary>XKeyEvent, XButtonEvent and XMotionEvent share this layout up to the key, button or hint.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 192)]
    private struct XInputEvent
    {
        [FieldOffset(0)] public int Type;
        [FieldOffset(32)] public nint Window;
        [FieldOffset(56)] public nint Time;
        [FieldOffset(64)] public int X;
        [FieldOffset(68)] public int Y;
        [FieldOffset(80)] public uint State;
        [FieldOffset(84)] public uint Detail;
        [FieldOffset(88)] public int SameScreen;
    }

    private const string X11 = "libX11.so.6";
    [DllImport(X11)] private static extern nint XOpenDisplay(nint name);
    [DllImport(X11)] private static extern int XCloseDisplay(nint display);
    [DllImport(X11)] private static extern nint XDefaultRootWindow(nint display);
    [DllImport(X11)] private static extern int XQueryTree(nint display, nint window, out nint root, out nint parent, out nint children, out int count);
    [DllImport(X11)] private static extern int XFetchName(nint display, nint window, out nint name);
    [DllImport(X11)] private static extern int XFree(nint data);
    [DllImport(X11)] private static extern nint XStringToKeysym(string name);
    [DllImport(X11)] private static extern byte XKeysymToKeycode(nint display, nint keysym);
    [DllImport(X11)] private static extern int XSendEvent(nint display, nint window, bool propagate, long eventMask, ref XInputEvent e);
    [DllImport(X11)] private static extern int XFlush(nint display);
}
