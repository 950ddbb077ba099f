using Ellatix.Monitor.Common;

namespace Ellatix.Monitor.Subprocess;

/// <summary>
/// The game's log file, archived and created as the fallback file logger does it; lines are held
/// until <see cref="LoggerOptions.CacheCount"/> of them are there, then written together.
/// </summary>
internal sealed class SessionLog : IDisposable
{
    private readonly StreamWriter _writer;
    private readonly int _cacheCount;
    private int _cached;

    public SessionLog(LoggerOptions options)
    {
        _writer = LogFile.Create(options);
        _cacheCount = options.CacheCount;
    }

    public void WriteLine(string line)
    {
        _writer.WriteLine(line);
        if (++_cached >= _cacheCount)
        {
            Flush();
        }
    }

    public void Flush()
    {
        _writer.Flush();
        _cached = 0;
    }

    public void Dispose() => _writer.Dispose();
}
