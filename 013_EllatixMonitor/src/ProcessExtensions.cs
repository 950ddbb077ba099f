using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Ellatix.Monitor;

/// <summary>Line exchange with the helper over its standard input and output.</summary>
internal static class ProcessExtensions
{
    /// <summary>A line read not finished in time, which the next read waits for instead of starting another.</summary>
    private static readonly ConditionalWeakTable<Process, Task<string?>> PendingReads = new();

    public static void WriteLineSync(this Process process, string line)
    {
        process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    /// <summary>The next line of the process's output, or an empty string when none came within timeOut milliseconds.</summary>
    public static string ReadLine(this Process process, int timeOut, CancellationTokenSource cancellation)
    {
        var read = PendingReads.GetValue(process, static p => p.StandardOutput.ReadLineAsync());
        cancellation.CancelAfter(timeOut);
        try
        {
            read.Wait(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            return string.Empty;
        }

        PendingReads.Remove(process);
        return read.Result ?? string.Empty;
    }
}
