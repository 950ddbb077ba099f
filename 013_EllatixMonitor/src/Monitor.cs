/*
 * Runs a helper process beside this one for log writing and crash dumps, and falls back to
 * in-process file logging when the helper cannot be found or started. The constructor opens the
 * outbound pipe first, then extracts the helper from embedded resources and launches it with the
 * pipe's client handle. AddLogger and AddCollector then send their settings as binary packets over
 * that pipe. Dump requests and the stop request go instead as text lines over the helper's
 * standard input, and each waits for one reply line bounded by TimeOut. First-chance and
 * last-chance dumps share one throttle that allows a single dump per ten-second timer period.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using Ellatix.Monitor.Logging;
using Ellatix.Logging;
using Ellatix.Monitor.Common;

namespace Ellatix.Monitor;

public class Monitor : IDisposable
{
    /// <summary>
    /// Period in milliseconds of the timer that re-arms the dump throttle; it is also the timer's
    /// first due time.
    /// </summary>
    private const int ThrottleExpiration = 10000;
    /// <summary>
    /// Milliseconds to wait for each reply line from the helper and for its exit in Stop; also the
    /// cancel delay of each token source.
    /// </summary>
    private const int TimeOut = 1000;

    private enum ErrorCode
    {
        NoError = 0,
        MissingArguments = 1
    }

    public bool SubprocessRunning => _monitorProcess != null && !_monitorProcess.HasExited;
    public int SubprocessExitCode
    {
        get
        {
            if (_monitorProcess == null)
            {
                // -1 when no helper was started or Stop has already cleared it.
                return -1;
            }

            return _monitorProcess.ExitCode;
        }
    }

    private CancellationTokenSource _cancellation;
    private Process? _monitorProcess;
    private Timer _throttleTimer;
    /// <summary>
    /// Starts signaled so the first dump is allowed at once; each successful WaitOne(0) unsignals
    /// it until the timer next sets it.
    /// </summary>
    private AutoResetEvent _throttleResetEvent;
    private LogCategory _monitorLog;

    public MonitorLoggerProvider LogProvider;

    private LoggerOptions? _loggerOptions;
    private CollectorOptions? _collectorOptions;
    private bool _dumpToolWarningShown;

    public Monitor(string debugLogPath = "")
    {
        // The pipe must exist before Start so its client handle can be passed in the helper's
        // environment.
        PipeServer.Start();
        _monitorLog = LogCategory.Make("Monitor");
        LogProvider = new MonitorLoggerProvider();
        _cancellation = new CancellationTokenSource(TimeOut);
        _throttleResetEvent = new AutoResetEvent(true);
        // The timer's state is the event itself; every ThrottleExpiration ms it sets the event,
        // whether or not a dump was taken.
        _throttleTimer = new Timer((state) => { ((AutoResetEvent?)state)?.Set(); }, _throttleResetEvent, ThrottleExpiration, ThrottleExpiration);
        Start(debugLogPath);
    }

    public void Dispose()
    {
        // Stop runs first, while the process object and its event subscriptions are still live,
        // before the objects it uses are disposed.
        Stop();
        _cancellation.Dispose();
        _monitorProcess?.Dispose();
        _throttleTimer.Dispose();
        _throttleResetEvent.Dispose();
        LogProvider.Dispose();
    }

    public void AddLogger(LoggerOptions loggerOptions)
    {
        _loggerOptions = loggerOptions;

        // Without a running helper, lines are written by this process through the fallback file
        // logger instead.
        if (!SubprocessRunning)
        {
            LogProvider.AddFallbackFileLogger(loggerOptions);
        }
        else
        {
            // The helper reads the log's last lines from this ring when this process ends
            // without stopping it.
            LogProvider.AddCrashTail(MonitorFileNames.CrashTailRing(loggerOptions.LogFilePath));

            // Field order here (header, path, cache count, archive count) is the packet layout;
            // the helper's reader must read them in the same order.
            PipeServer.PacketWriter.Write((int)PacketHeader.Logger);
            PipeServer.PacketWriter.Write(loggerOptions.LogFilePath);
            PipeServer.PacketWriter.Write(loggerOptions.CacheCount);
            PipeServer.PacketWriter.Write(loggerOptions.MaxArchives);
            PipeServer.SendPacket();
        }
    }

    public void AddCollector(CollectorOptions collectorOptions)
    {
        _collectorOptions = collectorOptions;

        // Handlers are subscribed even when no helper runs, so exceptions still get logged; only
        // the dump request needs the helper.
        if (_collectorOptions.Value.FirstChance != DumpType.None)
        {
            AppDomain.CurrentDomain.FirstChanceException += OnFirstChance;
        }
        if (_collectorOptions.Value.LastChance != DumpType.None)
        {
            AppDomain.CurrentDomain.UnhandledException += OnLastChance;
        }
        if (!SubprocessRunning)
        {
            return;
        }

        // Packet: header, dump path, first-chance and last-chance dump types as ints, keep count,
        // timeout.
        PipeServer.PacketWriter.Write((int)PacketHeader.Collector);
        PipeServer.PacketWriter.Write(collectorOptions.DumpPath);
        PipeServer.PacketWriter.Write((int)collectorOptions.FirstChance);
        PipeServer.PacketWriter.Write((int)collectorOptions.LastChance);
        PipeServer.PacketWriter.Write(collectorOptions.KeepCount);
        PipeServer.PacketWriter.Write(collectorOptions.Timeout);
        PipeServer.SendPacket();
    }

    private void Start(string debugLogPath)
    {
        if (_monitorProcess != null && SubprocessRunning)
        {
            Stop();
        }

        // Runtime identifier used only to find the helper under runtimes/<rid>/native; any OS
        // other than Linux or macOS is taken as Windows x64.
        string runtime = "win-x64";
        if (OperatingSystem.IsLinux())
        {
            runtime = "linux-x64";
        }
        else if (OperatingSystem.IsMacOS())
        {
            // No reason yet to actually care about x64 mac.
            runtime = "osx-arm64";
        }

        string binDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
        string subprocessBin = "Ellatix.Monitor.Subprocess";
        string ext = OperatingSystem.IsWindows() ? ".exe" : "";
        // The helper is first extracted into the base directory; ExtractResource returns the
        // target path even when extraction fails, so an older copy already there is still used.
        string bin = ExtractResource(binDir, subprocessBin + ext);
        if (!File.Exists(bin))
        {
            _monitorLog.Info($"Monitor subprocess not found in base directory, checking runtimes/{runtime}/native.");
            // Plain concatenation relies on binDir ending with a directory separator, as
            // AppDomain's BaseDirectory normally does.
            string toolDir = binDir + "runtimes/" + runtime + "/native";
            bin = ExtractResource(toolDir, subprocessBin + ext);
        }

        // Returning here leaves _monitorProcess null, so SubprocessRunning stays false and
        // AddLogger chooses the fallback logger.
        if (!File.Exists(bin))
        {
            _monitorLog.Error($"Ellatix.Monitor subprocess could not be found. Using fallback logging option.");
            return;
        }

        _monitorLog.Info($"Running Monitor subprocess from {binDir}.");
        // The helper gets this process's id as its only argument; stdin and stdout are redirected
        // for the text command channel.
        var processInfo = new ProcessStartInfo
        {
            Arguments = $"{Environment.ProcessId}",
            CreateNoWindow = true,
            FileName = bin,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = binDir
        };
        // The handle is an empty string when the pipe was never started.
        processInfo.Environment["PipeServerHandle"] = PipeServer.GetPipeStreamHandle();
        // The helper is a framework-dependent program: it runs on the .NET this process runs on,
        // wherever that is installed.
        string dotnetRoot = Path.GetFullPath(Path.Combine(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "../../.."));
        // GetRuntimeDirectory ends in shared/Microsoft.NETCore.App/<version>/, so three levels up
        // is the .NET root; e.g. /usr/share/dotnet/shared/Microsoft.NETCore.App/<version>/ gives
        // /usr/share/dotnet. It is passed on only when the caller set no DOTNET_ROOT and that
        // folder holds host/fxr.
        if (Environment.GetEnvironmentVariable("DOTNET_ROOT") is null && Directory.Exists(Path.Combine(dotnetRoot, "host", "fxr")))
        {
            processInfo.Environment["DOTNET_ROOT"] = dotnetRoot;
        }

        // An empty string means no debug log path is handed to the helper.
        if (debugLogPath != string.Empty)
        {
            processInfo.Environment["DebugLogPath"] = debugLogPath;
        }

        try
        {
            // Process.Start throws Win32Exception when the file cannot be executed; that case
            // joins the null result below.
            _monitorProcess = Process.Start(processInfo);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            _monitorProcess = null;
        }

        if (_monitorProcess == null)
        {
            _monitorLog.Warning($"Monitor subprocess ({bin}) could not be started. Falling back to logging and crash handling from the main process.");
            return;
        }

        // A helper that has already exited by now gets no exit or unload handlers, though its
        // stderr is still read below.
        if (SubprocessRunning)
        {
            _monitorProcess.Exited += OnMonitorExit;
            AppDomain.CurrentDomain.DomainUnload += OnUnload;
            _monitorLog.Info("Monitor subprocess started succesfully");
        }

        // Catch and log anything the monitor process writes to stderr (e.g. startup crashes)
        _monitorProcess.StandardError.ReadToEndAsync().ContinueWith(task =>
        {
            // ReadToEndAsync completes only when the helper closes stderr, normally at exit, so
            // everything it wrote is logged in one message.
            var errorOutput = task.Result;
            if (!string.IsNullOrEmpty(errorOutput))
            {
                _monitorLog.Warning($"Monitor subprocess error output: {errorOutput}");
            }
        });
    }

    public void Stop()
    {
        // After the first call _monitorProcess is null, so a second call, such as from Dispose
        // after OnUnload, does nothing.
        if (_monitorProcess != null)
        {
            // Handlers are removed before the stop request so the helper's expected exit does not
            // reach OnMonitorExit and an unload cannot re-enter Stop.
            AppDomain.CurrentDomain.DomainUnload -= OnUnload;
            _monitorProcess.Exited -= OnMonitorExit;

            // The exception handlers are removed only here, on the path where a helper was
            // started.
            if (_collectorOptions.HasValue)
            {
                if (_collectorOptions.Value.LastChance != DumpType.None)
                {
                    AppDomain.CurrentDomain.UnhandledException -= OnLastChance;
                }
                if (_collectorOptions.Value.FirstChance != DumpType.None)
                {
                    AppDomain.CurrentDomain.FirstChanceException -= OnFirstChance;
                }
            }

            if (SubprocessRunning)
            {
                // Text command over stdin; the helper's one reply line is logged.
                _monitorProcess.WriteLineSync("Stop");
                _monitorLog.Info($"Stopping monitor is {_monitorProcess.ReadLine(TimeOut, Cancellation)}.");
            }

            // After a normal exit, one more stdout line is read and logged if the helper left one.
            if (_monitorProcess.WaitForExit(TimeOut))
            {
                string msg = _monitorProcess.ReadLine(TimeOut, Cancellation);
                if (!string.IsNullOrEmpty(msg))
                {
                    _monitorLog.Info(msg);
                }
            }
            else
            {
                _monitorLog.Info($"Monitor process {_monitorProcess.Id} exit timeout. Force termination.");
                // Kills the whole process tree when the helper does not exit within TimeOut, and
                // waits for the kill to end it, so its exit code can be read.
                _monitorProcess.Kill(true);
                _monitorProcess.WaitForExit();
            }

            if (_monitorProcess.ExitCode != 0)
            {
                _monitorLog.Error($"Monitor process {_monitorProcess.Id} exited with error {_monitorProcess.ExitCode}");
            }
            else
            {
                _monitorLog.Error($"Monitor process {_monitorProcess.Id} exited successfully.");
            }
            _monitorProcess.Dispose();
            _monitorProcess = null;
        }
    }

    private void OnMonitorExit(object? sender, EventArgs e)
    {
        throw new Exception("Monitor exited early with exit code " + SubprocessExitCode);
    }

    private void OnFirstChance(object? sender, FirstChanceExceptionEventArgs e)
    {
        // Checked again here because the handler stays attached even if a later AddCollector call
        // sets FirstChance to None.
        if (!_collectorOptions.HasValue || _collectorOptions.Value.FirstChance == DumpType.None)
        {
            return;
        }

        // Every first-chance exception is logged; only the dump request below is throttled.
        _monitorLog.Error($"First chance exception {e.Exception}.");
        if (!SubprocessRunning)
        {
            return;
        }

        // WaitOne(0) does not block: it only takes the signal if it is set. E.g. with the timer
        // started at 0 s, exceptions at 1 s, 4 s and 12 s dump at 1 s and 12 s only, because the 4
        // s one comes before the 10 s tick. The window follows the timer, not the last dump.
        if (_throttleResetEvent.WaitOne(0))
        {
            CollectFirstChanceDump(e.Exception);
        }
    }

    private void OnLastChance(object? sender, UnhandledExceptionEventArgs e)
    {
        if (!_collectorOptions.HasValue || _collectorOptions.Value.LastChance == DumpType.None)
        {
            return;
        }

        _monitorLog.Error($"Unhandled exception {e.ExceptionObject}.");
        if (!SubprocessRunning)
        {
            return;
        }

        // Shares the event with first-chance dumps, so after a first-chance dump an unhandled
        // exception in the same period skips its dump.
        if (_throttleResetEvent.WaitOne(0))
        {
            CollectLastChanceDump(e.ExceptionObject);
        }
    }

    private void OnUnload(object? sender, EventArgs e)
    {
        _monitorLog.Info("Stopping monitor process.");
        Stop();
    }

    /// <summary>
    /// Collect first chance dump and throttle for a period of time.
    /// </summary>
    /// <param name="ex">Exception to attach as context.</param>
    private void CollectFirstChanceDump(Exception ex)
    {
        if (_monitorProcess != null && SubprocessRunning)
        {
            _monitorProcess.WriteLineSync("FirstChance");
            // ReadLine waits for the helper's one reply, bounded by TimeOut and a token from
            // Cancellation.
            LogCollectResponse("First chance dump", _monitorProcess.ReadLine(TimeOut, Cancellation));
        }
    }

    /// <summary>
    /// Collect last chance dump and throttle for a period of time.
    /// </summary>
    /// <param name="obj">Exception object to attach as context.</param>
    private void CollectLastChanceDump(object obj)
    {
        if (_monitorProcess != null && SubprocessRunning)
        {
            _monitorProcess.WriteLineSync("LastChance");
            LogCollectResponse("Last chance dump", _monitorProcess.ReadLine(TimeOut, Cancellation));
        }
    }

    /// <summary>
    /// Logs the response from the subprocess for a collected dump, with special
    /// handling of the response that indicates dotnet-dump is missing: rather
    /// than logging the miss as an exception event itself, the warning is
    /// surfaced once instead of flooding the log, since the missing tool can
    /// only fail to produce a dump each time it is attempted.
    /// </summary>
    /// <param name="kind">Description of the collection attempt.</param>
    /// <param name="response">Raw response from the subprocess.</param>
    private void LogCollectResponse(string kind, string response)
    {
        if (response == "dotnet-dump not installed")
        {
            if (!_dumpToolWarningShown)
            {
                _dumpToolWarningShown = true;
                _monitorLog.Warning("Crash dump skipped: dotnet-dump is not installed. Install it with 'dotnet tool install -g dotnet-dump' to capture crash dumps.");
            }
            return;
        }

        _monitorLog.Info($"{kind}: {response}.");
    }

    private CancellationTokenSource Cancellation
    {
        get
        {
            // TryReset succeeds only while the source has not been canceled; once its timeout has
            // fired, a new source with a fresh TimeOut delay replaces it.
            if (_cancellation.TryReset())
            {
                return _cancellation;
            }

            return _cancellation = new CancellationTokenSource(TimeOut);
        }
    }

    private string ExtractResource(string targetDir, string resourceName)
    {
        // Embedded resource names carry a .resources suffix after the file name, e.g.
        // Ellatix.Monitor.Subprocess.exe.resources.
        var manifestName = resourceName + ".resources";
        var outputPath = Path.Combine(targetDir, resourceName);

        try
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(manifestName);
            if (stream != null)
            {
                // ReadExactly throws EndOfStreamException, an IOException caught below, if the
                // stream yields fewer bytes than its Length.
                byte[] bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);
                // Written beside it and renamed over it, so a helper running from the file (another
                // game's) keeps its own and no start finds a half-written one; executable on Unix.
                string partPath = $"{outputPath}.{Environment.ProcessId}.part";
                try
                {
                    // The process id in the part file's name keeps two processes that extract into
                    // the same folder from writing to one file.
                    File.WriteAllBytes(partPath, bytes);
                    if (!OperatingSystem.IsWindows())
                    {
                        // Mode 755: the owner can read, write and execute; group and others can
                        // read and execute.
                        File.SetUnixFileMode(partPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
                    }
                    // Overwrite is true, so an existing helper file is replaced.
                    File.Move(partPath, outputPath, true);
                }
                finally
                {
                    // After a successful move the part file is gone and Delete finds nothing to
                    // remove; after a failure it removes the leftover.
                    File.Delete(partPath);
                }
            }
            else
            {
                _monitorLog.Error($"Missing executable resources {manifestName}");
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            _monitorLog.Error($"Access denied extracting {manifestName} to {outputPath} with {ex.Message}.");
        }
        catch (IOException ex)
        {
            _monitorLog.Error($"Error extracting {manifestName} to {outputPath} with {ex.Message}.");
        }

        return outputPath;
    }
}
