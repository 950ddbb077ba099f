using System.Diagnostics;
using Ellatix.Monitor.Common;

namespace Ellatix.Monitor.Subprocess;

/// <summary>
/// Dumps of the game's process, taken with dotnet-dump (a .NET global tool, which this machine
/// may lack) into the collector's dump path, where the newest <see cref="CollectorOptions.KeepCount"/>
/// are kept.
/// </summary>
internal static class DumpCollector
{
    /// <summary>The answer Monitor turns into its warning that dumps need dotnet-dump.</summary>
    public const string ToolMissing = "dotnet-dump not installed";

    /// <summary>Milliseconds waited for a dump when the options name no timeout.</summary>
    private const int DefaultTimeOut = 30000;

    /// <summary>
    /// Takes a dump of the process <paramref name="processId"/> for the request
    /// <paramref name="kind"/> (FirstChance or LastChance), of the type the options give it, and
    /// returns the one-line answer.
    /// </summary>
    public static string Collect(string kind, CollectorOptions? collector, Func<CollectorOptions, DumpType> typeOf, int processId, DebugLog debugLog)
    {
        string answer = Take(kind, collector, typeOf, processId);
        debugLog.Write($"{kind}: {answer}");
        return answer;
    }

    private static string Take(string kind, CollectorOptions? collector, Func<CollectorOptions, DumpType> typeOf, int processId)
    {
        if (collector is not { } options || typeOf(options) == DumpType.None)
        {
            return "no dump asked for";
        }

        string? tool = FindTool();
        if (tool is null)
        {
            return ToolMissing;
        }

        string dumpPath;
        try
        {
            Directory.CreateDirectory(options.DumpPath);
            dumpPath = Path.Combine(options.DumpPath, MonitorFileNames.Stem(kind, MonitorFileNames.Stamp(DateTime.Now), processId) + ".dmp");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return $"failed: {ex.Message}";
        }

        var info = new ProcessStartInfo(tool)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in new[] { "collect", "-p", processId.ToString(), "-o", dumpPath, "--type", typeOf(options).ToString() })
        {
            info.ArgumentList.Add(argument);
        }

        Process? started;
        try
        {
            started = Process.Start(info);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            return $"failed: {ex.Message}";
        }
        if (started is null)
        {
            return "failed: dotnet-dump did not start";
        }
        using var process = started;

        var errors = process.StandardError.ReadToEndAsync();
        string? complete;
        // dotnet-dump says "Writing ... to <file>" and then "Complete".
        using (var responses = new ProcessResponseReader(process))
        {
            complete = responses.WaitFor("Complete", options.Timeout > 0 ? options.Timeout : DefaultTimeOut);
        }

        if (complete is null)
        {
            if (!process.HasExited)
            {
                process.Kill(true);
                return "failed: dotnet-dump timed out";
            }

            process.WaitForExit();
            string error = errors.Wait(1000) ? errors.Result.Trim().Split('\n')[0] : "";
            return $"failed: dotnet-dump exited with {process.ExitCode}{(error.Length > 0 ? $" ({error})" : "")}";
        }

        KeepNewest(options.DumpPath, options.KeepCount);
        return $"written to {dumpPath}";
    }

    /// <summary>dotnet-dump on the PATH, or where .NET puts global tools.</summary>
    private static string? FindTool()
    {
        string name = OperatingSystem.IsWindows() ? "dotnet-dump.exe" : "dotnet-dump";
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools"));
        return folders.Where(folder => folder.Length > 0).Select(folder => Path.Combine(folder, name)).FirstOrDefault(File.Exists);
    }

    /// <summary>Deletes all but the newest <paramref name="keepCount"/> dumps of this helper's naming; 0 keeps all.</summary>
    private static void KeepNewest(string dumpFolder, int keepCount)
    {
        if (keepCount <= 0)
        {
            return;
        }

        var dumps = Directory.GetFiles(dumpFolder, "*.dmp")
            .Select(path => (Path: path, Parts: MonitorFileNames.OwnedSuffix(path, "FirstChance") ?? MonitorFileNames.OwnedSuffix(path, "LastChance")))
            .Where(dump => dump.Parts is [var stamp, var id] && MonitorFileNames.IsStamp(stamp) && int.TryParse(id, out _))
            .OrderBy(dump => dump.Parts![0], StringComparer.Ordinal)
            .ToArray();
        foreach (var (path, _) in dumps.SkipLast(keepCount))
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
