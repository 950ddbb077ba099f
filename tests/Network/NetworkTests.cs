using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using DORDEREN;
using Xunit;

namespace Tests.Network;

/// <summary>
/// Two games on 127.0.0.1, each a process with a temporary home under the tests' display: the host's
/// settings host once its system loads, the client's join it. The commands that must wait for the
/// join are typed into a game's console window as a player types them (the toggle key, a click on
/// the input line, the line's keys), sent to its window through X11; each game's log is its output.
/// </summary>
[Collection("Start")]
public class NetworkTests
{
    [Fact]
    public void AClientJoinsTheHostItsChatAndThePlayersArriveAndNetstopEndsBothSessions()
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;

        using var host = new Game($"nethost 127.0.0.1 {port} 2");
        host.WaitFor("Game started");
        using var client = new Game($"netjoin 127.0.0.1 {port}");
        client.WaitFor("Game joined");

        client.Type("netchat hello");
        host.WaitFor("[Client player] hello");
        client.WaitFor("[Client player] hello");
        client.Type("netdebug");
        client.WaitFor("| Host player ", " host ");
        client.WaitFor("| Client player ", " client ");

        host.Type("netstop");
        host.WaitFor("Stopped network game");
        client.WaitFor("Server/Host shutting down");
    }

    private sealed class Game : IDisposable
    {
        private static long _time = Environment.TickCount64;
        private readonly Process _process;
        private readonly List<string> _lines = [];
        private readonly nint _display = XOpenDisplay(0);

        public Game(string onLoad)
        {
            var home = Directory.CreateTempSubdirectory("network").FullName;
            var folder = Directory.CreateDirectory(Path.Combine(home, "Documents", Constants.MY_GAMES_FOLDER, Constants.APP_NAME_SHORT)).FullName;
            File.WriteAllText(Path.Combine(folder, "settings.toml"),
                $"[display]\nantialiasing = \"MultisampleX4\"\n\n[system]\nselectSystemOnStart = false\n\n[console]\nonLoad = [\"{onLoad}\"]\n");
            var start = new ProcessStartInfo("dotnet", "DORDEREN.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
            start.Environment["HOME"] = home;
            _process = Process.Start(start)!;
            _process.OutputDataReceived += (_, e) =>
            {
                // The console's lines read "hh:mm:ss LEVEL message", coloured.
                if (e.Data != null)
                    lock (_lines) _lines.Add(Regex.Replace(Regex.Replace(e.Data, @"\e\[[0-9;]*m", ""), @"^\d\d:\d\d:\d\d +\w+ ", ""));
            };
            _process.BeginOutputReadLine();
        }

        public void WaitFor(params string[] parts) =>
            Assert.True(SpinWait.SpinUntil(() => Logged(parts), TimeSpan.FromMinutes(2)), $"'{string.Join("…", parts)}' missing");

        private bool Logged(params string[] parts)
        {
            lock (_lines) return _lines.Any(line => line.StartsWith(parts[0]) && parts.All(line.Contains));
        }

        /// <summary>
        /// With the mouse off every window the toggle key opens the console; a click activates its input
        /// line (at the bottom of the console's default 400×300 window at 60,60), and keys sent at once
        /// land in one frame, which submits the line.
        /// </summary>
        public void Type(string line)
        {
            var window = FindWindow();
            if (!Logged("console opened"))
            {
                Send(window, MOTION_NOTIFY, 0, 0, 5000, 5000);
                Send(window, KEY_PRESS, Keycode("grave"), SHIFT_MASK);
                Send(window, KEY_RELEASE, Keycode("grave"), SHIFT_MASK);
                WaitFor("console opened");
            }
            Send(window, MOTION_NOTIFY, 0, 0, 150, 332);
            Send(window, BUTTON_PRESS, 1, 0, 150, 332);
            Send(window, BUTTON_RELEASE, 1, BUTTON1_MASK, 150, 332);
            foreach (var key in line)
            {
                var keycode = Keycode(key == ' ' ? "space" : key.ToString());
                Send(window, KEY_PRESS, keycode, 0, flush: false);
                Send(window, KEY_RELEASE, keycode, 0, flush: false);
            }
            XFlush(_display);
        }

        private void Send(nint window, int type, uint detail, uint state, int x = 0, int y = 0, bool flush = true)
        {
            var e = new XInputEvent { Type = type, Window = window, Time = (nint)Interlocked.Increment(ref _time), X = x, Y = y, State = state, Detail = detail, SameScreen = 1 };
            XSendEvent(_display, window, false, 0, ref e);
            if (!flush) return;
            XFlush(_display);
            // A frame or more passes, so the game sees each step on its own.
            Thread.Sleep(1000);
        }

        private uint Keycode(string keysym) => XKeysymToKeycode(_display, XStringToKeysym(keysym));

        /// <summary>The game's window carries the process id of the game.</summary>
        private nint FindWindow()
        {
            var pidAtom = XInternAtom(_display, "_NET_WM_PID", false);
            XQueryTree(_display, XDefaultRootWindow(_display), out _, out _, out var children, out var count);
            var found = (nint)0;
            for (var i = 0; i < count && found == 0; i++)
            {
                var child = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                if (XGetWindowProperty(_display, child, pidAtom, 0, 1, false, 0, out _, out _, out var items, out _, out var pid) == 0 && pid != 0)
                {
                    if (items == 1 && Marshal.ReadInt64(pid) == _process.Id) found = child;
                    XFree(pid);
                }
            }
            if (children != 0) XFree(children);
            Assert.NotEqual(0, found);
            return found;
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill(true);
            _process.Dispose();
            XCloseDisplay(_display);
        }
    }

    private const int KEY_PRESS = 2, KEY_RELEASE = 3, BUTTON_PRESS = 4, BUTTON_RELEASE = 5, MOTION_NOTIFY = 6;
    private const uint SHIFT_MASK = 1, BUTTON1_MASK = 0x100;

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
    [DllImport(X11)] private static extern int XGetWindowProperty(nint display, nint window, nint property, long offset, long length, bool delete, nint type, out nint actualType, out int actualFormat, out ulong items, out ulong bytesAfter, out nint data);
    [DllImport(X11)] private static extern int XFree(nint data);
    [DllImport(X11)] private static extern nint XInternAtom(nint display, string name, bool onlyIfExists);
    [DllImport(X11)] private static extern nint XStringToKeysym(string name);
    [DllImport(X11)] private static extern byte XKeysymToKeycode(nint display, nint keysym);
    [DllImport(X11)] private static extern int XSendEvent(nint display, nint window, bool propagate, long eventMask, ref XInputEvent e);
    [DllImport(X11)] private static extern int XFlush(nint display);
}
