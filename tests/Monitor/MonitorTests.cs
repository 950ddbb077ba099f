using System.IO.Pipes;
using Ellatix.Logging;
using Ellatix.Monitor;
using Ellatix.Monitor.Common;
using Ellatix.Monitor.Logging;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Tests.Monitor;

/// <summary>The monitor's pipe, its formatter and <see cref="LogCategory.Factory"/> are process-wide.</summary>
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

    [Fact]
    public void WithoutItsHelperTheMonitorLogsToTheFallbackFileAndArchivesTheLastLog()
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
    }

    [Fact]
    public void LogMessagesCrossThePipeAsHeaderThreeAndTheFormattedText()
    {
        PipeServer.Start();
        using var client = new AnonymousPipeClientStream(PipeDirection.In, PipeServer.GetPipeStreamHandle());
        using var reader = new BinaryReader(client);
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

        // A ring closed without Preserve is a clean exit: no file, no tail.
        using (new CrashTailRing(ringPath, slotCount: 4, slotSize))
        {
        }
        Assert.False(File.Exists(ringPath));
        Assert.Equal(CrashTailSnapshot.NoTail, CrashTailSnapshot.TryWrite(ringPath, outputPath));
    }
}
