namespace Ellatix.Monitor.Subprocess;

/// <summary>
/// The helper's own messages, into the file Monitor names in <c>DebugLogPath</c> (the game's
/// <c>monitor.log</c>), each line stamped with its time; nowhere when it names none.
/// </summary>
internal sealed class DebugLog : IDisposable
{
    private readonly StreamWriter? _writer;

    public DebugLog(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            _writer = File.CreateText(path);
            _writer.AutoFlush = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public void Write(string message)
    {
        if (_writer is null)
        {
            return;
        }

        lock (_writer)
        {
            try
            {
                _writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
            }
        }
    }

    public void Dispose()
    {
        if (_writer is not null)
        {
            lock (_writer)
            {
                _writer.Dispose();
            }
        }
    }
}
