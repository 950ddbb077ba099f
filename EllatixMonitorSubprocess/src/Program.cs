using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Ellatix.Monitor.Common;
using Microsoft.Win32.SafeHandles;

namespace Ellatix.Monitor.Subprocess;

/// <summary>
/// The crash monitor's helper, which 013's Monitor starts beside the game as
/// <c>Ellatix.Monitor.Subprocess {game's process id}</c> with the client end of its pipe in
/// <c>PipeServerHandle</c> and, optionally, a file for its own messages in <c>DebugLogPath</c>.
/// From the pipe it takes the log file's options, the collector's options and the game's log
/// messages (see <see cref="PacketHeader"/>), and writes the messages to the log. On its standard
/// input it answers each request with one line: <c>Stop</c> (the game's clean end: it exits 0),
/// <c>FirstChance</c> and <c>LastChance</c> (a dump of the game with dotnet-dump). When the game
/// ends without Stop, it writes the game's crash tail beside the log and exits.
/// </summary>
internal static class Program
{
    /// <summary>The exit codes; Monitor names the same.</summary>
    private enum ErrorCode
    {
        NoError = 0,
        MissingArguments = 1
    }

    /// <summary>The header of a log message packet, as MonitorLoggerProvider writes it.</summary>
    private const int MessageHeader = 3;

    /// <summary>Milliseconds the crash path waits for the rest of the game's messages on the pipe.</summary>
    private const int PipeDrainTimeOut = 3000;

    private static int _gameId;
    private static string _gameStamp = MonitorFileNames.ProcessStamp;
    private static DebugLog _debugLog = null!;
    private static readonly object _logLock = new();
    private static LoggerOptions? _loggerOptions;
    private static SessionLog? _log;
    /// <summary>Messages that came before the Logger packet named the file.</summary>
    private static readonly List<string> _early = new();
    private static CollectorOptions? _collectorOptions;

    /// <summary>The client end of Monitor's pipe.</summary>
    private static SafePipeHandle _pipe = null!;
    /// <summary>Held while a packet is read past its first byte.</summary>
    private static readonly object _packetLock = new();
    /// <summary>Packets read so far, and whether the reader waits for the next one.</summary>
    private static long _packets;
    private static volatile bool _awaitingPacket;
    private static readonly ManualResetEventSlim _pipeEnded = new();

    private static PosixSignalRegistration[] _signals = [];

    private static readonly object _finishLock = new();
    private static bool _finished;

    public static int Main(string[] args)
    {
        string? pipeHandle = Environment.GetEnvironmentVariable("PipeServerHandle");
        if (args.Length < 1 || !int.TryParse(args[0], out _gameId) || !nint.TryParse(pipeHandle, out _))
        {
            Console.Error.WriteLine("Usage: Ellatix.Monitor.Subprocess <process id>, with the monitor's pipe in PipeServerHandle.");
            return (int)ErrorCode.MissingArguments;
        }

        _debugLog = new DebugLog(Environment.GetEnvironmentVariable("DebugLogPath"));
        // What a terminal or a supervisor sends the game's whole process group (Ctrl+C, a closed
        // terminal, SIGTERM) leaves the helper running: it ends with the game, after what the
        // game's end calls for.
        _signals = new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM, PosixSignal.SIGHUP }
            .Select(signal => PosixSignalRegistration.Create(signal, context => context.Cancel = true)).ToArray();
        Process? game = null;
        try
        {
            game = Process.GetProcessById(_gameId);
            _gameStamp = MonitorFileNames.Stamp(game.StartTime);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            _debugLog.Write($"Process {_gameId} is not running.");
        }
        _debugLog.Write($"Ellatix.Monitor subprocess started for process {_gameId} (started {_gameStamp}).");

        _pipe = new SafePipeHandle(nint.Parse(pipeHandle), true);
        new Thread(ReadPackets) { IsBackground = true, Name = "Pipe" }.Start();
        // The game's end shows as the end of this program's input, or, should that stay open, as
        // the process's exit.
        new Thread(() =>
        {
            try
            {
                game?.WaitForExit();
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
            }
            EndWithoutStop($"Process {_gameId} exited");
        }) { IsBackground = true, Name = "Game" }.Start();

        while (Console.In.ReadLine() is { } request)
        {
            switch (request.Trim())
            {
                case "Stop":
                    return Stop();
                case "FirstChance":
                    ReadSentPackets();
                    Answer(DumpCollector.Collect("FirstChance", _collectorOptions, o => o.FirstChance, _gameId, _debugLog));
                    break;
                case "LastChance":
                    ReadSentPackets();
                    Answer(DumpCollector.Collect("LastChance", _collectorOptions, o => o.LastChance, _gameId, _debugLog));
                    break;
                case "":
                    break;
                default:
                    Answer($"unknown request {request.Trim()}");
                    break;
            }
        }

        EndWithoutStop($"Process {_gameId} closed the monitor's input");
        return (int)ErrorCode.NoError;
    }

    private static void Answer(string line)
    {
        Console.Out.WriteLine(line);
        Console.Out.Flush();
    }

    /// <summary>
    /// Waits until the packets the game sent before its request are read: they are in the pipe
    /// already, so they are once the pipe holds no byte while no packet is being read (a packet's
    /// first byte is read before the lock is taken, the rest under it, and every packet has more
    /// than one byte). Where the pipe's bytes cannot be counted, once the reader, having read a
    /// packet, waits for the next at two looks 20 ms apart without one coming. Half a second at most.
    /// </summary>
    private static void ReadSentPackets()
    {
        long seen = -1;
        for (long deadline = Environment.TickCount64 + 500; Environment.TickCount64 < deadline && !_pipeEnded.IsSet;)
        {
            int waiting;
            lock (_packetLock)
            {
                waiting = PipeBytes.Waiting(_pipe);
                if (waiting == 0)
                {
                    return;
                }
                if (waiting < 0)
                {
                    long packets = Interlocked.Read(ref _packets);
                    if (_awaitingPacket && packets > 0 && packets == seen)
                    {
                        return;
                    }
                    seen = _awaitingPacket ? packets : -1;
                }
            }
            Thread.Sleep(waiting < 0 ? 20 : 1);
        }
    }

    /// <summary>
    /// The game's clean end: the messages it sent before asking are written, the log is closed
    /// and the answer given.
    /// </summary>
    private static int Stop()
    {
        bool ending;
        lock (_finishLock)
        {
            ending = _finished;
            _finished = true;
        }
        if (ending)
        {
            // The game's end is being handled, which ends this program.
            Thread.Sleep(Timeout.Infinite);
        }

        ReadSentPackets();
        lock (_logLock)
        {
            _log?.Dispose();
            _log = null;
        }
        _debugLog.Write("Stop.");
        Answer("done");
        _debugLog.Dispose();
        return (int)ErrorCode.NoError;
    }

    /// <summary>
    /// The game ended without Stop: the rest of its messages are written, then its last log lines
    /// from the crash-tail ring beside the log, and this program ends.
    /// </summary>
    private static void EndWithoutStop(string reason)
    {
        lock (_finishLock)
        {
            if (_finished)
            {
                return;
            }
            _finished = true;
        }

        try
        {
            _debugLog.Write($"{reason} without Stop.");
            // The game's end closes the pipe, after whatever it still held is read.
            _pipeEnded.Wait(PipeDrainTimeOut);
            lock (_logLock)
            {
                WriteCrashTail();
                _log?.Dispose();
                _log = null;
            }
        }
        catch (Exception ex)
        {
            _debugLog.Write($"Writing the crash tail failed: {ex}");
        }
        _debugLog.Dispose();
        Environment.Exit((int)ErrorCode.NoError);
    }

    private static void WriteCrashTail()
    {
        if (_loggerOptions is not { } options)
        {
            _debugLog.Write("No log file was named, so there is no crash tail.");
            return;
        }

        string ringPath = MonitorFileNames.CrashTailRing(options.LogFilePath);
        string tailPath = MonitorFileNames.CrashTail(options.LogFilePath, _gameStamp, _gameId);
        int lines = CrashTailSnapshot.TryWrite(ringPath, tailPath);
        string told = lines switch
        {
            > 0 => $"its last {lines} log lines are in {Path.GetFileName(tailPath)}",
            0 => "its crash tail holds no line",
            CrashTailSnapshot.NoTail => $"it left no crash tail in {Path.GetFileName(ringPath)}",
            _ => $"its crash tail {Path.GetFileName(ringPath)} could not be read"
        };
        string message = $"Ellatix.Monitor: process {_gameId} ended without stopping its monitor; {told}.";
        _log?.WriteLine(message);
        _debugLog.Write(message);

        // A ring that could not be read stays for a look; read or empty, it goes.
        if (lines != CrashTailSnapshot.SnapshotFailed)
        {
            TryDelete(ringPath);
        }

        // The crash tails beside the log are kept as its archives are, the oldest going first.
        if (options.MaxArchives > 0)
        {
            string name = Path.GetFileNameWithoutExtension(options.LogFilePath);
            var tails = Directory.GetFiles(Path.GetDirectoryName(tailPath)!, name + ".*.log")
                .Where(path => MonitorFileNames.OwnedSuffix(path, name) is [var stamp, var id] && MonitorFileNames.IsStamp(stamp) && int.TryParse(id, out _))
                .Order(StringComparer.Ordinal)
                .ToArray();
            foreach (var old in tails.SkipLast(options.MaxArchives))
            {
                TryDelete(old);
            }
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Reads the packets on the pipe until it closes, as Monitor and its logger write them.</summary>
    private static void ReadPackets()
    {
        try
        {
            using var pipe = new AnonymousPipeClientStream(PipeDirection.In, _pipe);
            using var reader = new BinaryReader(pipe);
            Span<byte> header = stackalloc byte[sizeof(int)];
            while (true)
            {
                _awaitingPacket = true;
                int first = pipe.ReadByte();
                if (first < 0)
                {
                    _debugLog.Write("The pipe closed.");
                    return;
                }

                lock (_packetLock)
                {
                    _awaitingPacket = false;
                    header[0] = (byte)first;
                    pipe.ReadExactly(header[1..]);
                    if (!ReadPacket(BinaryPrimitives.ReadInt32LittleEndian(header), reader))
                    {
                        return;
                    }
                    Interlocked.Increment(ref _packets);
                }
            }
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or ObjectDisposedException)
        {
            _debugLog.Write($"The pipe closed ({ex.Message}).");
        }
        catch (Exception ex)
        {
            _debugLog.Write($"Reading the pipe failed: {ex}");
        }
        finally
        {
            _awaitingPacket = true;
            _pipeEnded.Set();
        }
    }

    /// <summary>Reads the rest of the packet <paramref name="header"/> begins; false past one it does not know.</summary>
    private static bool ReadPacket(int header, BinaryReader reader)
    {
        switch (header)
        {
            case (int)PacketHeader.Logger:
                OpenLog(new LoggerOptions { LogFilePath = reader.ReadString(), CacheCount = reader.ReadInt32(), MaxArchives = reader.ReadInt32() });
                return true;
            case (int)PacketHeader.Collector:
                var collector = new CollectorOptions
                {
                    DumpPath = reader.ReadString(),
                    FirstChance = (DumpType)reader.ReadInt32(),
                    LastChance = (DumpType)reader.ReadInt32(),
                    KeepCount = reader.ReadInt32(),
                    Timeout = reader.ReadInt32()
                };
                _collectorOptions = collector;
                _debugLog.Write($"Dumps go to {collector.DumpPath}: first chance {collector.FirstChance}, last chance {collector.LastChance}, {collector.KeepCount} kept.");
                return true;
            case MessageHeader:
                WriteMessage(reader.ReadString());
                return true;
            default:
                // Past a packet it does not know the reader cannot find the next one.
                _debugLog.Write($"Unknown packet {header}: the pipe is read no further.");
                return false;
        }
    }

    private static void OpenLog(LoggerOptions options)
    {
        lock (_logLock)
        {
            _log?.Dispose();
            _log = null;
            _loggerOptions = options;
            try
            {
                _log = new SessionLog(options);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _debugLog.Write($"The log file {options.LogFilePath} could not be made: {ex.Message}");
                return;
            }
            _debugLog.Write($"Logging to {options.LogFilePath}, {options.CacheCount} lines cached, {options.MaxArchives} archives kept.");
            _log.WriteLine($"Ellatix.Monitor subprocess started for process {_gameId}.");
            foreach (var message in _early)
            {
                _log.WriteLine(message);
            }
            _early.Clear();
        }
    }

    private static void WriteMessage(string message)
    {
        lock (_logLock)
        {
            if (_log is not null)
            {
                _log.WriteLine(message);
            }
            else if (_loggerOptions is null && _early.Count < 10000)
            {
                _early.Add(message);
            }
        }
    }
}
