using Ellatix.Monitor.Common;
using Microsoft.Extensions.Logging;

namespace Ellatix.Monitor.Logging;

public class MonitorLoggerProvider : ILoggerProvider
{
    private FallbackFileLogger? _fallbackFileLogger;
    private readonly object _pipeServerLock = new();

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

    }
}
