/*
 * A background thread reads the child's standard output line by line, splits each line at its
 * first space, and stores the rest under the first word, so a later line with the same word
 * replaces an unclaimed one. WaitFor polls for that word and removes its entry, returning null
 * once the reader has ended or stopped, or the timeout passes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace Ellatix.Monitor.Common;

/// <summary>
/// Bounded synchronous request/response channel over a child's standard
/// output. Each line is stored as a response keyed by its first word.
/// </summary>
internal sealed class ProcessResponseReader : IDisposable
{
    private const int PollMs = 5;

    private readonly Process _process;
    private readonly Thread _thread;
    private readonly ConcurrentDictionary<string, string> _responses = new(StringComparer.Ordinal);
    private volatile bool _stopping;
    private volatile bool _finished;

    public ProcessResponseReader(Process process)
    {
        _process = process;
        _thread = new Thread(ReadLoop)
        {
            Name = "Ellatix.Monitor.ResponseReader",
            IsBackground = true
        };
        _thread.Start();
    }

    private void ReadLoop()
    {
        try
        {
            while (!_stopping)
            {
                string? line = _process.StandardOutput.ReadLine();
                if (line is null)
                    break;

                // A line without a space stores an empty response under the whole line; a line
                // starting with a space is dropped, as its command is empty.
                if (TrySplitResponse(line, out string? command, out string? response))
                    _responses[command!] = response!;
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            _finished = true;
        }
    }

    internal static bool TrySplitResponse(string? line, out string? command, out string? response)
    {
        command = string.Empty;
        response = string.Empty;
        if (string.IsNullOrEmpty(line))
            return false;

        int separator = line.IndexOf(' ');
        if (separator < 0)
        {
            command = line;
            return true;
        }

        command = line[..separator];
        response = line[(separator + 1)..];
        return command.Length > 0;
    }

    public string? WaitFor(string command, int timeOut)
    {
        // With timeOut 0 the deadline is now, so WaitFor still checks once before returning null.
        long deadline = Environment.TickCount64 + timeOut;
        while (true)
        {
            if (_responses.TryRemove(command, out string? response))
                return response;

            // One more lookup catches a response stored between the first check and the reader
            // finishing.
            if (_finished || _stopping)
                return _responses.TryRemove(command, out response) ? response : null;

            if (Environment.TickCount64 >= deadline)
                return null;

            Thread.Sleep(PollMs);
        }
    }

    /// <summary>
    /// The reader only sees this flag after its blocking ReadLine returns.
    /// </summary>
    public void Dispose() => _stopping = true;
}
