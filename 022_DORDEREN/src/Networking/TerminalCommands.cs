using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Ellatix.ImGuiApi.Abstractions;
using DORDEREN.Networking.Messages;
using static Ellatix.Logging.DefaultCategory;

namespace DORDEREN.Networking;

public static class TerminalCommands
{
    /// <summary>
    /// Column width for names; PadRight only pads, so names longer than 12 characters are not cut.
    /// </summary>
    private const int NAME_LENGTH = 12;

    public static void RegisterCommands(Program program)
    {
        Program.TerminalInterface.RegisterCommand((Action)OpenLogs, program);
        Program.TerminalInterface.RegisterCommand((Action)OpenCrashDumps, program);
        Program.TerminalInterface.RegisterCommand(Host, program);
        Program.TerminalInterface.RegisterCommand(Serve, program);
        Program.TerminalInterface.RegisterCommand(Join, program);
        Program.TerminalInterface.RegisterCommand(Stop, program);
        Program.TerminalInterface.RegisterCommand(Chat, program);
        Program.TerminalInterface.RegisterCommand(DebugInfo, program);
    }

    /// <summary>
    ///     Opens a folder path in file explorer
    /// </summary>
    /// <param name="folderPath"></param>
    private static void OpenExplorer(string folderPath)
    {
        if (!Directory.Exists(folderPath))
        {
            Log.Warning($"Folder does not exist: {folderPath}");
            return;
        }

        // With shell execute, a folder path is opened by the operating system's default handler
        // for folders.
        var startInfo = new ProcessStartInfo()
        {
            FileName = folderPath,
            UseShellExecute = true,
            Verb = "open",
        };

        Process.Start(startInfo);
    }

    [TerminalAction("openlogs", "Opens the log folder in file explorer")]
    private static void OpenLogs() => OpenExplorer(Constants.LogsFolderPath);

    [TerminalAction("opencrashdumps", "Opens the crash dumps folder in file explorer")]
    private static void OpenCrashDumps() => OpenExplorer(Constants.CrashDumpFolderPath);

    [TerminalAction("nethost",
        "start hosting a game on a specific ip and port")]
    private static void Host(string listenIp = "127.0.0.1", ushort listenPort = 50000,
        ushort maxNumberOfRemotePlayers = 10)
    {
        var startResult =
            Network.StartHost(new ServeOptions(listenIp, listenPort, maxNumberOfRemotePlayers), new PlayerInfo("Host player"));
        if (startResult == NetworkSession.StartNetworkResult.Success) Log.Info("Game started");
        else LogStartResult(startResult);
    }

    /// <summary>
    /// Unlike nethost, no PlayerInfo is passed, so no local player joins.
    /// </summary>
    [TerminalAction("netded",
        "start hosting a dedicated server game on a specific ip and port")]
    private static void Serve(string listenIp = "127.0.0.1", ushort listenPort = 50000,
        ushort maxNumberOfRemotePlayers = 10)
    {
        var startResult = Network.StartDedicatedServer(new ServeOptions(listenIp, listenPort,
            maxNumberOfRemotePlayers));
        if (startResult == NetworkSession.StartNetworkResult.Success) Log.Info("Game started");
        else LogStartResult(startResult);
    }

    [TerminalAction("netjoin", "Joins a game")]
    private static async Task Join(string hostIp = "127.0.0.1", ushort hostPort = 50000)
    {
        Log.Info($"Attempting to join game at {hostIp}:{hostPort}");
        var startResult =
            await Network.JoinGame(new ConnectOptions(hostIp, hostPort), new PlayerInfo("Client player"));
        if (startResult == NetworkSession.StartNetworkResult.Success) Log.Info("Game joined");
        else LogStartResult(startResult);
    }

    [TerminalAction("netstop", "Stops hosted game or disconnects from joined game")]
    private static void Stop()
    {
        Network.Shutdown();
        Log.Info("Stopped network game");
    }

    [TerminalAction("netchat", "Sends chat message to all players")]
    private static void Chat(string message)
    {
        // Chat is sent to the authority rather than broadcast directly.
        Dispatch.ToAuthority(new ChatRequestMessage(message));
    }

    [TerminalAction("netdebug", "Prints info about the network")]
    private static void DebugInfo(string code = "")
    {
        var table = new TableString();
        table.AddRow(TableString.Row.Create("Name".PadRight(NAME_LENGTH), "Status", "Client Id"));

        // Offline, a single row for the local player is shown with ClientId.Unconnected.
        if (Network.IsOffline) table.AddRow(ToRow(ClientId.Unconnected, new PlayerInfo("Local player")));
        else foreach (var (clientId, info) in Players.All) table.AddRow(ToRow(clientId, info));

        table.ToConsole("player");
    }

    private static TableString.Row ToRow(ClientId clientId, PlayerInfo info)
    {
        var statusString = "";
        // The authority row reads "host" if players exist and "dedicated server" if not; offline
        // it reads "single player", and every other row reads "client".
        if (clientId == Authority.GameAuthorityId)
        {
            if (Network.IsOnline)
            {
                if (Players.HasPlayers) statusString += "host";
                else statusString += "dedicated server";
            }
            else
            {
                statusString += "single player";
            }
        }
        else
        {
            statusString += "client";
        }

        // A null name becomes empty before padding, so the column stays aligned.
        return TableString.Row.Create((info.Name ?? "").PadRight(NAME_LENGTH), statusString,
            clientId.Value.ToString());
    }

    private static void LogStartResult(NetworkSession.StartNetworkResult startResult)
    {
        // A failure such as FailedToInitialiseNetworkSubsystem, for example when the port is in
        // use, appears only in debug output.
        Log.Debug($"{startResult}");
    }
}
