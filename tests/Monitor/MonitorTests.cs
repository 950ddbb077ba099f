using System.IO.Pipes;
using Ellatix.Logging;
using Ellatix.Monitor;
using Ellatix.Monitor.Common;
using Ellatix.Monitor.Logging;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Tests.Monitor;

/// <summary>
/// The monitor's pipe, its formatter and <see cref="LogCategory.Factory"/> are process-wide. The
/// helper, which the build embeds in the monitor, is extracted beside the tests.
/// </summary>
[Collection("LogCategory.Factory")]
public class MonitorTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("monitor").FullName;

    public void Dispose()
    {
        MonitorLogger.LogFormatter = null;
        Directory.Delete(_dir, true);
    }

    private static string[] ReadLines(string path)
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// A start without the helper: where Monitor writes it in the program's folder stands a folder,
    /// so it can neither write nor start it.
    /// </summary>
    private static void WithoutTheHelper(Action test)
    {
        var helper = Path.Combine(AppContext.BaseDirectory, "Ellatix.Monitor.Subprocess");
        File.Delete(helper);
        Directory.CreateDirectory(helper);
        try
        {
            test();
        }
        finally
        {
            Directory.Delete(helper);
        }
    }

    [Fact]
    public void WithoutItsHelperTheMonitorLogsToTheFallbackFileAndArchivesTheLastLog() => WithoutTheHelper(() =>
    {
        var logPath = Path.Combine(_dir, "game.log");
        File.WriteAllText(logPath, "last session");
        File.SetLastWriteTime(logPath, new DateTime(2024, 3, 5, 12, 0, 0));
        var archives = Directory.CreateDirectory(Path.Combine(_dir, "Archives")).FullName;
        foreach (var name in new[] { "Ellatix.240301.0.log", "Ellatix.240305.0.log", "Ellatix.240305.1.log" })
            File.WriteAllText(Path.Combine(archives, name), name);

        var previous = LogCategory.Factory;
        using var monitor = new Ellatix.Monitor.Monitor();
        try
        {
            Assert.False(monitor.SubprocessRunning);
            MonitorLogger.LogFormatter = (level, category, message) => $"{level} {category}: {message}";
            monitor.AddLogger(new LoggerOptions { LogFilePath = logPath, MaxArchives = 2 });
            LogCategory.Factory = LoggerFactory.Create(builder => builder.AddProvider(monitor.LogProvider));

            DefaultCategory.Log.Info("started");

            Assert.Equal(["Ellatix.Monitor Fallback file logger started.", "Information Default: started"], ReadLines(logPath));
            // The last log is archived under its own date with the next count; of the archives
            // there before, the oldest goes so that MaxArchives remain.
            Assert.Equal("last session", File.ReadAllText(Path.Combine(archives, "Ellatix.240305.2.log")));
            Assert.Equal(["Ellatix.240305.0.log", "Ellatix.240305.1.log", "Ellatix.240305.2.log"],
                Directory.GetFiles(archives).Select(Path.GetFileName).Order());
        }
        finally
        {
            LogCategory.Factory = previous;
        }
    });

    /// <summary>
    /// The helper built into the monitor's resource: the monitor extracts and starts it, the log
    /// lines cross the pipe into the log file it writes (the last log archived as the fallback
    /// logger does), and Stop ends it with 0; a clean end leaves no crash-tail ring.
    /// </summary>
    [Fact]
    public void TheMonitorStartsItsHelperWhichWritesTheLogUntilStopEndsItWithZero()
    {
        var logPath = Path.Combine(_dir, "game.log");
        File.WriteAllText(logPath, "last session");
        var previous = LogCategory.Factory;
        var captured = new Tests.Logging.CapturingProvider(LogLevel.Trace);
        try
        {
            using (var monitor = new Ellatix.Monitor.Monitor(Path.Combine(_dir, "monitor.log")))
            {
                Assert.True(monitor.SubprocessRunning);
                MonitorLogger.LogFormatter = (level, category, message) => $"{level} {category}: {message}";
                monitor.AddLogger(new LoggerOptions { LogFilePath = logPath, MaxArchives = 2 });
                LogCategory.Factory = LoggerFactory.Create(builder => builder.AddProvider(monitor.LogProvider).AddProvider(captured));
                Assert.True(File.Exists(Path.Combine(_dir, "game.tail")));

                DefaultCategory.Log.Info("started");
                DefaultCategory.Log.Warning("still going");
                monitor.Stop();
                Assert.False(monitor.SubprocessRunning);
            }

            Assert.Equal([$"Ellatix.Monitor subprocess started for process {Environment.ProcessId}.", "Information Default: started", "Warning Default: still going"], ReadLines(logPath));
            Assert.Equal("last session", File.ReadAllText(Directory.GetFiles(Path.Combine(_dir, "Archives")).Single()));
            var messages = captured.Entries.Where(entry => entry.Category == "Monitor").Select(entry => entry.Message).ToList();
            Assert.Contains("Stopping monitor is done.", messages);
            Assert.Contains(messages, message => message.StartsWith("Monitor process ") && message.EndsWith(" exited successfully."));
            Assert.False(File.Exists(Path.Combine(_dir, "game.tail")));
            // The helper's own messages go to the debug log the monitor names.
            Assert.Contains($" Ellatix.Monitor subprocess started for process {Environment.ProcessId} (started ", ReadLines(Path.Combine(_dir, "monitor.log"))[0]);
            Assert.EndsWith("Stop.", ReadLines(Path.Combine(_dir, "monitor.log"))[^1]);
        }
        finally
        {
            LogCategory.Factory = previous;
        }
    }

    /// <summary>
    /// A first-chance exception asks the helper for a dump: without dotnet-dump (as here and on
    /// CI) it answers so and the monitor warns that dumps need it; with it, the dump is written.
    /// </summary>
    [Fact]
    public void AFirstChanceExceptionAsksTheHelperForADumpWhichNeedsDotnetDump()
    {
        var previous = LogCategory.Factory;
        var captured = new Tests.Logging.CapturingProvider(LogLevel.Trace);
        try
        {
            using (var monitor = new Ellatix.Monitor.Monitor())
            {
                LogCategory.Factory = LoggerFactory.Create(builder => builder.AddProvider(captured));
                monitor.AddCollector(new CollectorOptions { DumpPath = Path.Combine(_dir, "dumps"), FirstChance = DumpType.Mini, KeepCount = 1 });
                try
                {
                    throw new InvalidOperationException("for a dump");
                }
                catch (InvalidOperationException)
                {
                }
                monitor.Stop();
            }

            var messages = captured.Entries.Where(entry => entry.Category == "Monitor").Select(entry => entry.Message).ToList();
            Assert.Contains(messages, message => message.StartsWith("First chance exception System.InvalidOperationException: for a dump"));
            Assert.Contains(messages, message => message == "Crash dump skipped: dotnet-dump is not installed. Install it with 'dotnet tool install -g dotnet-dump' to capture crash dumps."
                || message.StartsWith($"First chance dump: written to {Path.Combine(_dir, "dumps", "FirstChance.")}"));
        }
        finally
        {
            LogCategory.Factory = previous;
        }
    }

    /// <summary>
    /// A helper that does not exit on Stop in time (here held stopped with SIGSTOP) is killed, and
    /// Stop reads and logs the exit code the kill gave it.
    /// </summary>
    [Fact]
    public void StopKillsAHelperThatDoesNotExitAndLogsItsExitCode()
    {
        var previous = LogCategory.Factory;
        var captured = new Tests.Logging.CapturingProvider(LogLevel.Trace);
        try
        {
            using var monitor = new Ellatix.Monitor.Monitor();
            LogCategory.Factory = LoggerFactory.Create(builder => builder.AddProvider(captured));
            var helper = ((System.Diagnostics.Process)typeof(Ellatix.Monitor.Monitor).GetField("_monitorProcess", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(monitor)!).Id;
            System.Diagnostics.Process.Start("kill", $"-STOP {helper}")!.WaitForExit();

            monitor.Stop();
            Assert.Contains(captured.Entries, entry => entry.Message == $"Monitor process {helper} exited with error 137");
        }
        finally
        {
            LogCategory.Factory = previous;
        }
    }

    [Fact]
    public void LogMessagesCrossThePipeAsHeaderThreeAndTheFormattedText()
    {
        PipeServer.Start();
        // The server keeps its own copy of the client end: the test reads through it without owning
        // it, or both would close the one descriptor (the second time another pipe's, such as a
        // later monitor's helper's). Not disposed: a read pipe stream over a handle it does not
        // own does not return from Dispose.
        var client = new AnonymousPipeClientStream(PipeDirection.In, new Microsoft.Win32.SafeHandles.SafePipeHandle(nint.Parse(PipeServer.GetPipeStreamHandle()), false));
        var reader = new BinaryReader(client);
        var logger = new MonitorLoggerProvider().CreateLogger("Game");

        logger.LogWarning("as written");
        MonitorLogger.LogFormatter = (level, category, message) => $"{level} {category}: {message}";
        logger.LogError("formatted");

        Assert.Equal((3, "as written"), (reader.ReadInt32(), reader.ReadString()));
        Assert.Equal((3, "Error Game: formatted"), (reader.ReadInt32(), reader.ReadString()));
    }

    [Fact]
    public void AWrappedCrashTailReadsBackInLogOrderWithoutTornSlots()
    {
        var ringPath = Path.Combine(_dir, "Game.tail");
        var outputPath = Path.Combine(_dir, "tail.log");
        const int slotSize = 64;
        using (var ring = new CrashTailRing(ringPath, slotCount: 4, slotSize))
            ring.Preserve();

        // Lines 2 to 5 of a ring of four slots, the fifth written over the first, and a slot
        // whose length runs past it, as a write cut short leaves it.
        using (var file = new BinaryWriter(new FileStream(ringPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)))
        {
            foreach (var (slot, sequence, text) in new[] { (0, 5L, "line 5"), (1, 2L, "line 2"), (2, 3L, "line 3"), (3, 4L, "line 4") })
            {
                file.Seek(CrashTailRing.HeaderSize + slot * slotSize, SeekOrigin.Begin);
                file.Write(sequence);
                file.Write(slot == 2 ? slotSize : text.Length);
                file.Write(System.Text.Encoding.UTF8.GetBytes(text));
            }
        }

        Assert.Equal(3, CrashTailSnapshot.TryWrite(ringPath, outputPath));
        Assert.Equal(["[Ellatix.Monitor] the most recent 3 log lines - full history in Game", "line 2", "line 4", "line 5"], ReadLines(outputPath));

        // Lines written through the ring come back the same way: the newest that fit, in order,
        // one too long for its slot cut short with its marker.
        using (var ring = new CrashTailRing(ringPath, slotCount: 4, slotSize))
        {
            foreach (var line in new[] { "first", "second", "third", "fourth", new string('x', 100), "last" })
                ring.Write(line);
            ring.Preserve();
        }
        Assert.Equal(4, CrashTailSnapshot.TryWrite(ringPath, outputPath));
        Assert.Equal(["[Ellatix.Monitor] the most recent 4 log lines - full history in Game", "third", "fourth", new string('x', slotSize - CrashTailRing.SlotHeaderSize - 12) + " [truncated]", "last"], ReadLines(outputPath));

        // A ring closed without Preserve is a clean exit: no file, no tail.
        using (new CrashTailRing(ringPath, slotCount: 4, slotSize))
        {
        }
        Assert.False(File.Exists(ringPath));
        Assert.Equal(CrashTailSnapshot.NoTail, CrashTailSnapshot.TryWrite(ringPath, outputPath));
    }
}

/// <summary>
/// The game's crash as the README has it: the game started from the tests' folder (here with a
/// home of its own, so its logs are its own), killed (kill -9) once its first line is in its log;
/// its helper, left behind, writes the game's last lines from the crash-tail ring beside the log.
/// In the Start collection, which runs alone, as the game's helper is extracted beside the tests.
/// </summary>
[Collection("Start")]
public class MonitorCrashTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("monitorhome").FullName;

    public void Dispose() => Directory.Delete(_home, true);

    [Fact]
    public void AKilledGamesLastLinesAreReadBackByItsHelper()
    {
        // With no Documents folder the game would keep its logs under the working folder.
        var logs = Path.Combine(Directory.CreateDirectory(Path.Combine(_home, "Documents")).FullName, "My Games", DORDEREN.Constants.APP_NAME_SHORT, "logs");
        var logPath = Path.Combine(logs, "DORDEREN.log");
        var info = new System.Diagnostics.ProcessStartInfo("dotnet", "DORDEREN.dll -tests-crash") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        info.Environment["HOME"] = _home;
        using var game = System.Diagnostics.Process.Start(info)!;
        game.BeginOutputReadLine();
        try
        {
            Assert.True(SpinWait.SpinUntil(() => File.Exists(logPath) && Lines(logPath).Any(line => line.EndsWith("unknown option '-tests-crash'")), TimeSpan.FromMinutes(1)));
            Assert.Equal($"Ellatix.Monitor subprocess started for process {game.Id}.", Lines(logPath)[0]);
            Assert.True(File.Exists(Path.Combine(logs, "DORDEREN.tail")));
        }
        finally
        {
            game.Kill();
            game.WaitForExit();
        }

        string? tail = null;
        Assert.True(SpinWait.SpinUntil(() => (tail = Directory.GetFiles(logs, $"DORDEREN.*.{game.Id}.log").SingleOrDefault()) is not null
            && Lines(logPath).LastOrDefault()?.StartsWith("Ellatix.Monitor: process") == true, TimeSpan.FromSeconds(30)));
        var lines = Lines(tail!);
        Assert.Equal($"[Ellatix.Monitor] the most recent {lines.Length - 1} log lines - full history in DORDEREN", lines[0]);
        Assert.Contains(lines, line => line.EndsWith("unknown option '-tests-crash'"));
        Assert.Equal($"Ellatix.Monitor: process {game.Id} ended without stopping its monitor; its last {lines.Length - 1} log lines are in {Path.GetFileName(tail)}.", Lines(logPath)[^1]);
        Assert.False(File.Exists(Path.Combine(logs, "DORDEREN.tail")));
    }

    private static string[] Lines(string path)
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }
}
