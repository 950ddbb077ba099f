using Ellatix.Monitor.Common;
using Microsoft.Extensions.Logging;

namespace Ellatix.Monitor.Logging;

public class MonitorLoggerProvider : ILoggerProvider
{
    private FallbackFileLogger? _fallbackFileLogger;
    /// <summary>The crash-tail ring the helper reads when this process ends without stopping it.</summary>
    private CrashTailRing? _crashTail;
    private readonly object _pipeServerLock = new();

    /// <summary>
    /// Writes every later message into a crash-tail ring at <paramref name="ringPath"/> too, so
    /// the last lines survive this process; without the ring file, messages go on as before.
    /// </summary>
    public void AddCrashTail(string ringPath)
    {
        lock (_pipeServerLock)
        {
            _crashTail?.Dispose();
            _crashTail = null;
            try
            {
                _crashTail = new CrashTailRing(ringPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Adds a fallback logging provider that writes logs to a file.
    /// </summary>
    public void AddFallbackFileLogger(LoggerOptions options)
    {
        _fallbackFileLogger = new FallbackFileLogger(options);
        _fallbackFileLogger.WriteLogToFile("Ellatix.Monitor Fallback file logger started.");
    }

    /// <inheritdoc />
    public ILogger CreateLogger(string categoryName)
    {
        return new MonitorLogger(categoryName, this);
    }

    public void AddMessage(string message)
    {
        // The lock keeps each message's writes to the shared PacketWriter together, so concurrent
        // loggers cannot interleave packets.
        lock (_pipeServerLock)
        {
            _crashTail?.Write(message);

            // Once a fallback file logger is set, every later message goes only to the file.
            if (_fallbackFileLogger is not null)
            {
                _fallbackFileLogger.WriteLogToFile(message);
                return;
            }

            PipeServer.PacketWriter.Write(3);
            PipeServer.PacketWriter.Write(message);
            PipeServer.SendPacket();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // A clean end: the ring file goes, and no tail is read from it.
        lock (_pipeServerLock)
        {
            _crashTail?.Dispose();
            _crashTail = null;
        }
    }
}
