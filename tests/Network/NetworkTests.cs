using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using DORDEREN;
using Ellatix.RakNetApi;
using Ellatix.RakNetApi.Abstractions;
using Xunit;
using static Tests.X11;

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

    /// <summary>
    /// A peer that sends the host a message id the game has none for is refused as a message that
    /// failed to deserialise, not thrown out of the host's packet loop.
    /// </summary>
    [Fact]
    public unsafe void AHostRefusesAMessageOfAnUnknownId()
    {
        ushort port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = (ushort)((IPEndPoint)probe.Client.LocalEndPoint!).Port;

        using var host = new Game($"nethost 127.0.0.1 {port} 2");
        host.WaitFor("Game started");
        using var peer = RakNetLibrary.CreateInstance();
        peer.Startup(1, [new SocketDescriptor(AddressFamily.InterNetwork)], 0);
        peer.Connect("127.0.0.1\0"u8, port, default, null);
        Packet* accepted = null;
        Assert.True(SpinWait.SpinUntil(() => (accepted = peer.Receive()) != null, TimeSpan.FromMinutes(1)));
        peer.Send([200], PacketPriority.HighPriority, PacketReliability.ReliableOrdered, 0, new AddressOrGUID(accepted->Guid), false);
        peer.DeallocatePacket(accepted);
        host.WaitFor("Failed to deserialise message type 200");
    }

    private sealed class Game : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = [];
        private readonly nint _display = XOpenDisplay(0);

        public Game(string onLoad)
        {
            var home = Directory.CreateTempSubdirectory("network").FullName;
            var folder = Directory.CreateDirectory(Path.Combine(home, "Documents", Constants.MY_GAMES_FOLDER, Constants.APP_NAME_SHORT)).FullName;
            File.WriteAllText(Path.Combine(folder, "settings.toml"),
                $"[display]\nantialiasing = \"MultisampleX4\"\n\n[system]\nselectSystemOnStart = false\ndisplayChangelogOnChange = false\n\n[interface]\nwelcomePopup = false\n\n[console]\nonLoad = [\"{onLoad}\"]\n");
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
        /// The console opened once, then the line typed into it. A toggle sent in the frames right
        /// after the join is not taken, so, as a player would, it is pressed again while the
        /// console stays shut.
        /// </summary>
        public void Type(string line)
        {
            var window = FindWindow();
            if (!Logged("console opened"))
                Assert.True(SpinWait.SpinUntil(() =>
                {
                    ToggleConsole(_display, window);
                    return SpinWait.SpinUntil(() => Logged("console opened"), TimeSpan.FromSeconds(20));
                }, TimeSpan.FromMinutes(2)), "'console opened' missing");
            TypeInConsole(_display, window, line);
        }

        private nint FindWindow()
        {
            var found = FindGameWindow(_display, _process.Id);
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
}
